// Stand-in for the WebView2 WinForms control (Microsoft.Web.WebView2 package): the members the
// add-in's task pane uses. It shows no page; the page's side is PostWebMessageFromPage and
// PageMessageReceived, so a host or a test can play the quoting page.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control, ISupportInitialize
    {
        public CoreWebView2CreationProperties CreationProperties { get; set; }
        public bool AllowExternalDrop { get; set; }
        public Color DefaultBackgroundColor { get; set; }
        public Uri Source { get; set; }
        public double ZoomFactor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            CoreWebView2 = new CoreWebView2();
            return Task.CompletedTask;
        }

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2CreationProperties
    {
        public string UserDataFolder { get; set; }
    }

    public class CoreWebView2Settings
    {
        public bool IsWebMessageEnabled { get; set; }
    }

    public class CoreWebView2ContextMenuRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; internal set; }
    }

    public class CoreWebView2
    {
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2ContextMenuRequestedEventArgs> ContextMenuRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// The page's side: what the host posts with PostWebMessageAsString.
        /// </summary>
        public event EventHandler<string> PageMessageReceived;

        public void PostWebMessageAsString(string webMessageAsString)
        {
            PageMessageReceived?.Invoke(this, webMessageAsString);
        }

        /// <summary>
        /// The page's side: chrome.webview.postMessage(message) with a string, which the host
        /// receives as a JSON string literal.
        /// </summary>
        public void PostWebMessageFromPage(string message)
        {
            if (Settings.IsWebMessageEnabled)
            {
                WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs { WebMessageAsJson = Newtonsoft.Json.JsonConvert.SerializeObject(message) });
            }
        }
    }
}
