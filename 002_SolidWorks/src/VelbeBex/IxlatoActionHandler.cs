/*
 * Dispatches JSON action messages from the web panel: it looks up a handler by the message's
 * "action" name, runs it under a 30-second limit and returns the handler's string result, or an
 * error JSON if anything throws. The handlers save, read and delete JSON files for config and
 * credentials in the add-in's working path, report the version, offer updates, run interactive
 * document selection, and upload or revision-check the selected documents. Selection relies on a
 * TaskCompletionSource shared by StartSelection, which subscribes to the Selected event of each
 * open document and waits, and OnEndSelection, which records the picked document and completes
 * that wait.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Utilities;

namespace VelbeBex
{
    /// <summary>
    /// Dispatches the actions sent by the web panel.
    /// </summary>
    public class IxlatoActionHandler
    {
        private SelectionDocumentHandler _selectionDocumentHandler;
        private IxlatoDocumentHandler _ixlatoDocumentHandler;
        private UpdateHandler _updateHandler;
        /// <summary>
        /// The pending selection wait, shared between StartSelection and OnEndSelection. It is null
        /// until the first selection starts and is replaced on each new one.
        /// </summary>
        private TaskCompletionSource<string> _selectionTaskSource;

        public IxlatoActionHandler(SelectionDocumentHandler selectionHandler, IxlatoDocumentHandler documentHandler)
        {
            _selectionDocumentHandler = selectionHandler;
            _ixlatoDocumentHandler = documentHandler;
            _updateHandler = new UpdateHandler();
        }

        /// <summary>
        /// Stores the whole remaining message as the file body. For example,
        /// {"action":"setSavedConfig","data":{"a":1}} is saved as {"data":{"a":1}}, and
        /// GetSavedData later returns only the "data" part. The same text is echoed back to the
        /// caller.
        /// </summary>
        private async Task<string> SetSavedData(string htmlArgs, string fileName)
        {
            return await Task.Run(() =>
            {
                // WriteAllText throws if the folder is absent, so the folder is created first.
                if (!Directory.Exists(IxlatoAddin.WorkingPath))
                {
                    Directory.CreateDirectory(IxlatoAddin.WorkingPath);
                }
                string filePath = Path.Combine(IxlatoAddin.WorkingPath, fileName + ".json");
                File.WriteAllText(filePath, htmlArgs);
                Logger.Log("SetSavedData success filePath: " + filePath, LogLevel.Info);
                return htmlArgs;
            });
        }

        private async Task<string> GetSavedData(string htmlArgs, string fileName)
        {
            return await Task.Run(() =>
            {
                Logger.Log("GetSavedData fileName: " + fileName, LogLevel.Info);
                string filePath = Path.Combine(IxlatoAddin.WorkingPath, fileName + ".json");
                if (File.Exists(filePath))
                {
                    // A file that exists but is empty or not a JSON object makes Parse throw. The
                    // dispatcher turns that into an error JSON.
                    JObject saved = JObject.Parse(File.ReadAllText(filePath));
                    if (saved["data"] != null)
                    {
                        Logger.Log("GetSavedData exists data", LogLevel.Info);
                        return saved["data"].ToString();
                    }
                }
                // A missing file or a missing "data" key both yield the JSON-encoded empty string,
                // two quote characters, rather than an empty result.
                return JsonConvert.SerializeObject("");
            });
        }

        private async Task<string> ClearSavedData(string htmlArgs, string fileName)
        {
            // The in-memory selection list is cleared on every clear request, for both config and
            // credentials, even when there is no file to delete.
            _selectionDocumentHandler.ClearSelections();
            return await Task.Run(() =>
            {
                string filePath = Path.Combine(IxlatoAddin.WorkingPath, fileName + ".json");
                if (File.Exists(filePath))
                {
                    File.WriteAllText(filePath, "");
                    File.Delete(filePath);
                    Logger.Log("ClearSavedData done filePath: " + filePath, LogLevel.Info);
                    return JsonConvert.SerializeObject("");
                }
                return JsonConvert.SerializeObject("");
            });
        }

        public async Task<string> OnReceiveAction(JObject htmlArgs)
        {
            string result = "";
            try
            {
                // Maps each action name from the panel to its handler. Each handler gets the
                // message, minus "action", as JSON text.
                var actions = new Dictionary<string, Func<string, Task<string>>>
                {
                    { "getConfig", GetUserConfig },
                    { "setSavedConfig", SetSavedConfig },
                    { "getSavedConfig", GetSavedConfig },
                    { "clearSavedConfig", ClearSavedConfig },
                    { "setSavedToken", SetSavedToken },
                    { "getSavedToken", GetSavedToken },
                    { "clearSavedToken", ClearSavedToken },
                    { "getVersion", GetVersion },
                    { "checkForUpdate", CheckForUpdate },
                    { "startSelection", StartSelection },
                    { "uploadSelections", UploadSelections },
                    { "removeSelection", RemoveSelection },
                    { "clearSelection", ClearSelection },
                    { "checkForRevisedParts", CheckForRevisedParts },
                    { "openWebBrowser", OpenWebBrowser }
                };
                // A message without "action" gives null here, and ContainsKey(null) throws, so the
                // caller gets the error JSON. A name not in the table returns an empty string.
                string action = (string)htmlArgs["action"];
                if (actions.ContainsKey(action))
                {
                    Logger.Log("Received action " + action, LogLevel.Info);
                    // "action" is dropped so that handlers, and the files SetSavedData writes, see
                    // only the payload.
                    htmlArgs.Remove("action");
                    int timeout = 30000;
                    Task<string> addinTask = actions[action](htmlArgs.ToString());
                    // Whichever finishes first wins. If 30000 ms (30 s) pass first, the caller
                    // gets an empty string. An exception thrown by the handler surfaces at the
                    // await below and lands in the catch.
                    if (await Task.WhenAny(addinTask, Task.Delay(timeout)) == addinTask)
                    {
                        result = await addinTask;
                    }
                    else
                    {
                        result = "";
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
                // Any failure reaches the panel as {"error": message} instead of an exception.
                result = JsonConvert.SerializeObject(new { error = ex.Message });
            }
            return result;
        }

        private async Task<string> GetUserConfig(string htmlArgs)
        {
            return "";
        }

        private async Task<string> SetSavedConfig(string htmlArgs)
        {
            return await SetSavedData(htmlArgs, "ixlato_config");
        }

        private async Task<string> GetSavedConfig(string htmlArgs)
        {
            return await GetSavedData(htmlArgs, "ixlato_config");
        }

        private async Task<string> ClearSavedConfig(string htmlArgs)
        {
            return await ClearSavedData(htmlArgs, "ixlato_config");
        }

        private async Task<string> SetSavedToken(string htmlArgs)
        {
            return await SetSavedData(htmlArgs, "ixlato_credentials");
        }

        private async Task<string> GetSavedToken(string htmlArgs)
        {
            return await GetSavedData(htmlArgs, "ixlato_credentials");
        }

        private async Task<string> ClearSavedToken(string htmlArgs)
        {
            return await ClearSavedData(htmlArgs, "ixlato_credentials");
        }

        private async Task<string> GetVersion(string htmlArgs)
        {
            return await Task.Run(() => _ixlatoDocumentHandler.GetVersion());
        }

        private async Task<string> CheckForUpdate(string htmlArgs)
        {
            return await Task.Run(() =>
            {
                // The parse happens outside the try, so malformed JSON goes to the dispatcher's
                // error JSON. A missing "data" object is caught here and returns UPDATE_EXCEPTION.
                JObject args = JObject.Parse(htmlArgs);
                try
                {
                    string updateUrl = (string)args["data"]["updateUrl"];
                    DialogResult answer = MessageBox.Show("The Ixlato add-in has been recently updated. Do you want to close the current session of SOLIDWORKS and install the update?", IxlatoAddin.AddinTitle, MessageBoxButtons.YesNo);
                    if (answer == DialogResult.Yes)
                    {
                        // The updater is started before the session is quit, so the install
                        // proceeds after the application closes.
                        _updateHandler.StartUpdater(updateUrl, true);
                        _ixlatoDocumentHandler.Quit();
                        return "UPDATE_NOW";
                    }
                    return "UPDATE_LATER";
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, LogLevel.Error);
                    return "UPDATE_EXCEPTION";
                }
            });
        }

        private async Task<string> StartSelection(string htmlArgs)
        {
            List<IxlatoDocument> opendocuments = _ixlatoDocumentHandler.GetOpenDocuments();
            string selected = "";
            try
            {
                Logger.Log(string.Format("StartSelection document handler open documents : {0}", opendocuments.Count), LogLevel.Info);
                // Ends a selection still waiting, so its finally block detaches its handlers.
                _selectionTaskSource?.TrySetResult("");
                // A fresh source for each selection, so a completed one is never reused.
                _selectionTaskSource = new TaskCompletionSource<string>();
                foreach (IxlatoDocument document in opendocuments)
                {
                    // The first document to raise Selected completes the wait. Later raises hit
                    // TrySetResult on an already-completed source and have no effect.
                    document.Selected += OnEndSelection;
                    document.HighlightDocument(false);
                }
                // This wait has no time limit of its own. The dispatcher's 30-second limit only
                // stops the caller from waiting. It ends when OnEndSelection sets a result or
                // exception, or when a new StartSelection ends it with an empty string.
                selected = await _selectionTaskSource.Task;
                Logger.Log("StartSelection selected: " + selected, LogLevel.Info);
                return selected;
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
                selected = "Failed to select";
                return selected;
            }
            finally
            {
                // Unsubscribes from the same list that was subscribed, on success, failure or
                // supersession alike.
                foreach (IxlatoDocument document in opendocuments)
                {
                    document.Selected -= OnEndSelection;
                }
            }
        }

        /// <summary>
        /// Completes the pending selection with a JSON description of the picked document. Bodies
        /// are set before highlighting and serializing, so those later steps see the selected
        /// bodies. The document is added to the selection list only if its Id is not already there.
        /// Otherwise status is PREVIOUSLY_ADDED and the list is unchanged.
        /// </summary>
        private void OnEndSelection(IxlatoDocument document)
        {
            try
            {
                document.SetBodies();
                document.HighlightDocument(true);
                string status = "ADDED";
                if (_selectionDocumentHandler.GetSelection(document.Id) != null)
                {
                    status = "PREVIOUSLY_ADDED";
                }
                else
                {
                    _selectionDocumentHandler.AddSelection(document);
                }
                // partId repeats id, and thumbnail is always empty.
                string selection = JsonConvert.SerializeObject(new
                {
                    id = document.Id,
                    title = document.Title,
                    status = status,
                    isAssembly = document.IsAssembly,
                    revisionId = document.RevisionId.ToString(),
                    thumbnail = "",
                    material = document.Material,
                    partId = document.Id,
                    isMesh = document.IsMesh,
                    threadFeatureCount = document.GetThreadFeatureCount(),
                    version = _ixlatoDocumentHandler.GetVersion()
                });
                _selectionTaskSource.TrySetResult(selection);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
                // Makes the await in StartSelection throw, so the panel receives "Failed to
                // select".
                _selectionTaskSource.TrySetException(ex);
            }
        }

        /// <summary>
        /// Uploads each selected document's cached copy and returns a JSON array with one result
        /// per selection, in list order. An empty selection list returns "[]". Missing "data",
        /// "authToken" or "uploadUrl" values become null.
        /// </summary>
        private async Task<string> UploadSelections(string htmlArgs)
        {
            JObject args = JObject.Parse(htmlArgs);
            string authToken = (string)args["data"]?["authToken"];
            string uploadUrl = (string)args["data"]?["uploadUrl"];
            List<JObject> uploadList = new List<JObject>();
            Logger.Log("UploadSelections", LogLevel.Info);
            // The log uses a copy with authToken removed, so the token stays out of the log while
            // args still carries it.
            JObject loggedArgs = (JObject)args.DeepClone();
            (loggedArgs["data"] as JObject)?.Remove("authToken");
            Logger.Log("Upload args " + loggedArgs.ToString(), LogLevel.Info);
            Logger.Log("Upload selections list " + uploadList.ToString(), LogLevel.Info);
            foreach (IxlatoDocument selectionDocument in _selectionDocumentHandler.SelectionList)
            {
                JObject uploadRes = null;
                try
                {
                    selectionDocument.SetUnlockedCopyFilePath(IxlatoAddin.FileCachePath);
                    int numAttempts = 0;
                    HttpUtils httpUtil = new HttpUtils(uploadUrl);
                    string response = "";
                    // Up to three attempts per document. The loop stops at the first non-empty
                    // response that deserializes to an object, and the last argument is true only
                    // on retries. A response that is not JSON throws and goes to the catch.
                    while (uploadRes == null && numAttempts < 3)
                    {
                        response = await httpUtil.PostMessage(uploadUrl, authToken, selectionDocument.FileCachePath, numAttempts > 0);
                        if (!string.IsNullOrEmpty(response))
                        {
                            uploadRes = JsonConvert.DeserializeObject<JObject>(response);
                        }
                        numAttempts++;
                    }
                    if (uploadRes == null)
                    {
                        uploadRes = new JObject();
                        uploadRes.Add("error", "Failed to upload");
                        Logger.Log("Upload failed", LogLevel.Error);
                    }
                    // Tags each result with id and revisionId so the panel can match it to a part.
                    // If the server response already has an "id" key, Add throws and the catch
                    // records a failure entry instead.
                    uploadRes.Add("id", selectionDocument.Id);
                    uploadRes.Add("revisionId", selectionDocument.RevisionId);
                    uploadList.Add(uploadRes);
                }
                catch (Exception ex)
                {
                    Logger.Exception(ex, LogLevel.Error);
                    // One failing document does not stop the others. It still gets an entry with
                    // the same id and revisionId fields.
                    uploadList.Add(new JObject { { "error", "Failed to upload" }, { "id", selectionDocument.Id }, { "revisionId", selectionDocument.RevisionId } });
                }
            }
            return JsonConvert.SerializeObject(uploadList);
        }

        private async Task<string> RemoveSelection(string htmlArgs)
        {
            return await Task.Run(() =>
            {
                // A missing id or one that is not a Guid throws and returns NO_PART_REMOVED. Only
                // the success value is JSON-encoded as a quoted string; the other two are plain
                // text.
                JObject args = JObject.Parse(htmlArgs);
                try
                {
                    string id = (string)args["data"]["id"];
                    if (_selectionDocumentHandler.RemoveFromId(new Guid(id)))
                    {
                        return JsonConvert.SerializeObject("PART_REMOVED");
                    }
                    return "NO_MATCHING_PART";
                }
                catch (Exception)
                {
                    return "NO_PART_REMOVED";
                }
            });
        }

        /// <summary>
        /// Clears only the in-memory selection list. The saved files are left in place.
        /// </summary>
        private async Task<string> ClearSelection(string htmlArgs)
        {
            Logger.Log("ClearSelection", LogLevel.Info);
            _selectionDocumentHandler.ClearSelections();
            return "";
        }

        /// <summary>
        /// Marks each incoming part whose id matches a selected document with a "revised" flag.
        /// Parts matching no selection get no flag. Missing data or parts gives
        /// {"revisedParts":false,"parts":[]}.
        /// </summary>
        private async Task<string> CheckForRevisedParts(string htmlArgs)
        {
            JArray parts = (JArray)JObject.Parse(htmlArgs)["data"]?["parts"] ?? new JArray();
            bool revisedParts = false;
            foreach (IxlatoDocument document in _selectionDocumentHandler.SelectionList)
            {
                foreach (JToken part in parts)
                {
                    if ((string)part["id"] == document.Id.ToString())
                    {
                        IxlatoDocument selected = _selectionDocumentHandler.GetSelection(document.Id);
                        if (selected != null)
                        {
                            // Example: the panel sends revisionId "1" for a part whose selected
                            // document has RevisionId 2. The part gets revised=true, revisedParts
                            // becomes true, and break skips setting false.
                            if ((string)part["revisionId"] != selected.RevisionId.ToString())
                            {
                                part["revised"] = true;
                                revisedParts = true;
                                break;
                            }
                        }
                        part["revised"] = false;
                    }
                }
            }
            // Returns the same part tokens, now carrying their flags, together with the overall
            // flag.
            return JsonConvert.SerializeObject(new { revisedParts = revisedParts, parts = parts });
        }

        private async Task<string> OpenWebBrowser(string htmlArgs)
        {
            return await Task.Run(() =>
            {
                string url = JObject.Parse(htmlArgs)["data"]["url"].ToString();
                // Only absolute http or https URLs are handed to the shell to open. Anything else
                // is ignored, and the result is always an empty string.
                if (Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                    && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps))
                {
                    Process.Start(url);
                }
                return "";
            });
        }
    }
}
