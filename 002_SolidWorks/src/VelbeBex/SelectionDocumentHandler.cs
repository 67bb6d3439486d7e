/*
 * Holds the documents chosen for upload, at most one per Id. Adding a document subscribes to its
 * Changed and Saved events, which refresh its copy under IxlatoAddin.FileCachePath. Removing it,
 * by Id or all at once, unsubscribes and deletes the file at the document's FileCachePath.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities;

namespace VelbeBex
{
    /// <summary>
    /// Keeps the list of documents selected for upload.
    /// </summary>
    public class SelectionDocumentHandler
    {
        private List<IxlatoDocument> _selectionList;

        public IEnumerable<IxlatoDocument> SelectionList
        {
            // This is the live list typed as IEnumerable, not a copy, so adding or removing while
            // a caller enumerates it throws.
            get { return _selectionList.AsEnumerable(); }
        }

        public SelectionDocumentHandler()
        {
            _selectionList = new List<IxlatoDocument>();
        }

        private void OnChanged(IxlatoDocument document)
        {
            // Errors are logged rather than thrown back into the document's event.
            try
            {
                Logger.Log("SelectionHandler OnChanged " + document.Name, LogLevel.Info);
                document.SetUnlockedCopyFilePath(IxlatoAddin.FileCachePath);
            }
            catch (Exception ex)
            {
                Logger.Exception(ex, LogLevel.Error);
            }
        }

        public void AddSelection(IxlatoDocument document)
        {
            Logger.Log("SelectionHandler AddSelection " + document.Name, LogLevel.Info);
            // A second add with the same Id is ignored, so the handlers are never subscribed
            // twice.
            if (GetSelection(document.Id) == null)
            {
                _selectionList.Add(document);
                document.Changed += OnChanged;
                document.Saved += OnChanged;
                document.SetUnlockedCopyFilePath(IxlatoAddin.FileCachePath);
            }
        }

        private void OnRemoveSelection(IxlatoDocument document)
        {
            document.Changed -= OnChanged;
            document.Saved -= OnChanged;
            if (File.Exists(document.FileCachePath))
            {
                File.Delete(document.FileCachePath);
            }
        }

        public bool RemoveFromId(Guid removeId)
        {
            // RemoveAll's predicate also releases each match; the Any check only decides the
            // return value, which is false for an unknown Id.
            if (_selectionList.Any(p => p.Id == removeId))
            {
                _selectionList.RemoveAll(p =>
                {
                    bool matches = p.Id == removeId;
                    if (matches)
                    {
                        OnRemoveSelection(p);
                    }
                    return matches;
                });
                return true;
            }
            return false;
        }

        public void ClearSelections()
        {
            _selectionList.RemoveAll(doc =>
            {
                OnRemoveSelection(doc);
                return true;
            });
        }

        public IxlatoDocument GetSelection(Guid id)
        {
            return _selectionList.Find(d => d.Id == id);
        }
    }
}
