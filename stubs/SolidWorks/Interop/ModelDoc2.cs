// Stand-in for a SOLIDWORKS part document (ModelDoc2, PartDoc and the objects they hand out). A part is
// a small JSON file, e.g. {"units":"mm","box":[0,0,0,40,20,5],"bodies":[{"name":"Boss","mesh":false}],
// "features":["M6 Thread1"],"material":"AISI 304"}, and reports exactly that; one named .SLDDRW reports
// itself a drawing. Select, Modify and Save play the user and raise the events SOLIDWORKS raises.
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public interface PartDoc
    {
        event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        event DPartDocEvents_ModifyNotifyEventHandler ModifyNotify;
        event DPartDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
        event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        object GetPartBox(bool rawBox);
        object GetBodies2(int bodyType, bool visibleOnly);
        string GetMaterialPropertyName2(string configName, out string database);
    }

    public class ModelDoc2 : PartDoc
    {
        private readonly JObject _part;
        private string _path;
        private bool _saveFlag;

        public event DPartDocEvents_FileSavePostNotifyEventHandler FileSavePostNotify;
        public event DPartDocEvents_ModifyNotifyEventHandler ModifyNotify;
        public event DPartDocEvents_UserSelectionPostNotifyEventHandler UserSelectionPostNotify;
        public event DPartDocEvents_DestroyNotify2EventHandler DestroyNotify2;

        public ModelDocExtension Extension { get; }
        public FeatureManager FeatureManager { get; }

        public ModelDoc2(string path)
        {
            _path = path;
            _part = JObject.Parse(File.ReadAllText(path));
            Extension = new ModelDocExtension(this);
            FeatureManager = new FeatureManager(_part["features"].Select(name => new Feature((string)name)).ToArray());
        }

        public new int GetType()
        {
            return Path.GetExtension(_path).Equals(".SLDDRW", StringComparison.OrdinalIgnoreCase) ? (int)swDocumentTypes_e.swDocDRAWING : (int)swDocumentTypes_e.swDocPART;
        }

        public string GetTitle()
        {
            return Path.GetFileName(_path);
        }

        public string GetPathName()
        {
            return _path;
        }

        public bool GetSaveFlag()
        {
            return _saveFlag;
        }

        /// <summary>
        /// unitType is ignored here, and the stored units string comes back whatever type is asked
        /// for.
        /// </summary>
        public object GetUserUnit(int unitType)
        {
            return new UserUnit((string)_part["units"]);
        }

        /// <summary>
        /// Empty in this stub; in SOLIDWORKS it clears the current selection.
        /// </summary>
        public void ClearSelection2(bool all)
        {
        }

        public object GetPartBox(bool rawBox)
        {
            return _part["box"].ToObject<double[]>();
        }

        /// <summary>
        /// Every body of the part, whatever the type asked for.
        /// </summary>
        public object GetBodies2(int bodyType, bool visibleOnly)
        {
            return _part["bodies"].Select(body => (object)new Body2((string)body["name"], (bool)body["mesh"])).ToArray();
        }

        /// <summary>
        /// configName is ignored and database is always empty here, whereas SOLIDWORKS names the
        /// material database.
        /// </summary>
        public string GetMaterialPropertyName2(string configName, out string database)
        {
            database = "";
            return (string)_part["material"] ?? "";
        }

        internal bool SaveAs(string path, int options)
        {
            File.Copy(_path, path, true);
            if ((options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) == 0)
            {
                _path = path;
            }
            return true;
        }

        public void Select()
        {
            UserSelectionPostNotify?.Invoke();
        }

        public void Modify()
        {
            _saveFlag = true;
            ModifyNotify?.Invoke();
        }

        public void Save()
        {
            _saveFlag = false;
            FileSavePostNotify?.Invoke((int)swFileSaveType_e.swFileSave, _path);
        }

        internal void RaiseDestroyNotify2()
        {
            DestroyNotify2?.Invoke(0);
        }
    }

    public class ModelDocExtension
    {
        private readonly ModelDoc2 _document;

        public ModelDocExtension(ModelDoc2 document)
        {
            _document = document;
        }

        /// <summary>
        /// Only copies the part's file and always succeeds; version and export data are ignored and
        /// errors and warnings stay unchanged, whereas SOLIDWORKS writes the format the file
        /// extension names.
        /// </summary>
        public bool SaveAs3(string name, int version, int options, object exportData, object advancedSaveAsOptions, ref int errors, ref int warnings)
        {
            return _document.SaveAs(name, options);
        }

        /// <summary>
        /// Selects nothing and ignores type and coordinates; it only tells whether a body of that
        /// name exists, whereas SOLIDWORKS selects the named entity.
        /// </summary>
        public bool SelectByID2(string name, string type, double x, double y, double z, bool append, int mark, object callout, int selectOption)
        {
            return ((object[])_document.GetBodies2((int)swBodyType_e.swAllBodies, false)).Cast<IBody2>().Any(body => body.Name == name);
        }
    }

    public class FeatureManager
    {
        private readonly Feature[] _features;

        public FeatureManager(Feature[] features)
        {
            _features = features;
        }

        public object[] GetFeatures(bool topLevelOnly)
        {
            return _features;
        }
    }

    public class Feature
    {
        public string Name { get; set; }

        public Feature(string name)
        {
            Name = name;
        }
    }

    public interface IUserUnit
    {
        string GetUnitsString(bool fullName);
    }

    public class UserUnit : IUserUnit
    {
        private readonly string _units;

        public UserUnit(string units)
        {
            _units = units;
        }

        public string GetUnitsString(bool fullName)
        {
            return _units;
        }
    }

    public class Body2 : IBody2
    {
        private readonly bool _mesh;

        public string Name { get; set; }

        public Body2(string name, bool mesh)
        {
            Name = name;
            _mesh = mesh;
        }

        public bool IsMeshBody()
        {
            return _mesh;
        }
    }
}
