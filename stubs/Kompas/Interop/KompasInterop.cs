// Заменитель интерфейсных сборок КОМПАС-3D (KompasAPI7, Kompas6Constants, KompasLibrary): только те члены,
// которые вызывает 002_PdmAddinKompas, записанные по вызывающему коду. Числа, которые код берёт как есть, сохранены.
// Реализация — простые классы пространства KompasStandIn (файлы документов — JSON с настоящими расширениями).
using System.Collections;

namespace Kompas6Constants
{
    public enum ksHideMessageEnum
    {
        ksShowMessage = 0,
        ksHideMessageYes = 1,
        ksHideMessageNo = 2,
    }

    public enum DocumentCloseOptions
    {
        kdDoNotSaveChanges = 0,
    }

    public enum DocumentTypeEnum
    {
        ksDocumentDrawing = 1,
        ksDocumentSpecification = 3,
        ksDocumentPart = 4,
        ksDocumentAssembly = 5,
    }

    public enum LtViewType
    {
        vt_Arbitrary,
    }
}

namespace KompasLibrary
{
    // Номера функций библиотеки, которые КОМПАС спрашивает через IsFunctionEnable.
    public enum ksKompasLibraryFunctionEnum
    {
        ksLFLibraryName = 17003,
        ksLFDisplayLibraryName = 17004,
        ksLFRunLibraryCommand = 17007,
        ksLFIsOnApplication7 = 17008,
        ksLFInitLibrary = 17009,
        ksLFBeginUnloadLibrary = 17010,
        ksLFFillLibraryMenu = 17011,
        ksLFGetLibraryCommandState = 17012,
        ksLFGetDisableReason = 17013,
    }

    public interface IKompasLibraryMenu
    {
        bool AddMenuCommand(int Id, string Title);
        bool AddSeparator();
    }

    public interface IKompasLibrary
    {
        int Version { get; }
        bool get_IsFunctionEnable(ksKompasLibraryFunctionEnum FunctionID);
        string LibraryName { get; }
        string DisplayLibraryName { get; }
        string LibraryHelpFile { get; }
        int ProtectNumber { get; }
        int RunLibraryCommand(int Command, int DemoMode);
        bool IsOnApplication7 { get; }
        bool InitLibrary(object ApplicationInterface);
        bool BeginUnloadLibrary();
        bool FillLibraryMenu(IKompasLibraryMenu Menu);
        bool GetLibraryCommandState(int Command, out bool Enable, out int Checked);
        string GetDisableReason(int Command);
        bool FillContextPanel(object ContextPanel);
        bool ContextPanelStyleComboChanged(string StyleComboID, int styleType, int newValue);
        object GetKompasConverter();
        bool CreateMacroFromSample(int MacroReference);
    }
}

namespace KompasAPI7
{
    using Kompas6Constants;

    public interface IApplication
    {
        IKompasDocument ActiveDocument { get; }
        IDocuments Documents { get; }
        IKompasError KompasError { get; }
        ksHideMessageEnum HideMessage { get; set; }
        long MainWindowHandle { get; }
        int BuildNumber { get; }
    }

    public interface IApplicationServises
    {
        bool ReloadChangedObserverFiles();
    }

    public interface IKompasError
    {
        int Code { get; }
        string Description { get; }
        void Clear();
    }

    public interface IDocuments : IEnumerable
    {
        IKompasDocument Open(string PathName, bool Visible, bool ReadOnly);
        IKompasDocument Add(DocumentTypeEnum Type, bool Visible);
    }

    public interface IKompasDocument
    {
        DocumentTypeEnum DocumentType { get; }
        bool Close(DocumentCloseOptions closeOptions);
        void Save();
        void SaveAs(string PathName);
        string Name { get; }
        string PathName { get; }
        bool Visible { get; }
        bool Active { get; set; }
        bool ReadOnly { get; }
        bool Changed { get; }
        ISpecificationDescriptions SpecificationDescriptions { get; }
        LayoutSheets LayoutSheets { get; }
    }

    public interface IKompasDocument1
    {
        object get_ExternalFilesNames(bool allFiles);
        bool ReplaceExternalFilesNames(bool allFiles, string OldFileName, string NewFileName);
        bool SetChanged(bool Changed);
    }

    public interface IKompasDocument2D : IKompasDocument
    {
        IViewsAndLayersManager ViewsAndLayersManager { get; }
    }

    public interface IKompasDocument2D1
    {
        bool RebuildDocument();
    }

    public interface IKompasDocument3D : IKompasDocument
    {
        Part7 TopPart { get; }
        bool RebuildDocument();
    }

    public interface ISpecificationDocument : IKompasDocument
    {
        IAttachedDocuments AttachedDocuments { get; }
    }

    public interface ILayoutSheets
    {
        int Count { get; }
        ILayoutSheet this[object Index] { get; }
    }

    public interface LayoutSheets : ILayoutSheets { }

    public interface ILayoutSheet
    {
        IStamp Stamp { get; }
    }

    public interface IStamp
    {
        IText get_Text(int Id);
    }

    public interface IText
    {
        string Str { get; }
    }

    public interface IViewsAndLayersManager
    {
        IViews Views { get; }
    }

    public partial interface IViews : IEnumerable
    {
        IView Add(LtViewType Type);
    }

    public partial interface IDrawingObject
    {
        bool Update();
    }

    public interface IView : IDrawingObject { }

    public interface IAssociationView : IView
    {
        string SourceFileName { get; set; }
        bool Unfold { get; set; }
    }

    public interface IAttachedDocuments : IEnumerable { }

    public interface IAttachedDocument
    {
        string Name { get; }
    }

    public interface ISpecificationDescriptions : IEnumerable { }

    public interface ISpecificationDescription
    {
        string SpecificationDocumentName { get; }
    }

    public partial interface IModelObject
    {
        string Name { get; set; }
        bool Update();
    }

    public partial interface IPart7 : IModelObject
    {
        string Marking { get; set; }
        string FileName { get; set; }
        bool Standard { get; }
        double Mass { get; }
        string Material { get; }
        IParts7 Parts { get; }
        bool IsLocal { get; }
    }

    public interface Part7 : IPart7 { }

    public interface IParts7 : IEnumerable { }

    public interface ISheetMetalContainer
    {
        ISheetMetalBodies SheetMetalBodies { get; }
    }

    public interface ISheetMetalBodies
    {
        int Count { get; }
    }
}
