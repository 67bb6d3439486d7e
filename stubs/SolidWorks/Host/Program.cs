// Stand-in for the SOLIDWORKS program: --register / --unregister call the add-in's registration functions
// as regasm does; a plain start opens a window with a task pane, loads the add-in whose AddInsStartup key
// is 1 and reads commands from standard input (open PATH, activate NAME, select, modify, save, close,
// page JSON, quit) to play the user and the quoting page.
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swpublished;

namespace Host
{
    public static class Program
    {
        private static readonly Assembly AddinAssembly = typeof(SldWorks).Assembly;

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Contains("--register") || args.Contains("--unregister"))
            {
                // Only the methods marked with the register or unregister attribute are invoked;
                // unlike regasm, this stub writes no COM class entries of its own.
                Type attribute = args.Contains("--register") ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
                foreach (Type type in AddinAssembly.GetTypes())
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.IsDefined(attribute)))
                    {
                        method.Invoke(null, new object[] { type });
                        Console.WriteLine($"{method.Name} {type.FullName} {{{type.GUID}}}");
                    }
                }
                return;
            }

            var app = new SldWorks();
            var window = new Form { Text = "SOLIDWORKS (stand-in)", Width = 1000, Height = 560 };
            app.TaskPane.Dock = DockStyle.Right;
            app.TaskPane.Width = 660;
            window.Controls.Add(app.TaskPane);

            ISwAddin addin = StartupAddin();
            if (addin == null)
            {
                Console.WriteLine("No add-in has its AddInsStartup key set to 1; running without one.");
            }
            else
            {
                addin.ConnectToSW(app, 1);
                foreach (TaskpaneView view in app.TaskpaneViews)
                {
                    WebView2 webView = view.Control.Controls.OfType<WebView2>().First();
                    Console.WriteLine("Task pane: " + view.Title);
                    Console.WriteLine("Web view: " + webView.Source);
                    webView.CoreWebView2.PageMessageReceived += (sender, reply) => Console.WriteLine("page <= " + reply);
                }
            }

            window.Shown += (sender, e) => new Thread(() => ReadCommands(app, window)) { IsBackground = true }.Start();
            Application.Run(window);
        }

        /// <summary>
        /// Returns only the first type found with the value 1, and only from the assembly holding
        /// SldWorks, whereas SOLIDWORKS loads every add-in enabled at startup.
        /// </summary>
        private static ISwAddin StartupAddin()
        {
            using (RegistryKey startup = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup"))
            {
                foreach (string clsid in startup?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey key = startup.OpenSubKey(clsid))
                    {
                        Type type = AddinAssembly.GetTypes().FirstOrDefault(candidate => "{" + candidate.GUID + "}" == clsid.ToLowerInvariant());
                        if (type != null && Equals(key.GetValue(null), 1))
                        {
                            return (ISwAddin)Activator.CreateInstance(type);
                        }
                    }
                }
            }
            return null;
        }

        private static void ReadCommands(SldWorks app, Form window)
        {
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                string[] parts = line.Trim().Split(new[] { ' ' }, 2);
                string argument = parts.Length > 1 ? parts[1] : "";
                window.Invoke((Action)(() =>
                {
                    try
                    {
                        Run(app, parts[0], argument);
                        window.Text = "SOLIDWORKS (stand-in) " + app.IActiveDoc2?.GetTitle();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("error: " + ex.Message);
                    }
                }));
            }
            window.Invoke((Action)(() =>
            {
                app.ExitApp();
                window.Close();
            }));
        }

        private static void Run(SldWorks app, string command, string argument)
        {
            switch (command)
            {
                case "open":
                    Console.WriteLine("opened " + app.OpenDoc(argument).GetTitle());
                    break;
                case "activate":
                    app.ActivateDoc(argument);
                    break;
                case "select":
                    app.IActiveDoc2.Select();
                    break;
                case "modify":
                    app.IActiveDoc2.Modify();
                    break;
                case "save":
                    app.IActiveDoc2.Save();
                    break;
                case "close":
                    app.CloseDoc(app.IActiveDoc2.GetTitle());
                    break;
                case "page":
                    app.TaskpaneViews.Single().Control.Controls.OfType<WebView2>().First().CoreWebView2.PostWebMessageFromPage(argument);
                    break;
                case "":
                    break;
                default:
                    throw new ArgumentException("unknown command " + command);
            }
        }
    }
}
