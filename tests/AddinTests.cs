using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.sldworks;
using VelbeBex;
using Xunit;

namespace Tests
{
    public class AddinTests
    {
        /// <summary>
        /// Posts startSelection before the pick, so Send's handler is already listening when
        /// part.Select() makes the add-in answer with that part's facts as a JSON object.
        /// </summary>
        private static async Task<JObject> Select(AddinSession session, ModelDoc2 part)
        {
            Task<string> reply = session.Send("{\"action\":\"startSelection\"}");
            part.Select();
            return JObject.Parse(await reply);
        }

        /// <summary>
        /// Builds {"action": action, "data": data} as JSON text, which PostWebMessageFromPage then
        /// delivers as a JSON string literal, as a page's postMessage would.
        /// </summary>
        private static string Action(string action, JObject data)
        {
            return new JObject { ["action"] = action, ["data"] = data }.ToString();
        }

        [Fact]
        public void ConnectShowsThePinnedPaneAtTheQuotingPage()
        {
            // The log is seeded with old text before connecting, so the later DoesNotContain shows
            // that connecting starts the log afresh instead of appending.
            Directory.CreateDirectory(IxlatoAddin.WorkingPath);
            File.WriteAllText(IxlatoAddin.LogPath, "previous session");

            var session = new AddinSession();

            TaskpaneView view = session.App.TaskpaneViews.Single();
            Assert.Equal("Ixlato Instant Quote", view.Title);
            Assert.NotNull(view.Icon);
            Assert.True(session.App.TaskPaneIsPinned);
            // Without a .stage file in WorkingPath, the pane loads the production loader URL with
            // workflow=solidworks.
            Assert.Equal("https://www.quoting.example/quoting/loader/?workflow=solidworks", session.WebView.Source.AbsoluteUri);
            string log = File.ReadAllText(IxlatoAddin.LogPath);
            Assert.Contains("InitializeHost done", log);
            Assert.DoesNotContain("previous session", log);

            // An empty .stage file in WorkingPath switches a newly connected add-in to the stage
            // host. It is deleted in finally so that other tests still see the production URL.
            string stage = Path.Combine(IxlatoAddin.WorkingPath, ".stage");
            File.WriteAllText(stage, "");
            try
            {
                Assert.StartsWith("https://www.stage.quoting.example/", new AddinSession().WebView.Source.AbsoluteUri);
            }
            finally
            {
                File.Delete(stage);
            }
        }

        [Fact]
        public async Task SavedConfigAndTokenRoundTrip()
        {
            var session = new AddinSession();

            // Config goes in as a JSON object and comes back as the same object. After
            // clearSavedConfig, both the clear and the next read reply with two quote characters,
            // a JSON empty string, not with bare empty text.
            await session.Send(Action("setSavedConfig", new JObject { ["units"] = "mm" }));
            Assert.Equal("mm", (string)JObject.Parse(await session.Send("{\"action\":\"getSavedConfig\"}"))["units"]);
            Assert.Equal("\"\"", await session.Send("{\"action\":\"clearSavedConfig\"}"));
            Assert.Equal("\"\"", await session.Send("{\"action\":\"getSavedConfig\"}"));

            // The token, unlike the config, comes back as bare text with no JSON quotes.
            await session.Send("{\"action\":\"setSavedToken\",\"data\":\"secret\"}");
            Assert.Equal("secret", await session.Send("{\"action\":\"getSavedToken\"}"));
        }

        [Fact]
        public async Task VersionJoinsTheHostRevisionAndTheAddinVersion()
        {
            var session = new AddinSession();

            // The expected reply is 0.0.0, a colon, then the add-in assembly's version.
            Assert.Equal("0.0.0:" + typeof(IxlatoAddin).Assembly.GetName().Version, await session.Send("{\"action\":\"getVersion\"}"));
        }

        [Fact]
        public async Task SelectionRepliesWithThePartsFacts()
        {
            var session = new AddinSession();
            ModelDoc2 bracket = session.Open("Bracket.SLDPRT");
            ModelDoc2 housing = session.Open("Housing.SLDPRT");

            // A first pick replies ADDED with the title, the kind flags and the thread feature
            // count; Bracket has one thread feature.
            JObject first = await Select(session, bracket);
            Assert.Equal("ADDED", (string)first["status"]);
            Assert.Equal("Bracket.SLDPRT", (string)first["title"]);
            Assert.False((bool)first["isAssembly"]);
            Assert.False((bool)first["isMesh"]);
            Assert.Equal(1, (int)first["threadFeatureCount"]);

            JObject second = await Select(session, housing);
            // Housing is reported as an assembly even though it opens from a .SLDPRT file, and its
            // material comes through as AISI 304.
            Assert.True((bool)second["isAssembly"]);
            Assert.Equal("AISI 304", (string)second["material"]);
            Assert.Equal(0, (int)second["threadFeatureCount"]);

            // Picking Bracket again replies PREVIOUSLY_ADDED with the id from the first pick, so a
            // repeat pick reuses the earlier entry instead of adding a new one.
            JObject again = await Select(session, bracket);
            Assert.Equal("PREVIOUSLY_ADDED", (string)again["status"]);
            Assert.Equal((string)first["id"], (string)again["id"]);

            // A part whose only body is marked as a mesh is reported with isMesh true and a title
            // ending in .STL instead of its .SLDPRT name.
            string scanPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".SLDPRT");
            File.WriteAllText(scanPath, "{\"units\":\"mm\",\"box\":[0,0,0,1,1,1],\"bodies\":[{\"name\":\"Mesh1\",\"mesh\":true}],\"features\":[],\"material\":\"\"}");
            JObject scan = await Select(session, session.App.OpenDoc(scanPath));
            Assert.True((bool)scan["isMesh"]);
            Assert.EndsWith(".STL", (string)scan["title"]);
        }

        [Fact]
        public void DocumentHandlerFollowsOpenActivateModifySaveAndClose()
        {
            // Uses IxlatoDocumentHandler directly on a bare SldWorks with no add-in or pane, so
            // only document tracking is exercised.
            var app = new SldWorks();
            var handler = new IxlatoDocumentHandler(app);
            ModelDoc2 bracket = app.OpenDoc(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bracket.SLDPRT"));
            IxlatoDocument document = handler.GetActiveDocument();
            Assert.Equal("Bracket.SLDPRT", document.Title);
            // Size gives the three box lengths with two decimals and their unit, joined by ×.
            Assert.Equal("40.00 mm × 20.00 mm × 5.00 mm", document.Size);

            app.OpenDoc(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Housing.SLDPRT"));
            // Name is the title without its extension: Housing for Housing.SLDPRT.
            Assert.Equal("Housing", handler.GetActiveDocument().Name);
            app.ActivateDoc("Bracket.SLDPRT");
            // Reactivating Bracket returns the very same IxlatoDocument object, so state kept on
            // it, such as RevisionId, survives switching between documents.
            Assert.Same(document, handler.GetActiveDocument());
            // The drawing is a copy of the part file under a .SLDDRW name, and the overwrite flag
            // lets reruns replace the copy left behind. Opening it makes it active without
            // changing the tracked part's Title.
            string drawing = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bracket.SLDDRW");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bracket.SLDPRT"), drawing, true);
            app.OpenDoc(drawing);
            Assert.Equal("Bracket.SLDDRW", handler.GetActiveDocument().Title);
            Assert.Equal("Bracket.SLDPRT", document.Title);
            app.CloseDoc("Bracket.SLDDRW");

            // Each Modify and each Save gives a new RevisionId, while IsDirty follows the unsaved
            // state: true after Modify, false after Save.
            Guid revision = document.RevisionId;
            bracket.Modify();
            Assert.True(document.IsDirty);
            Assert.NotEqual(revision, document.RevisionId);
            revision = document.RevisionId;
            bracket.Save();
            Assert.False(document.IsDirty);
            Assert.NotEqual(revision, document.RevisionId);

            // Closing a document marks its object as not opened and drops it from
            // GetOpenDocuments. With nothing open, GetActiveDocument gives null.
            app.CloseDoc("Bracket.SLDPRT");
            Assert.False(document.IsOpened);
            Assert.Equal(new[] { "Housing" }, handler.GetOpenDocuments().Select(open => open.Name));
            app.CloseDoc("Housing.SLDPRT");
            Assert.Null(handler.GetActiveDocument());
        }

        [Fact]
        public void ANewSelectionEndsTheOneBeforeIt()
        {
            var session = new AddinSession();
            ModelDoc2 bracket = session.Open("Bracket.SLDPRT");
            ModelDoc2 housing = session.Open("Housing.SLDPRT");
            var replies = new List<string>();
            // Replies are collected under a lock because the wait below reads the list on the test
            // thread while replies may be posted from another thread.
            session.WebView.CoreWebView2.PageMessageReceived += (sender, reply) => { lock (replies) replies.Add(reply); };

            // Two startSelection requests are posted back to back without waiting, so the second
            // starts while the first is still pending.
            session.WebView.CoreWebView2.PostWebMessageFromPage("{\"action\":\"startSelection\"}");
            session.WebView.CoreWebView2.PostWebMessageFromPage("{\"action\":\"startSelection\"}");
            bracket.Select();
            // Waits up to 5000 ms for both replies: the superseded first request gets empty text
            // and the second gets Bracket's facts.
            Assert.True(SpinWait.SpinUntil(() => { lock (replies) return replies.Count == 2; }, 5000));
            // Picking Housing after the second selection has answered must not count as a
            // selection, so no cached Housing copy appears.
            housing.Select();

            Assert.Equal("", replies[0]);
            Assert.Equal("Bracket.SLDPRT", (string)JObject.Parse(replies[1])["title"]);
            Assert.False(File.Exists(Path.Combine(IxlatoAddin.FileCachePath, "Housing.SLDPRT")));
        }

        [Fact]
        public async Task ModifiedPartIsReportedRevised()
        {
            var session = new AddinSession();
            ModelDoc2 bracket = session.Open("Bracket.SLDPRT");
            JObject selected = await Select(session, bracket);
            // The check carries only the id and revisionId taken from the selection reply.
            var part = new JObject { ["id"] = selected["id"], ["revisionId"] = selected["revisionId"] };
            string check = Action("checkForRevisedParts", new JObject { ["parts"] = new JArray(part) });

            // Unchanged, the part is not revised. After Modify, the same request reports
            // revisedParts true and revised true on the part's entry.
            Assert.False((bool)JObject.Parse(await session.Send(check))["revisedParts"]);
            bracket.Modify();
            JObject revised = JObject.Parse(await session.Send(check));
            Assert.True((bool)revised["revisedParts"]);
            Assert.True((bool)revised["parts"][0]["revised"]);
        }

        [Fact]
        public async Task RemoveAndClearDropSelectionsAndTheirCachedCopies()
        {
            var session = new AddinSession();
            JObject bracket = await Select(session, session.Open("Bracket.SLDPRT"));
            await Select(session, session.Open("Housing.SLDPRT"));
            // A selected part is copied into FileCachePath under its own file name, and removing
            // or clearing the selection deletes that copy.
            string bracketCopy = Path.Combine(IxlatoAddin.FileCachePath, "Bracket.SLDPRT");
            string housingCopy = Path.Combine(IxlatoAddin.FileCachePath, "Housing.SLDPRT");
            Assert.True(File.Exists(bracketCopy));
            string remove = Action("removeSelection", new JObject { ["id"] = bracket["id"] });

            // A successful remove replies with the JSON string "PART_REMOVED", quotes included.
            // The same id a second time gives bare NO_MATCHING_PART and leaves Housing's copy
            // alone.
            Assert.Equal("\"PART_REMOVED\"", await session.Send(remove));
            Assert.False(File.Exists(bracketCopy));
            Assert.Equal("NO_MATCHING_PART", await session.Send(remove));
            Assert.True(File.Exists(housingCopy));
            // clearSelection replies with empty text and deletes the remaining copy.
            Assert.Equal("", await session.Send("{\"action\":\"clearSelection\"}"));
            Assert.False(File.Exists(housingCopy));
        }

        [Fact]
        public async Task UploadPostsEachSelectedPartWithTheToken()
        {
            // Binding port 0 makes the system pick a free loopback port. The listener is stopped
            // at once so that the quoting server can take that port.
            var port = new TcpListener(IPAddress.Loopback, 0);
            port.Start();
            string uploadUrl = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/upload/";
            port.Stop();
            HttpListener server = QuotingServer.Program.Start(uploadUrl);
            try
            {
                var session = new AddinSession();
                JObject selected = await Select(session, session.Open("Bracket.SLDPRT"));

                // With a token, the reply is a one-entry array for the one selected part: its file
                // name, the byte count of the original file, and the selection's id and
                // revisionId.
                JArray uploaded = JArray.Parse(await session.Send(Action("uploadSelections", new JObject { ["authToken"] = "secret", ["uploadUrl"] = uploadUrl })));
                Assert.Equal("Bracket.SLDPRT", (string)uploaded.Single()["fileName"]);
                Assert.Equal(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Bracket.SLDPRT")).Length, (long)uploaded[0]["bytes"]);
                Assert.Equal((string)selected["id"], (string)uploaded[0]["id"]);
                Assert.Equal((string)selected["revisionId"], (string)uploaded[0]["revisionId"]);

                // Without authToken, the entry carries the error Failed to upload and still names
                // the part's id.
                JArray refused = JArray.Parse(await session.Send(Action("uploadSelections", new JObject { ["uploadUrl"] = uploadUrl })));
                Assert.Equal("Failed to upload", (string)refused.Single()["error"]);
                Assert.Equal((string)selected["id"], (string)refused[0]["id"]);

                // Swaps the server for a bare listener on the same prefix that answers with an
                // HTML page and the default 200 status. The upload still counts as failed, so a
                // success status alone is not enough.
                server.Stop();
                server = new HttpListener();
                server.Prefixes.Add(uploadUrl);
                server.Start();
                // GetContextAsync starts before the upload request so the listener is already
                // waiting. Disposing the response sends the page and ends the request.
                Task<HttpListenerContext> request = server.GetContextAsync();
                Task<string> reply = session.Send(Action("uploadSelections", new JObject { ["authToken"] = "secret", ["uploadUrl"] = uploadUrl }));
                using (HttpListenerResponse response = (await request).Response)
                {
                    byte[] page = Encoding.UTF8.GetBytes("<html>Service unavailable</html>");
                    response.OutputStream.Write(page, 0, page.Length);
                }
                JToken failed = JArray.Parse(await reply).Single();
                Assert.Equal("Failed to upload", (string)failed["error"]);
                Assert.Equal((string)selected["id"], (string)failed["id"]);
            }
            finally
            {
                // Stops whichever listener is current, the quoting server or its replacement.
                server.Stop();
            }
        }

        [Fact]
        public async Task ExitDisconnectsTheAddin()
        {
            var session = new AddinSession();
            await Select(session, session.Open("Bracket.SLDPRT"));
            string copy = Path.Combine(IxlatoAddin.FileCachePath, "Bracket.SLDPRT");
            Assert.True(File.Exists(copy));

            // ExitApp alone is expected to unpin and remove the pane, delete cached part copies
            // and log TerminateHost, with no disconnect call from the test.
            session.App.ExitApp();

            Assert.False(session.App.TaskPaneIsPinned);
            Assert.Empty(session.App.TaskpaneViews);
            Assert.False(File.Exists(copy));
            Assert.Contains("TerminateHost", File.ReadAllText(IxlatoAddin.LogPath));
        }

        [Fact]
        public void RegistrationWritesAndRemovesTheStartupKeys()
        {
            // The key names use the class's GUID wrapped in braces.
            string guid = "{" + typeof(IxlatoAddin).GUID + "}";

            // RegisterFunction writes the add-in's Title under the machine key and a default value
            // of 1 under the user's startup key. UnregisterFunction deletes both keys.
            IxlatoAddin.RegisterFunction(typeof(IxlatoAddin));
            using (RegistryKey addin = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + guid))
            {
                Assert.Equal("Ixlato Instant Quoting", addin.GetValue("Title"));
            }
            using (RegistryKey startup = Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + guid))
            {
                Assert.Equal(1, startup.GetValue(null));
            }

            IxlatoAddin.UnregisterFunction(typeof(IxlatoAddin));
            Assert.Null(Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SolidWorks\Addins\" + guid));
            Assert.Null(Registry.CurrentUser.OpenSubKey(@"Software\SolidWorks\AddInsStartup\" + guid));
        }

        [Fact]
        public async Task BadMessagesGetEmptyOrErrorReplies()
        {
            var session = new AddinSession();

            // Unknown actions and text that is not JSON both get an empty reply rather than an
            // error object.
            Assert.Equal("", await session.Send("{\"action\":\"noSuchAction\"}"));
            Assert.Equal("", await session.Send("not json"));
            // An id that is not a GUID gives NO_PART_REMOVED, unlike a valid but unknown id, which
            // gives NO_MATCHING_PART.
            Assert.Equal("NO_PART_REMOVED", await session.Send(Action("removeSelection", new JObject { ["id"] = "not a guid" })));
            // A file: URL is answered with empty text, while a request with no data replies with a
            // JSON object holding error.
            Assert.Equal("", await session.Send(Action("openWebBrowser", new JObject { ["url"] = "file:///etc/passwd" })));
            Assert.NotNull(JObject.Parse(await session.Send("{\"action\":\"openWebBrowser\"}"))["error"]);
        }

        [Fact]
        public void AssembliesResolveFromTheAddinSubfolders()
        {
            // Constructing the add-in is what sets up assembly resolution; the instance itself is
            // not used.
            new IxlatoAddin();
            string folder = Path.Combine(Path.GetDirectoryName(typeof(IxlatoAddin).Assembly.Location), "plugins", "nested");
            Directory.CreateDirectory(folder);
            // A fresh random name means no other assembly can satisfy the Load, so it can only
            // come from the add-in's resolver searching plugins/nested, two levels below the
            // add-in folder.
            var name = new AssemblyName("Resolved" + Guid.NewGuid().ToString("N"));
            AssemblyBuilder builder = AppDomain.CurrentDomain.DefineDynamicAssembly(name, AssemblyBuilderAccess.Save, folder);
            builder.DefineDynamicModule(name.Name, name.Name + ".dll");
            builder.Save(name.Name + ".dll");

            Assert.Equal(Path.Combine(folder, name.Name + ".dll"), Assembly.Load(name.Name).Location);
        }
    }
}
