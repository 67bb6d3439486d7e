using SolidWorks.Interop.sldworks;
using Utilities;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VelbeBex
{
    /// <summary>
    /// Provides methods for client applications to retrieve[and manipulate] documents
    /// </summary>
    public class IxlatoDocumentHandler
    {
        /// <summary>
        /// Value returned from every event handler to signal success.
        /// </summary>
        private static readonly int _eventSuccessStatus = 0;

        private readonly SldWorks _swApp;
        private readonly List<IxlatoDocument> _documents;
        private IxlatoDocument _activeDocument;

        /// <summary>
        /// Event triggered when the <see cref="GetActiveDocument"/> return type has been changed
        /// </summary>
        public event EventHandler ActiveDocumentChanged;

        /// <summary>
        /// Event triggered when the Add-in is disconnected which means the Client is closing
        /// </summary>
        public event EventHandler Closing;

        public IxlatoDocumentHandler(SldWorks swApp)
        {
            _swApp = swApp;
            _documents = new List<IxlatoDocument>();

            _swApp.ActiveModelDocChangeNotify += OnActiveModelDocChangeNotify;
            _swApp.FileCloseNotify += OnFileCloseNotify;
            _swApp.DocumentLoadNotify2 += OnDocumentLoadNotify;
            _swApp.DestroyNotify += OnDestroyNotify;
        }

        /// <summary>
        /// Gets the active document.
        /// </summary>
        /// <returns><see cref="IxlatoDocument"/>.</returns>
        public IxlatoDocument GetActiveDocument()
        {
            return _activeDocument;
        }

        /// <summary>
        /// Gets all open documents ('.SLDPRT', '.SLDASM' and '.SLDDRW').
        /// </summary>
        /// <returns>A collection of documents that are open in SOLIDWORKS.</returns>
        public List<IxlatoDocument> GetOpenDocuments()
        {
            return _documents.Where(swDoc => swDoc.IsOpened).ToList();
        }

        private int OnFileCloseNotify(string FileName, int reason)
        {
            // Only closing the active document clears it. Closed documents stay in _documents.
            if (_activeDocument is object && string.Equals(Path.GetFileNameWithoutExtension(FileName), _activeDocument.Name, StringComparison.OrdinalIgnoreCase))
            {
                UpdateActiveDocument(null);
            }

            return _eventSuccessStatus;
        }

        private int OnDocumentLoadNotify(string docTitle, string docPath)
        {
            return _eventSuccessStatus;
        }

        private int OnActiveModelDocChangeNotify()
        {
            try
            {
                // Matches on the title without its extension and on the document type, so
                // "Part1.SLDPRT" finds the part named "Part1", ignoring case, and not its drawing.
                // The first match wins.
                var activeDocument = _documents.FirstOrDefault((document) => string.Equals(document.Name, Path.GetFileNameWithoutExtension(_swApp.IActiveDoc2?.GetTitle()), StringComparison.OrdinalIgnoreCase) && (int)document.DocumentType == _swApp.IActiveDoc2?.GetType());

                if (activeDocument is null)
                {
                    activeDocument = new IxlatoDocument(_swApp.IActiveDoc2);
                    _documents.Add(activeDocument);
                }
                else
                {
                    // Reuses the existing wrapper instead of adding a duplicate to _documents.
                    activeDocument.SetSolidworksDocument(_swApp.IActiveDoc2);
                }

                UpdateActiveDocument(activeDocument);
            }
            catch (Exception ex)
            {
                // Exceptions are logged and swallowed, so the host still gets the status value
                // back.
                Logger.Exception(ex, LogLevel.Error);
            }

            return _eventSuccessStatus;
        }

        private int OnDestroyNotify()
        {
            Closing?.Invoke(this, EventArgs.Empty);
            return _eventSuccessStatus;
        }

        private void OnActiveDocumentSaved(IxlatoDocument document)
        {
            _activeDocument.SetSolidworksDocument(_swApp.IActiveDoc2);
            ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
        }

        private void UpdateActiveDocument(IxlatoDocument newActiveDocument)
        {
            // Unhooks the outgoing document first, so its later saves no longer raise
            // ActiveDocumentChanged.
            if (_activeDocument is object)
            {
                _activeDocument.Saved -= OnActiveDocumentSaved;
            }

            _activeDocument = newActiveDocument;

            if (_activeDocument is object)
            {
                _activeDocument.Saved += OnActiveDocumentSaved;
            }

            // Raised on every call, including when the new value is null or the same document.
            ActiveDocumentChanged?.Invoke(this, EventArgs.Empty);
        }

        public string GetVersion()
        {
            string revisionNumber, serviceReleaseID, buildNumber;
            Version version = GetType().Assembly.GetName().Version;
            _swApp.GetBuildNumbers2(out revisionNumber, out serviceReleaseID, out buildNumber);
            // Only the host revision number is used, joined to this assembly's version by a colon.
            return $"{revisionNumber}:{version}";
        }

        public void Quit()
        {
            _swApp.ExitApp();
        }

        private bool IsActiveDocument(IxlatoDocument document)
        {
            return string.Equals(document.Title, _swApp.IActiveDoc2?.GetTitle(), StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
