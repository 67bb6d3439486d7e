// Stand-in for the SOLIDWORKS constant enums (SolidWorks.Interop.swconst): the values the add-in uses.
namespace SolidWorks.Interop.swconst
{
    /// <summary>
    /// Lacks most SOLIDWORKS members, such as swDocASSEMBLY, which SOLIDWORKS numbers 2.
    /// </summary>
    public enum swDocumentTypes_e
    {
        swDocPART = 1,
        swDocDRAWING = 3
    }

    public enum swFileSaveType_e
    {
        swFileSave = 1,
        swFileSaveAs = 2
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0
    }

    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Copy = 2
    }

    public enum swSelectOption_e
    {
        swSelectOptionDefault = 0
    }

    public enum swUserUnitsType_e
    {
        swLengthUnit = 0
    }

    public enum swBodyType_e
    {
        swAllBodies = -1
    }
}
