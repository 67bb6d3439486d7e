/*
 * Wraps one SolidWorks model document for the quoting pane. SetSolidworksDocument reads its title,
 * extension, type and bounding-box size, and for parts it also reads the bodies. OnSelected,
 * OnSaved and OnChanged are int-returning callbacks that renew RevisionId, update the dirty and
 * timestamp state, and raise the Selected, Saved and Changed events unless IsEventSilenced is set.
 * Id and the file timestamp are taken only on the first SetSolidworksDocument call, because
 * IsOpened is true after it. SaveAs and SetUnlockedCopyFilePath write copies, through SolidWorks
 * when opened and otherwise by copying files on disk.
 */
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Utilities;

namespace VelbeBex
{
    public partial class IxlatoDocument
    {
        /// <summary>
        /// Returned by every callback below, whatever happened inside it.
        /// </summary>
        private static readonly int _eventSuccessStatus = 0;
        private List<IBody2> _bodies = null;
        private ModelDoc2 _solidworksDocument = null;
        private DateTime _lastDocumentUpdateTime = default(DateTime);
        private swDocumentTypes_e _documentType;
        /// <summary>
        /// When true, the callbacks still log, and saves still renew RevisionId and clear IsDirty,
        /// but no event is raised.
        /// </summary>
        private bool IsEventSilenced { get; set; }
        public Guid Id { get; private set; } = Guid.Empty;
        public Guid RevisionId { get; private set; } = Guid.Empty;
        public string Title { get; private set; }
        public string Extension { get; private set; }
        public bool IsSupportedForQuoting 
        { 
            get 
            {
                return _documentType == swDocumentTypes_e.swDocPART;
            } 
        }
        public swDocumentTypes_e DocumentType { get { return _documentType; } }
        public string Name { get; private set; }
        public string FileCachePath { get; private set; } = null;
        public string Size { get; private set; }
        public string Material { get; private set; } = null;
        public bool IsMesh { get; private set; } = false;
        public bool IsOpened { get; private set; }
        public bool IsDirty { get; private set; } = false;
        public bool ShouldSave { get; private set; } = false;

        /// <summary>
        /// True only when SetBodies left more than one body; a null list gives false.
        /// </summary>
        public bool IsAssembly
        {
            get 
            {
                return _bodies?.Count > 1;
            }
        }

        public DateTime LastModelUpdateTime { get; private set; } = default(DateTime);

        public event Action<IxlatoDocument> Changed;
        public event Action<IxlatoDocument> Saved;
        public event Action<IxlatoDocument> Selected;
        /// <summary>
        /// All setup happens in SetSolidworksDocument, which logs and swallows its own errors, so
        /// that call does not make construction throw.
        /// </summary>
        public IxlatoDocument(ModelDoc2 modelDoc)
        {
            SetSolidworksDocument(modelDoc);
        }

        public void SetSolidworksDocument(ModelDoc2 modelDoc)
        {
            try
            {
                // Detaching first lets this method run again on the same or another document
                // without subscribing twice.
                DetachEventHandlers();
                _solidworksDocument = modelDoc;
                AttachEventHandlers();
                ShouldSave = _solidworksDocument.GetSaveFlag();

                _documentType = (swDocumentTypes_e)_solidworksDocument.GetType();
                // Size is an empty string for anything that is not a PartDoc.
                Size = GetDocumentSizeString();

                if (IsSupportedForQuoting)
                {
                    SetBodies();
                }

                string modelFileName = _solidworksDocument?.GetTitle();
                Name = Path.GetFileNameWithoutExtension(modelFileName);
                // A title with no extension, such as "Part1", gives ".SLDPRT", while
                // "bracket.STEP" keeps ".STEP".
                Extension = string.IsNullOrEmpty(Path.GetExtension(modelFileName)) ? ".SLDPRT" : Path.GetExtension(modelFileName);
                if (IsMesh)
                {
                    Extension = ".STL";
                }

                Title = $"{Name}{Extension}";

                // Runs only on the first call; later calls, including the one from OnChanged, keep
                // the existing Id and RevisionId.
                if (!IsOpened)
                {
                    Id = Guid.NewGuid();
                    RevisionId = Guid.NewGuid();
                    string filePath = _solidworksDocument?.GetPathName();
                    // An unsaved document has no path, so its write time stays at the default
                    // value.
                    DateTime lastWriteTime = string.IsNullOrEmpty(filePath) ? default(DateTime) : File.GetLastWriteTimeUtc(filePath);
                    // The stored time only moves forward: a write time older than the one already
                    // held is ignored.
                    if (_lastDocumentUpdateTime == default(DateTime) || lastWriteTime > _lastDocumentUpdateTime)
                    {
                        _lastDocumentUpdateTime = lastWriteTime;
                        LastModelUpdateTime = _lastDocumentUpdateTime;
                    }
                }

                IsOpened = true;

                Logger.Log($"SetSolidworksDocument --- \n Id : {Id} \n Title : {Title} \n Name : {Name} \n Extension {Extension} \n IsMesh : {IsMesh}", LogLevel.INFO);

            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, leaving whatever properties were already set in
                // place.
                Logger.Exception(ex, LogLevel.SEVERE);
            }
        }
        


        private int OnSelected()
        {
            
            if (!IsEventSilenced)
            {
                Logger.Log($"Selected document Title {Title}", LogLevel.INFO);
                Selected?.Invoke(this);
            }
            return _eventSuccessStatus;

        }

        private int OnSaved(int saveType, string FileName)
        {
            Logger.Log($"IxlatoDocument OnSaved saveType: {saveType} FileName : {FileName}", LogLevel.INFO);
            // Other save types are logged and otherwise ignored.
            if (saveType == (int)swFileSaveType_e.swFileSave || saveType == (int)swFileSaveType_e.swFileSaveAs)
            {

                // The dirty flag and revision are renewed even when silenced; only the public
                // timestamp and the Saved event wait for an unsilenced save.
                _lastDocumentUpdateTime = DateTime.UtcNow;
                IsDirty = false;
                RevisionId = Guid.NewGuid();

                if (!IsEventSilenced)
                {
                    LastModelUpdateTime = _lastDocumentUpdateTime;
                    Logger.Log($"IxlatoDocument OnSaved RevisionId : {RevisionId}", LogLevel.INFO);
                    Saved?.Invoke(this);
                }

            }

            return _eventSuccessStatus;
        }

        private int OnChanged()
        {
            Logger.Log("IxlatoDocument OnChanged for document : " + Name, LogLevel.INFO);
            if (!IsEventSilenced)
            {
                Size = GetDocumentSizeString();
                IsDirty = true;
                RevisionId = Guid.NewGuid();
                Logger.Log($"IxlatoDocument OnChanged RevisionId : {RevisionId}", LogLevel.INFO);

                // When the save flag was set, it is re-read and the whole document state rebuilt;
                // that call keeps Id and the RevisionId just made, because IsOpened is already
                // true.
                if (ShouldSave)
                {
                    ShouldSave = _solidworksDocument.GetSaveFlag();
                    SetSolidworksDocument(_solidworksDocument);
                }
                Changed?.Invoke(this);
            }
            return _eventSuccessStatus;
        }

        /// <summary>
        /// Copies the document into copyLocation under its sanitized title and records that path as
        /// FileCachePath, whether or not the save reported success.
        /// </summary>
        public string SetUnlockedCopyFilePath(string copyLocation)
        {

            string copyFileName = SanitizeFileName(Title);
            string copyPath = Path.Combine(copyLocation, copyFileName);
            SaveAs(copyPath);

            FileCachePath = copyPath;
            return copyPath;
           
        }

        public bool SaveAs(string copyPath)
        {
           
            bool saveResult = false;     
            // An opened document is saved as a copy through SolidWorks, so the open document stays
            // on its own path.
            if (IsOpened)
            {
                int saveError = 0;
                int saveWarning = 0;
                saveResult = _solidworksDocument.Extension.SaveAs3(
               copyPath, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, 
               (int)swSaveAsOptions_e.swSaveAsOptions_Copy,
               null, 
               null,
               ref saveError,
               ref saveWarning);

                if (!saveResult)
                {
                    Logger.Log($"file save SaveAs3 FAILED errors {saveError} warnings {saveWarning}", LogLevel.INFO);
                }


            }
            else
            {
                // When not opened, the cached file is copied unless it is the target itself,
                // otherwise the document's own path is used; File.Copy does not overwrite, so an
                // existing target throws.
                string closedPath = _solidworksDocument?.GetPathName();
                if (!string.IsNullOrEmpty(FileCachePath) &&  File.Exists(FileCachePath) &&  FileCachePath != copyPath)
                {
                    File.Copy(FileCachePath, copyPath);
                } 
                else if (!string.IsNullOrEmpty(closedPath) && File.Exists(closedPath))
                {
                    File.Copy(closedPath, copyPath);
                }
                else
                {
                    Logger.Log("Can not copy closed file!", LogLevel.INFO);
                }

            }
            return saveResult;
        }

        /// <summary>
        /// Clears the current selection, then, if highlight is set, appends each body to the
        /// selection by name; with no bodies nothing is selected, and the result is always true.
        /// </summary>
        public bool HighlightDocument(bool highlight)
        {

            _solidworksDocument.ClearSelection2(true);
            
            if (highlight)
            {
                ModelDocExtension modelExtension = _solidworksDocument.Extension;

                foreach (var body in _bodies ?? new List<IBody2>())
                {
                    modelExtension.SelectByID2(
                        body.Name,
                        "SOLIDBODY",
                        0.0d,
                        0.0d,
                        0.0d,
                        true,
                        0,
                        null,
                        (int)swSelectOption_e.swSelectOptionDefault
                    );
                }

            }

            return true;
        }

        /// <summary>
        /// Builds "x units × y units × z units" from the part bounding box, which holds the minimum
        /// corner followed by the maximum corner. For example, the box {0, 0, 0, 0.1, 0.05, 0.02}
        /// gives 0.10, 0.05 and 0.02, each with two decimals.
        /// </summary>
        private string GetDocumentSizeString()
        {

            if (_solidworksDocument == null)
            {
                return string.Empty;
            }

            PartDoc document = _solidworksDocument as PartDoc;
            if (document == null)
            {
                return string.Empty;
            }


            string unitsString = (_solidworksDocument.GetUserUnit((int)swUserUnitsType_e.swLengthUnit) as IUserUnit).GetUnitsString(true);
            double[] boundingBox = document.GetPartBox(false) as double[];
            double xBoundingBoxValue = boundingBox[3] - boundingBox[0];
            double yBoundingBoxValue = boundingBox[4] - boundingBox[1];
            double zBoundingBoxValue = boundingBox[5] - boundingBox[2];
         

            return $"{xBoundingBoxValue:F2} {unitsString} × {yBoundingBoxValue:F2} {unitsString} × {zBoundingBoxValue:F2} {unitsString}";

        }

        /// <summary>
        /// Drops characters not allowed in file names, keeps the first 100, then percent-escapes
        /// the rest, so the result can be longer than 100 characters. For example, "a b?.SLDPRT"
        /// loses the "?" and becomes "a%20b.SLDPRT".
        /// </summary>
        public static string SanitizeFileName(string fileName)
        {
            if (fileName == null)
            {
                return "";
            }
            return Uri.EscapeDataString(new string(fileName.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).Take(100).ToArray()));
        }

        /// <summary>
        /// Counts the features whose name contains "Thread", matching case-sensitively, and logs
        /// every feature name along the way.
        /// </summary>
        public int GetThreadFeatureCount()
        {
            FeatureManager featureManager = _solidworksDocument.FeatureManager;
            object[] features = featureManager.GetFeatures(false);
            int threadCount = 0;
            foreach (Feature feature in features)
            {
                Logger.Log("Feature name " + feature.Name, LogLevel.INFO);
                if (feature.Name.Contains("Thread"))
                {  
                    ++threadCount;                   
                }
            }
            return threadCount;
        }
    }
}
