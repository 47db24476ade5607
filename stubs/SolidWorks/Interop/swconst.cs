// Stand-in for SolidWorks.Interop.swconst (SolidWorks API constants): only the values this project uses,
// with SolidWorks' numbers where the code relies on them.
namespace SolidWorks.Interop.swconst
{
    public enum swDocumentTypes_e { swDocPART = 1, swDocASSEMBLY = 2, swDocDRAWING = 3 }
    public enum swOpenDocOptions_e { swOpenDocOptions_Silent = 1 }
    public enum swSaveAsVersion_e { swSaveAsCurrentVersion = 0 }
    public enum swSaveAsOptions_e { swSaveAsOptions_Silent = 1, swSaveAsOptions_Copy = 2 }
    public enum swRebuildOnActivation_e { swDontRebuildActiveDoc = 1 }
    public enum swCustomInfoType_e { swCustomInfoText = 30 }
    public enum swCustomPropertyAddOption_e { swCustomPropertyOnlyIfNew = 0, swCustomPropertyDeleteAndAdd = 1, swCustomPropertyReplaceValue = 2 }
    public enum swCustomInfoAddResult_e { swCustomInfoAddResult_AddedOrChanged = 0 }
    public enum swComponentSuppressionState_e { swComponentFullyResolved = 2 }
    public enum swViewTypes_e { swViewTypes_Sheet = 1 }
    public enum swExportToDWG_e { swExportToDWG_ExportSheetMetal = 1 }
    /// <summary>
    /// Empty here, so it names no toggle. The SolidWorks enum holds many preference values.
    /// </summary>
    public enum swUserPreferenceToggle_e { }
    public enum swCommandItemType_e { swMenuItem = 1, swToolbarItem = 2 }
}
