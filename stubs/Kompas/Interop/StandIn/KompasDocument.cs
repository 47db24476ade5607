// Заменитель КОМПАС-3D: открытый документ (деталь, сборка, чертёж, спецификация) над файлом JSON заменителя.
// Открытие видимым/скрытым, только для чтения или на запись; Save/SaveAs (родной формат или экспорт по расширению),
// Close; свойства и ссылки, которые читает и переписывает библиотека; перестроение перечитывает файлы ссылок.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Kompas6Constants;
using KompasAPI7;

namespace KompasStandIn
{
    public abstract class KompasDocument : IKompasDocument, IKompasDocument1
    {
        internal readonly KompasApplication App;
        private string _path;
        private bool _visible;
        private bool _readOnly;
        private bool _changed;
        // Прочитанные файлы ссылок (компоненты, модели видов) — до перестроения или перечитывания.
        private readonly Dictionary<string, DocumentData> _referenced = new Dictionary<string, DocumentData>(StringComparer.OrdinalIgnoreCase);

        internal KompasDocument(KompasApplication app, DocumentData data, string path, bool visible, bool readOnly)
        {
            App = app;
            Data = data;
            _path = path;
            _visible = visible;
            _readOnly = readOnly;
        }

        public DocumentData Data { get; }
        public abstract DocumentTypeEnum DocumentType { get; }
        public string PathName => _path ?? "";
        public string Name => _path == null ? "Без имени" + NativeExtension(DocumentType) : Path.GetFileName(_path);
        public bool Visible => _visible;
        public bool ReadOnly => _readOnly;
        public bool Changed => _changed;

        public bool Active
        {
            get => App.IsActive(this);
            set { if (value) App.Activate(this); }
        }

        public ISpecificationDescriptions SpecificationDescriptions
            => new Items(Data.Specifications?.Select(s => (object)new SpecificationDescription(s)));

        public virtual LayoutSheets LayoutSheets => new Sheets(this, 0);

        internal static string NativeExtension(DocumentTypeEnum type)
        {
            switch (type)
            {
                case DocumentTypeEnum.ksDocumentPart: return ".m3d";
                case DocumentTypeEnum.ksDocumentAssembly: return ".a3d";
                case DocumentTypeEnum.ksDocumentDrawing: return ".cdw";
                default: return ".spw";
            }
        }

        internal static KompasDocument Create(KompasApplication app, DocumentTypeEnum type, bool visible,
            DocumentData data = null, string path = null, bool readOnly = false)
        {
            data = data ?? new DocumentData();
            switch (type)
            {
                case DocumentTypeEnum.ksDocumentPart:
                case DocumentTypeEnum.ksDocumentAssembly: return new Document3D(app, type, data, path, visible, readOnly);
                case DocumentTypeEnum.ksDocumentDrawing: return new DrawingDocument(app, data, path, visible, readOnly);
                default: return new SpecificationDocument(app, data, path, visible, readOnly);
            }
        }

        internal static KompasDocument Load(KompasApplication app, string path, bool visible, bool readOnly)
        {
            var ext = Path.GetExtension(path).ToLowerInvariant();
            var type = new[] { DocumentTypeEnum.ksDocumentPart, DocumentTypeEnum.ksDocumentAssembly,
                DocumentTypeEnum.ksDocumentDrawing, DocumentTypeEnum.ksDocumentSpecification }
                .Where(t => NativeExtension(t) == ext).Cast<DocumentTypeEnum?>().FirstOrDefault();
            if (type == null)
            {
                app.SetError(2, "Файл «" + Path.GetFileName(path) + "» — не документ КОМПАС");
                return null;
            }
            if (!File.Exists(path))
            {
                app.SetError(3, "Файл не найден: " + path);
                return null;
            }
            DocumentData data;
            try { data = DocumentData.Read(path); }
            catch (Exception ex)
            {
                app.SetError(4, "Файл «" + Path.GetFileName(path) + "» повреждён: " + ex.Message);
                return null;
            }
            bool lockedOnDisk = (File.GetAttributes(path) & FileAttributes.ReadOnly) != 0;
            return Create(app, type.Value, visible, data, path, readOnly || lockedOnDisk);
        }

        internal void Show()
        {
            _visible = true;
            App.Activate(this);
        }

        /// <summary>
        /// closeOptions is ignored in this stub: nothing is saved, and the document is removed and
        /// true returned every time. In KOMPAS-3D, these options decide whether changes are saved
        /// or the user is asked.
        /// </summary>
        public bool Close(DocumentCloseOptions closeOptions)
        {
            App.Remove(this);
            return true;
        }

        public void Save()
        {
            if (_path == null) { App.SetError(5, "Документ ещё не сохранялся — нужен SaveAs"); return; }
            if (_readOnly) { App.SetError(6, "Документ открыт только для чтения: " + _path); return; }
            if (WriteNative(_path)) MarkChanged(false);
        }

        public void SaveAs(string PathName)
        {
            string full = Path.GetFullPath(PathName);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            if (ext == NativeExtension(DocumentType))
            {
                if (!WriteNative(full)) return;
                string old = _path;
                _path = full;
                _readOnly = false;
                MarkChanged(false);
                // Открытые документы, ссылавшиеся на прежний файл, теперь ссылаются на новый.
                if (old != null && !DocumentData.SamePath(old, full))
                    foreach (var d in App.OpenDocuments)
                        if (d != this && d.Data.ReplacePath(old, full) > 0)
                        {
                            d.ForgetReferencedFiles();
                            d.MarkChanged(true);
                        }
                return;
            }
            try
            {
                if (!Export.Write(this, full, ext))
                    App.SetError(7, "Формат «" + ext + "» для этого документа не поддерживается");
            }
            catch (Exception ex)
            {
                App.SetError(8, "Не удалось записать «" + Path.GetFileName(full) + "»: " + ex.Message);
            }
        }

        private bool WriteNative(string path)
        {
            try
            {
                Data.Write(path);
                return true;
            }
            catch (Exception ex)
            {
                App.SetError(8, "Не удалось записать «" + Path.GetFileName(path) + "»: " + ex.Message);
                return false;
            }
        }

        public object get_ExternalFilesNames(bool allFiles)
        {
            return Data.References().ToArray();
        }

        public bool ReplaceExternalFilesNames(bool allFiles, string OldFileName, string NewFileName)
        {
            if (Data.ReplacePath(OldFileName, NewFileName) == 0)
            {
                App.SetError(9, "Ссылки на «" + OldFileName + "» в документе нет");
                return false;
            }
            ForgetReferencedFiles();
            MarkChanged(true);
            return true;
        }

        public bool SetChanged(bool Changed)
        {
            MarkChanged(Changed);
            return true;
        }

        internal void MarkChanged(bool changed)
        {
            _changed = changed;
            App.Notify();
        }

        /// <summary>Содержимое файла ссылки, прочитанное один раз (null — файла нет или он не читается).</summary>
        internal DocumentData Referenced(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            lock (_referenced)
            {
                if (_referenced.TryGetValue(path, out var data)) return data;
                try { data = File.Exists(path) ? DocumentData.Read(path) : null; }
                catch (Exception) { data = null; }
                _referenced[path] = data;
                return data;
            }
        }

        internal void ForgetReferencedFiles()
        {
            lock (_referenced) _referenced.Clear();
        }

        public override string ToString() => Name;
    }

    internal sealed class Document3D : KompasDocument, IKompasDocument3D
    {
        private readonly DocumentTypeEnum _type;

        public Document3D(KompasApplication app, DocumentTypeEnum type, DocumentData data, string path, bool visible, bool readOnly)
            : base(app, data, path, visible, readOnly)
        {
            _type = type;
        }

        public override DocumentTypeEnum DocumentType => _type;
        public Part7 TopPart => new ModelPart(this, null, Data);

        /// <summary>
        /// No geometry is rebuilt here: it only drops the cached reference files and notifies the
        /// application, and it always reports success. In KOMPAS-3D, rebuilding the document
        /// recomputes the model.
        /// </summary>
        public bool RebuildDocument()
        {
            ForgetReferencedFiles();
            App.Notify();
            return true;
        }
    }

    internal sealed partial class DrawingDocument : KompasDocument, IKompasDocument2D, IKompasDocument2D1, IViewsAndLayersManager, IViews
    {
        public DrawingDocument(KompasApplication app, DocumentData data, string path, bool visible, bool readOnly)
            : base(app, data, path, visible, readOnly)
        {
        }

        public override DocumentTypeEnum DocumentType => DocumentTypeEnum.ksDocumentDrawing;
        public override LayoutSheets LayoutSheets => new Sheets(this, 1);
        public IViewsAndLayersManager ViewsAndLayersManager => this;
        public IViews Views => this;

        public IView Add(LtViewType Type)
        {
            var view = new ViewData { Name = "Вид " + ((Data.Views?.Count ?? 0) + 1), Source = "" };
            (Data.Views ?? (Data.Views = new List<ViewData>())).Add(view);
            MarkChanged(true);
            return new DrawingView(this, view);
        }

        public IEnumerator GetEnumerator()
        {
            return (Data.Views ?? new List<ViewData>())
                .Select(v => v.Source == null ? new PlainView() : (object)new DrawingView(this, v)).ToList().GetEnumerator();
        }

        /// <summary>Перестроение: виды заново читают свои модели, чертёж помечается изменённым.</summary>
        public bool RebuildDocument()
        {
            ForgetReferencedFiles();
            MarkChanged(true);
            return true;
        }
    }

    internal sealed class SpecificationDocument : KompasDocument, ISpecificationDocument
    {
        public SpecificationDocument(KompasApplication app, DocumentData data, string path, bool visible, bool readOnly)
            : base(app, data, path, visible, readOnly)
        {
        }

        public override DocumentTypeEnum DocumentType => DocumentTypeEnum.ksDocumentSpecification;
        public override LayoutSheets LayoutSheets => new Sheets(this, 1);
        public IAttachedDocuments AttachedDocuments
            => new Items(Data.Attached?.Select(a => (object)new AttachedDocument(a)));
    }

    /// <summary>Деталь/сборка документа (entry = null) или компонент сборки (вхождение entry).</summary>
    internal sealed partial class ModelPart : Part7, ISheetMetalContainer
    {
        private readonly KompasDocument _doc;
        private readonly List<ComponentData> _owner;
        private ComponentData _entry;
        private readonly DocumentData _top;

        public ModelPart(KompasDocument doc, List<ComponentData> owner, DocumentData top, ComponentData entry = null)
        {
            _doc = doc;
            _owner = owner;
            _top = top;
            _entry = entry;
        }

        private bool FromFile => _entry != null && !_entry.Local && !_entry.Standard;
        /// <summary>Данные модели: сам документ, файл компонента или null (стандартное изделие, локальная деталь).</summary>
        private DocumentData Model => _entry == null ? _top : FromFile ? _doc.Referenced(_entry.File) : null;

        public string Marking
        {
            get => _entry == null ? _top.Marking : Model?.Marking ?? _entry.Marking;
            set => Change(d => d.Marking = value, c => c.Marking = value);
        }

        public string Name
        {
            get => _entry == null ? _top.Name : Model?.Name ?? _entry.Name;
            set => Change(d => d.Name = value, c => c.Name = value);
        }

        public string Material => Model?.Material ?? _entry?.Material ?? "";
        public bool Standard => _entry?.Standard ?? false;
        public bool IsLocal => _entry?.Local ?? false;

        public string FileName
        {
            get => _entry == null ? _doc.PathName : _entry.File ?? "";
            set
            {
                if (_entry == null || !File.Exists(value))
                {
                    _doc.App.SetError(10, "Компонент нельзя перевести на «" + value + "»: файла нет");
                    return;
                }
                Change(null, c => c.File = Path.GetFullPath(value));
            }
        }

        public double Mass => MassOf(this, 0);

        private static double MassOf(ModelPart part, int depth)
        {
            var model = part.Model;
            double own = model != null ? model.Mass : part._entry?.Mass ?? 0;
            if (depth > 32 || (model?.Components == null && part._entry?.Local != true)) return own;
            return own + part.Children().Sum(c => MassOf(c, depth + 1));
        }

        public IParts7 Parts => new Items(Children());

        private IEnumerable<ModelPart> Children()
        {
            var list = _entry != null && _entry.Local ? _entry.Components : Model?.Components;
            if (list == null) yield break;
            foreach (var c in list.ToList())
                for (int i = 0; i < Math.Max(1, c.Quantity); i++)
                    yield return new ModelPart(_doc, list, _top, c);
        }

        public ISheetMetalBodies SheetMetalBodies => new BodyCount(Model?.SheetMetal == true ? 1 : 0);

        /// <summary>
        /// Returns true without rebuilding anything, unlike KOMPAS-3D, where Update rebuilds the
        /// part.
        /// </summary>
        public bool Update() => true;

        // Правка одного вхождения из нескольких одинаковых отделяет его в свою запись.
        private void Change(Action<DocumentData> ofDocument, Action<ComponentData> ofComponent)
        {
            if (_entry == null)
            {
                if (ofDocument == null) return;
                ofDocument(_top);
            }
            else
            {
                if (_entry.Quantity > 1 && _owner != null)
                {
                    _entry.Quantity--;
                    var single = _entry.CloneSingle();
                    _owner.Insert(_owner.IndexOf(_entry) + 1, single);
                    _entry = single;
                }
                ofComponent(_entry);
            }
            _doc.MarkChanged(true);
        }
    }

    internal sealed partial class PlainView : IView
    {
        /// <summary>
        /// An empty update that always reports success, unlike KOMPAS-3D, where updating a view
        /// redraws it.
        /// </summary>
        public bool Update() => true;
    }

    internal sealed partial class DrawingView : IAssociationView
    {
        private readonly DrawingDocument _doc;
        private readonly ViewData _view;

        public DrawingView(DrawingDocument doc, ViewData view)
        {
            _doc = doc;
            _view = view;
        }

        public string SourceFileName
        {
            get => _view.Source ?? "";
            set
            {
                _view.Source = string.IsNullOrEmpty(value) ? "" : Path.GetFullPath(value);
                _doc.MarkChanged(true);
            }
        }

        public bool Unfold
        {
            get => _view.Unfold;
            set
            {
                _view.Unfold = value;
                _doc.MarkChanged(true);
            }
        }

        /// <summary>Вид перестраивается по своей модели: без файла модели он не строится.</summary>
        public bool Update()
        {
            _doc.ForgetReferencedFiles();
            if (_doc.Referenced(_view.Source) != null) return true;
            _doc.App.SetError(11, "Модель вида не найдена: " + _view.Source);
            return false;
        }
    }

    internal sealed class Sheets : LayoutSheets, ILayoutSheet, IStamp
    {
        private readonly KompasDocument _doc;

        public Sheets(KompasDocument doc, int count)
        {
            _doc = doc;
            Count = count;
        }

        public int Count { get; }
        public ILayoutSheet this[object Index] => Convert.ToInt32(Index) < Count ? this : null;
        public IStamp Stamp => this;

        public IText get_Text(int Id)
        {
            string text = null;
            _doc.Data.Stamp?.TryGetValue(Id, out text);
            return new Text(text ?? "");
        }
    }

    internal sealed class Text : IText
    {
        public Text(string str) { Str = str; }
        public string Str { get; }
    }

    internal sealed class AttachedDocument : IAttachedDocument
    {
        public AttachedDocument(string name) { Name = name; }
        public string Name { get; }
    }

    internal sealed class SpecificationDescription : ISpecificationDescription
    {
        public SpecificationDescription(string name) { SpecificationDocumentName = name; }
        public string SpecificationDocumentName { get; }
    }

    internal sealed class BodyCount : ISheetMetalBodies
    {
        public BodyCount(int count) { Count = count; }
        public int Count { get; }
    }

    /// <summary>Перечисляемая коллекция КОМПАС (IParts7, IAttachedDocuments, ISpecificationDescriptions).</summary>
    internal sealed class Items : IParts7, IAttachedDocuments, ISpecificationDescriptions
    {
        private readonly List<object> _items;

        public Items(IEnumerable<object> items)
        {
            _items = items?.ToList() ?? new List<object>();
        }

        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }
}
