/*
 * Task pane control that hosts a WebView2 browser showing the quoting loader page and passes its
 * messages to IxlatoActionHandler, posting each result back as a string. The constructor does
 * nothing. InitializeHostAsync must run first: it builds the web view, then the document,
 * selection and action handlers, and then pins the task pane. TerminateHost restores the earlier
 * pin state and clears the selections.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Utilities;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json;

using System.Runtime.InteropServices;
using SolidWorks.Interop.sldworks;
using Newtonsoft.Json.Linq;

#pragma warning disable CA1416

namespace VelbeBex
{
    [ProgId("IxlatoSolidworksPlugin.Taskpane")]
    public class IxlatoHost : UserControl
    {
        private WebView2 webViewHost;
        /// <summary>
        /// The stage address is chosen when a ".stage" file exists in the add-in working folder at
        /// the time the control is constructed.
        /// </summary>
        readonly string QUOTING_URL = File.Exists(Path.Combine(IxlatoAddin.WorkingPath, ".stage")) 
            ? "https://www.stage.quoting.example/quoting/loader/?workflow=" :
            "https://www.quoting.example/quoting/loader/?workflow=";        
        /// <summary>
        /// Pin state from before InitializeHostAsync forced pinning; TerminateHost puts it back.
        /// </summary>
        private bool originalPin;      
        private IxlatoDocumentHandler _ixlatoDocumentHandler;
        private SelectionDocumentHandler _selectionDocumentHandler;
        private IxlatoActionHandler _actionHandler;
        private IContainer components;

        public SldWorks SwApp { get; set; }      
        public IxlatoHost()
        {
          
        }

        /// <summary>
        /// Properties are set while the control is in initialization and its layout is suspended.
        /// The browser core is then created over a user data folder under AppData named after the
        /// add-in, so browser data persists between sessions.
        /// </summary>
        private async Task InitializeWebView(string quotingUrl)
        {
            try
            {
                
                webViewHost = new WebView2();
                ((ISupportInitialize)webViewHost).BeginInit();
                SuspendLayout();                                             
                string userDataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), IxlatoAddin.AddinName);
                CoreWebView2Environment coreWebView2Environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);
                webViewHost.CreationProperties = new CoreWebView2CreationProperties
                {
                    UserDataFolder = userDataFolder
                };
                webViewHost.AllowExternalDrop = true;
                webViewHost.DefaultBackgroundColor = Color.DarkGray;
                webViewHost.Location = new Point(3, 3);
                webViewHost.Name = "IxlatoWebViewHost";
                webViewHost.Size = new Size(646, 472);
                // The workflow query value "solidworks" is appended to the chosen loader address.
                webViewHost.Source = new Uri(quotingUrl + "solidworks", UriKind.Absolute);
                webViewHost.TabIndex = 0;
                webViewHost.ZoomFactor = 1D;
                AutoScaleDimensions = new SizeF(6F, 13F);
                AutoScaleMode = AutoScaleMode.Font;
                Controls.Add(webViewHost);                
                Margin = new Padding(2);
                Name = "IxlatoHost";
                Size = new Size(652, 478);
               
                await webViewHost.EnsureCoreWebView2Async(coreWebView2Environment); 

                webViewHost.CoreWebView2.Settings.IsWebMessageEnabled = true;

                webViewHost.CoreWebView2.ContextMenuRequested += (sender, args) =>
                {
                    // Marking the request handled suppresses the browser's default context menu.
                    args.Handled = true;
                };
                webViewHost.CoreWebView2.WebMessageReceived += OnReceiveWebMessage;
                Resize += (sender, e) =>
                {
                    // Keeps the 3-pixel offset: a 652×478 client area gives a 649×475 browser.
                    webViewHost.Size = ClientSize - new Size(webViewHost.Location);
                };                
                ((ISupportInitialize)webViewHost).EndInit();
                ResumeLayout(false);
             
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.SEVERE);
            }
            
        }
        /// <summary>
        /// Expects the page to post JSON text as a string: the first deserialization unwraps the
        /// string literal, and JObject.Parse reads the object inside it. The finally block always
        /// posts a reply, which is an empty string when parsing or the action fails.
        /// </summary>
        private async void OnReceiveWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            string response = "";
            try
            {
                JObject actionJson = JObject.Parse(JsonConvert.DeserializeObject<dynamic>(args.WebMessageAsJson));
                response = await _actionHandler.OnReceiveAction(actionJson);

            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.SEVERE);
            }
            finally
            {
                 webViewHost.CoreWebView2.PostWebMessageAsString(response);
            }
          
        }
       

        public async Task InitializeHostAsync(SldWorks swApp)
        {
            try
            {            
                SwApp = swApp;
             
                // The web view is created before the handlers, and the pane is pinned only after
                // they exist.
                InitializeComponent();

                await InitializeWebView(QUOTING_URL);                
                
                _ixlatoDocumentHandler = new IxlatoDocumentHandler(SwApp);
                _selectionDocumentHandler = new SelectionDocumentHandler();
                                
                _actionHandler = new IxlatoActionHandler(_selectionDocumentHandler, _ixlatoDocumentHandler);

                originalPin = SwApp.TaskPaneIsPinned;
                SwApp.TaskPaneIsPinned = true;

                Logger.Log($"File cache is {IxlatoAddin.FileCachePath}" , LogLevel.INFO);
                Logger.Log("InitializeHost done", LogLevel.INFO);

            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.SEVERE);
            }


        }

        public void TerminateHost()
        {
            Logger.Log("TerminateHost", LogLevel.INFO);
            SwApp.TaskPaneIsPinned = originalPin;
            _selectionDocumentHandler.ClearSelections();
        }

        /// <summary>
        /// Disposes the container from InitializeComponent before the base control is disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates only the component container and font scaling; the browser and its layout come
        /// from InitializeWebView.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            AutoScaleMode = AutoScaleMode.Font;
        }
    }
}
