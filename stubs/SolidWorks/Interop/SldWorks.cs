// Stand-in for the SOLIDWORKS application object (SolidWorks.Interop.sldworks.SldWorks) and its task
// pane view: the members the add-in calls, plus OpenDoc, ActivateDoc and CloseDoc, with which a host
// plays the user and which raise the events SOLIDWORKS raises.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using SolidWorks.Interop.swpublished;

namespace SolidWorks.Interop.sldworks
{
    public class SldWorks
    {
        private readonly List<ModelDoc2> _documents = new List<ModelDoc2>();
        private ISwAddin _addin;

        public event DSldWorksEvents_ActiveModelDocChangeNotifyEventHandler ActiveModelDocChangeNotify;
        public event DSldWorksEvents_FileCloseNotifyEventHandler FileCloseNotify;
        public event DSldWorksEvents_DocumentLoadNotify2EventHandler DocumentLoadNotify2;
        public event DSldWorksEvents_DestroyNotifyEventHandler DestroyNotify;

        /// <summary>
        /// Where task pane views show their controls; a host puts it in its window.
        /// </summary>
        public Panel TaskPane { get; } = new Panel { Dock = DockStyle.Fill };
        public List<TaskpaneView> TaskpaneViews { get; } = new List<TaskpaneView>();
        public bool TaskPaneIsPinned { get; set; }
        public ModelDoc2 IActiveDoc2 { get; private set; }

        public bool SetAddinCallbackInfo2(int instance, object addin, int cookie)
        {
            _addin = addin as ISwAddin;
            return _addin != null;
        }

        public TaskpaneView CreateTaskpaneView2(string bitmap, string toolTip)
        {
            var view = new TaskpaneView(this, Image.FromFile(bitmap), toolTip);
            TaskpaneViews.Add(view);
            return view;
        }

        public void GetBuildNumbers2(out string revisionNumber, out string serviceReleaseID, out string buildNumber)
        {
            // The stand-in's own version.
            revisionNumber = "0.0.0";
            serviceReleaseID = "stand-in";
            buildNumber = "0";
        }

        /// <summary>
        /// Raises DestroyNotify and disconnects the add-in but closes no document or window, unlike
        /// SOLIDWORKS, which exits.
        /// </summary>
        public void ExitApp()
        {
            DestroyNotify?.Invoke();
            _addin?.DisconnectFromSW();
            _addin = null;
        }

        public ModelDoc2 OpenDoc(string path)
        {
            var document = new ModelDoc2(Path.GetFullPath(path));
            _documents.Add(document);
            DocumentLoadNotify2?.Invoke(document.GetTitle(), document.GetPathName());
            Activate(document);
            return document;
        }

        public void ActivateDoc(string name)
        {
            Activate(Find(name));
        }

        public void CloseDoc(string name)
        {
            ModelDoc2 document = Find(name);
            _documents.Remove(document);
            document.RaiseDestroyNotify2();
            FileCloseNotify?.Invoke(document.GetPathName(), 0);
            IActiveDoc2 = null;
            if (_documents.Count > 0)
            {
                Activate(_documents.Last());
            }
        }

        private void Activate(ModelDoc2 document)
        {
            IActiveDoc2 = document;
            ActiveModelDocChangeNotify?.Invoke();
        }

        private ModelDoc2 Find(string name)
        {
            return _documents.FirstOrDefault(document => string.Equals(document.GetTitle(), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(document.GetTitle()), name, StringComparison.OrdinalIgnoreCase))
                ?? throw new ArgumentException("No open document named " + name);
        }
    }

    public class TaskpaneView
    {
        private readonly SldWorks _app;

        public Image Icon { get; }
        public string Title { get; }
        public Control Control { get; private set; }

        public TaskpaneView(SldWorks app, Image icon, string title)
        {
            _app = app;
            Icon = icon;
            Title = title;
        }

        /// <summary>
        /// Creates the class registered under the ProgID, as COM would, and shows it in the pane.
        /// </summary>
        public object AddControl(string progId, string licenseKey)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(LoadableTypes)
                .First(candidate => candidate.GetCustomAttributes(typeof(ProgIdAttribute), false)
                    .Any(attribute => ((ProgIdAttribute)attribute).Value == progId));
            Control = (Control)Activator.CreateInstance(type);
            Control.Dock = DockStyle.Fill;
            _app.TaskPane.Controls.Add(Control);
            return Control;
        }

        private static IEnumerable<Type> LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                return ex.Types.Where(type => type != null);
            }
        }

        public bool DeleteView()
        {
            _app.TaskPane.Controls.Remove(Control);
            _app.TaskpaneViews.Remove(this);
            return true;
        }
    }
}
