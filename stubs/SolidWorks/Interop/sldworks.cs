// Stand-in for SolidWorks.Interop.sldworks (SolidWorks API): only the members this project calls, written from
// the callers. Coclass-style interfaces X : IX as the code uses them; the plain classes behind them are in Sw*.cs.
using System.Runtime.CompilerServices;

namespace SolidWorks.Interop.sldworks
{
    public partial interface ISldWorks
    {
        object ActiveDoc { get; }
        ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings);
        void CloseDoc(string Name);
        object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors);
        object GetDocumentDependencies2(string Document, bool Traverseflag, bool Searchflag, bool AddReadOnlyInfo);
        object GetConfigurationNames(string FilePathName);
        void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag);
        bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie);
        CommandManager GetCommandManager(int Cookie);
        TaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip);
        object GetFirstDocument();
    }
    public interface SldWorks : ISldWorks { }

    public partial interface IModelDoc2
    {
        int GetType();
        string GetPathName();
        string GetTitle();
        bool GetSaveFlag();
        bool Visible { get; set; }
        bool Save3(int Options, ref int Errors, ref int Warnings);
        bool ForceRebuild3(bool TopOnly);
        object SelectionManager { get; set; }
        ModelDocExtension Extension { get; }
        object GetNext();
        object FirstFeature();
    }
    public interface ModelDoc2 : IModelDoc2 { }

    public partial interface IModelDocExtension
    {
        bool SaveAs3(string Name, int Version, int Options, object ExportData, object AdvancedSaveAsOptions,
                     ref int Errors, ref int Warnings);
        bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark,
                         Callout Callout, int SelectOption);
        [IndexerName("CustomPropertyManager")]
        CustomPropertyManager this[string ConfigName] { get; }
    }
    public interface ModelDocExtension : IModelDocExtension { }
    public interface Callout { }

    public interface ICustomPropertyManager
    {
        int GetAll3(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved, ref object PropLink);
        int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut,
                 out bool WasResolved, out bool LinkToProperty);
        int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting);
        int Delete2(string FieldName);
        object GetNames();
    }
    public interface CustomPropertyManager : ICustomPropertyManager { }

    public partial interface IPartDoc
    {
        bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object Alignment,
                          bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views);
    }
    public interface PartDoc : IPartDoc { }

    public interface IAssemblyDoc
    {
        object GetComponents(bool ToplevelOnly);
        bool ReplaceComponents2(string FileName, string ConfigName, bool ReplaceAllInstance, int UseConfigChoice, bool ReAttachMates);
    }
    public interface AssemblyDoc : IAssemblyDoc { }

    public interface IComponent2
    {
        string GetPathName();
        string Name2 { get; set; }
        bool IsSuppressed();
        int SetSuppression2(int State);
        object GetModelDoc2();
        string ReferencedConfiguration { get; set; }
    }
    public interface Component2 : IComponent2 { }

    public interface IDrawingDoc
    {
        object GetFirstView();
        object GetSheetNames();
        bool ActivateSheet(string Name);
        bool ActivateView(string ViewName);
        bool ReplaceViewModel(string NewModelPathName, object Views, object Instances);
    }
    public interface DrawingDoc : IDrawingDoc { }

    public interface IView
    {
        object GetNextView();
        object GetBaseView();
        int Type { get; }
        string GetName2();
        ModelDoc2 ReferencedDocument { get; }
        string ReferencedConfiguration { get; set; }
        object GetVisibleComponents();
    }
    public interface View : IView { }

    public interface IDrawingComponent { Component2 Component { get; } }
    public interface DrawingComponent : IDrawingComponent { }

    public interface ISelectionMgr
    {
        int SuspendSelectionList();
        bool AddSelectionListObject(object Object, object SelectData);
        void ResumeSelectionList();
    }
    public interface SelectionMgr : ISelectionMgr { }

    public interface ICommandManager
    {
        CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
                                         bool IgnorePreviousVersion, ref int Errors);
        bool RemoveCommandGroup(int UserID);
    }
    public interface CommandManager : ICommandManager { }

    public interface ICommandGroup
    {
        object IconList { get; set; }
        object MainIconList { get; set; }
        int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
                            string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption);
        bool HasToolbar { get; set; }
        bool HasMenu { get; set; }
        bool Activate();
    }
    public interface CommandGroup : ICommandGroup { }

    public interface ITaskpaneView
    {
        object AddControl(string ClassName, string LicKey);
        bool DeleteView();
    }
    public interface TaskpaneView : ITaskpaneView { }

    public partial interface IFeature
    {
        string GetTypeName2();
        object GetNextFeature();
        object GetFirstSubFeature();
        object GetNextSubFeature();
    }
    public interface Feature : IFeature { }
}
