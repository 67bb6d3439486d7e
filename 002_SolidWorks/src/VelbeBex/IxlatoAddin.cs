/*
 * Connects the add-in to the host application and disconnects it, registers it for COM, and
 * resolves its dependent assemblies. ConnectToSW keeps the application object and cookie,
 * registers callbacks, deletes the old log and builds a task pane whose control initializes
 * asynchronously. DisconnectFromSW detaches the resolver, tears the pane down and deletes the file
 * cache. The static paths are shared by all instances, and only the cache path creates its folder
 * when read.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Reflection;
using Utilities;

namespace VelbeBex
{
    [Guid("0E482D08-F9EF-4816-8D3E-31ED1EEAA20B")]
    public class IxlatoAddin : SolidWorks.Interop.swpublished.ISwAddin
    {
        #region Local Variables
        /// <summary>
        /// Cookie received at connect and passed back to SetAddinCallbackInfo2 together with this
        /// instance.
        /// </summary>
        private int __SwCookie;
        private SolidWorks.Interop.sldworks.TaskpaneView __TaskpaneView;
        /// <summary>
        /// Both pane fields are assigned only in LoadUI; if it fails before that, UnloadUI throws
        /// on them, DisconnectFromSW logs it and the cache deletion does not run.
        /// </summary>
        private IxlatoHost __TaskpaneHost;
        private SolidWorks.Interop.sldworks.SldWorks __SolidWorksApp;
        /// <summary>
        /// Static, so every instance in the process shares one working directory.
        /// </summary>
        private static string workingDirectoryPath;
        #endregion

        #region Public Fields
        public static string AddinName = "IxlatoInstantQuoting";
        public static string AddinTitle = "Ixlato Instant Quoting";
        /// <summary>
        /// Falls back to a .Ixlato folder in the user profile while the field is null; reading it
        /// does not create the folder.
        /// </summary>
        public static string WorkingPath
        {
            get
            {
                //Current User Directory
                return workingDirectoryPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".Ixlato");
            }
        }
        public static String LogPath
        {
            get
            {
                // Only composes a path: reading this creates no folder, and ConnectToSW deletes
                // the file it names on each connect.
                return Path.Combine(WorkingPath, "log.txt");
            }
        }
        //Cache path that exists within our working directory.
        public static string FileCachePath
        {
            get
            {
                var path = Path.Combine(WorkingPath, "FileCache");
                // Unlike WorkingPath, each read creates the folder, and any missing parent such as
                // the working folder, because CreateDirectory builds the whole path.
                EnsureDirectoryExists(path);
                return path;
            }
        }
        // Helper method to check and create directory if it doesn't exist
        private static void EnsureDirectoryExists(string path)
        {
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
        }
        #endregion

        #region Public Properties
        public SolidWorks.Interop.sldworks.SldWorks SwApp { get { return __SolidWorksApp; } }
        #endregion

        #region Public Constants
        public const string SWTASKPANE_PROGID = @"IxlatoSolidworksPlugin.Taskpane";
        #endregion
        #region Constructors
        public IxlatoAddin()
        {
            // Hooked at construction, so the resolver is active before ConnectToSW runs and stays
            // until DisconnectFromSW removes it.
            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
        }

        #endregion

        #region SolidWorks Registration
        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            try
            {
                // The as cast gives null for any other object type; the next call then throws into
                // the catch below.
                __SolidWorksApp = ThisSW as SolidWorks.Interop.sldworks.SldWorks;
                __SwCookie = Cookie;

                // Setup callbacks
                __SolidWorksApp.SetAddinCallbackInfo2(0, this, __SwCookie);

                if (File.Exists(LogPath))
                {
                    File.Delete(LogPath);
                }

                // LoadUI is async void and not awaited, so connecting returns before the pane host
                // finishes initializing, and its errors are caught inside LoadUI.
                LoadUI();
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
            }

            // True is returned on success and failure alike; setup errors show up only in the log.
            return true;
        }

        public bool DisconnectFromSW()
        {
            try
            {
                Logger.Log("DisconnectFromSW. Clean up", LogLevel.Info);
                AppDomain.CurrentDomain.AssemblyResolve -= OnAssemblyResolve;
                UnloadUI();

                //Cleanup cache
                if (Directory.Exists(FileCachePath))
                {
                    Directory.Delete(FileCachePath, true);
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
            }
            return true;
        }
        #endregion

        #region UI Methods
        private async void LoadUI()
        {
            try
            {

                // The icon is looked up in Resources/images beside this assembly's file, not in
                // the working directory.
                var basePath = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Resources", "images");
                var imagePath = Path.Combine(basePath, "IxlatoTaskPaneIcon.bmp");
                __TaskpaneView = __SolidWorksApp.CreateTaskpaneView2(imagePath, "Ixlato Instant Quote");
                // The control created from the ProgID must be a IxlatoHost, otherwise the cast
                // throws and the error is logged.
                __TaskpaneHost = (IxlatoHost)__TaskpaneView.AddControl(SWTASKPANE_PROGID, string.Empty);
                // Awaiting inside the try keeps exceptions from the asynchronous initialization in
                // this handler instead of escaping the async void method.
                await __TaskpaneHost.InitializeHostAsync(__SolidWorksApp);

            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
            }
        }

        private void UnloadUI()
        {
            // The hosted control is terminated first, then the view deleted; the COM reference is
            // released last because DeleteView still needs it.
            __TaskpaneHost.TerminateHost();
            __TaskpaneView.DeleteView();
            Marshal.ReleaseComObject(__TaskpaneView);
        }
        #endregion

        #region Registration
        /// <summary>
        /// Runs when the assembly is registered for COM: writes a LocalMachine add-in key holding
        /// default 0, Title and Description, and a CurrentUser startup key whose default is DWORD
        /// 1; both key names embed the class GUID, lowercase with hyphens, in braces.
        /// </summary>
        [ComRegisterFunction()]
        public static void RegisterFunction(Type t)
        {
            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                Microsoft.Win32.RegistryKey addinkey = hklm.CreateSubKey(keyname);
                addinkey.SetValue(null, 0);

                addinkey.SetValue("Title", "Ixlato Instant Quoting");
                addinkey.SetValue("Description", "Ixlato Instant Quoting");
                addinkey.Close();

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                Microsoft.Win32.RegistryKey addinkey1 = hkcu.CreateSubKey(keyname);
                addinkey1.SetValue(null, 1, Microsoft.Win32.RegistryValueKind.DWord);
                addinkey1.Close();
            }
            catch (System.Exception e)
            {
                // Errors, such as lacking rights to write under LocalMachine, go only to the
                // console, so registration does not report failure.
                Console.WriteLine("There was a problem registering this dll: " + e.Message);
            }
        }

        [ComUnregisterFunction()]
        public static void UnregisterFunction(Type t)
        {
            try
            {
                Microsoft.Win32.RegistryKey hklm = Microsoft.Win32.Registry.LocalMachine;
                Microsoft.Win32.RegistryKey hkcu = Microsoft.Win32.Registry.CurrentUser;

                string keyname = "SOFTWARE\\SolidWorks\\Addins\\{" + t.GUID.ToString() + "}";
                // DeleteSubKey throws when the key is missing, so if the LocalMachine key is
                // already gone the CurrentUser key is left in place.
                hklm.DeleteSubKey(keyname);

                keyname = "Software\\SolidWorks\\AddInsStartup\\{" + t.GUID.ToString() + "}";
                hkcu.DeleteSubKey(keyname);
            }
            catch (System.NullReferenceException nl)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + nl.Message);
            }
            catch (System.Exception e)
            {
                Console.WriteLine("There was a problem unregistering this dll: " + e.Message);
            }
        }

        private Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            // Extract the assembly name from the args
            var assemblyName = new AssemblyName(args.Name).Name;

            // Fetch the path where this Dll is located.
            string assemblyDir = Path.GetDirectoryName(this.GetType().Assembly.Location);

            // First, try to load the assembly from the directory containing this Dll
            Assembly loadedAssembly = TryLoadAssembly(assemblyDir, assemblyName);
            if (loadedAssembly != null)
                return loadedAssembly;

            // Otherwise, search all subdirectories
            foreach (string dir in Directory.EnumerateDirectories(assemblyDir, "*", SearchOption.AllDirectories))
            {
                // Check if the assembly matches any potential names
                loadedAssembly = TryLoadAssembly(dir, assemblyName);
                if (loadedAssembly != null)
                    return loadedAssembly;
            }

            return null;  // Return null if no matching assembly found
        }

        private Assembly TryLoadAssembly(string directory, string assemblyName)
        {
            string[] possibleExtensions = { "dll", "exe" };

            foreach (string ext in possibleExtensions)
            {
                string assemblyPath = Path.Combine(directory, assemblyName + "." + ext);
                if (File.Exists(assemblyPath))
                {
                    // Within one folder Foo.dll wins over Foo.exe; the first existing file is
                    // loaded with LoadFrom and returned.
                    return Assembly.LoadFrom(assemblyPath);
                }
            }

            return null;  // Assembly not found in this directory
        }
        #endregion
    }
}
