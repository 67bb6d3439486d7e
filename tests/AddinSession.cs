using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using SolidWorks.Interop.sldworks;
using VelbeBex;

namespace Tests
{
    /// <summary>
    /// The add-in connected to the stand-in SOLIDWORKS as the host connects it; Send plays the quoting page.
    /// </summary>
    internal class AddinSession
    {
        public SldWorks App { get; } = new SldWorks();
        public IxlatoAddin Addin { get; } = new IxlatoAddin();
        public IxlatoHost Host { get; }
        public WebView2 WebView { get; }

        static AddinSession()
        {
            // No message loop runs here, so replies must not wait for the WinForms context.
            WindowsFormsSynchronizationContext.AutoInstall = false;
        }

        public AddinSession()
        {
            Addin.ConnectToSW(App, 1);
            Host = (IxlatoHost)App.TaskpaneViews.Single().Control;
            WebView = Host.Controls.OfType<WebView2>().Single();
        }

        public ModelDoc2 Open(string name)
        {
            return App.OpenDoc(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name));
        }

        public Task<string> Send(string message)
        {
            var reply = new TaskCompletionSource<string>();
            EventHandler<string> handler = null;
            handler = (sender, text) =>
            {
                WebView.CoreWebView2.PageMessageReceived -= handler;
                reply.TrySetResult(text);
            };
            WebView.CoreWebView2.PageMessageReceived += handler;
            WebView.CoreWebView2.PostWebMessageFromPage(message);
            return reply.Task;
        }
    }
}
