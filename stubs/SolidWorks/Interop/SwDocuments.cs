// Stand-in for SolidWorks: open documents (part, assembly, drawing) over the stand-in's JSON files, with their
// custom properties, selection, components, drawing views, save, save-as/export and rebuild.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public abstract partial class SwDocument : ModelDoc2, ModelDocExtension
    {
        private string _path;
        private bool _dirty;
        private readonly SwSelectionMgr _selection = new SwSelectionMgr();

        internal SwDocument(SwApplication app, string path, SwDocumentData data)
        {
            App = app; _path = path; Data = data;
        }

        public SwApplication App { get; }
        public SwDocumentData Data { get; }
        /// <summary>Сборка, внутри которой хранится виртуальный компонент; иначе null.</summary>
        public SwDocument Owner { get; internal set; }
        internal string Folder => Path.GetDirectoryName(_path);
        internal abstract swDocumentTypes_e DocType { get; }
        internal SwSelectionMgr Selection => _selection;

        int IModelDoc2.GetType() => (int)DocType;
        public string GetPathName() => _path ?? "";
        public string GetTitle() => _path == null ? NewTitle : Path.GetFileName(_path);
        /// <summary>Заголовок документа, ещё не сохранённого в файл («Деталь1»).</summary>
        internal string NewTitle { get; set; }
        public bool GetSaveFlag() => _dirty;
        public bool Visible { get; set; }
        public object SelectionManager { get => _selection; set { } }
        public ModelDocExtension Extension => this;
        public object GetNext() => App.NextAfter(this);
        public object FirstFeature() => SwFeature.List(Data.Features, 0);

        internal void MarkDirty()
        {
            _dirty = true;
            if (Owner != null) Owner.MarkDirty();
            App.RaiseChanged();
        }

        /// <summary>
        /// Options is ignored here, and every failure gives Errors = 1, whereas SolidWorks reads
        /// the save options and reports specific error bits.
        /// </summary>
        public bool Save3(int Options, ref int Errors, ref int Warnings)
        {
            Warnings = 0;
            if (Owner != null) return Owner.Save3(Options, ref Errors, ref Warnings);
            if (string.IsNullOrEmpty(_path)) { Errors = 1; return false; }
            return Write(_path, ref Errors);
        }

        private bool Write(string path, ref int errors)
        {
            try
            {
                StoreState(Path.GetDirectoryName(path));
                Data.Write(path);
            }
            catch (Exception) { errors = 1; return false; }  // swGenericSaveError
            errors = 0;
            _dirty = false;
            App.RaiseChanged();
            return true;
        }

        /// <summary>Перед записью: состояние ссылок документа в его данные (пути — относительно папки файла).</summary>
        internal virtual void StoreState(string folder) { }

        internal virtual void LoadReferences() { }
        internal virtual IEnumerable<SwDocument> ReferencedDocuments() => Enumerable.Empty<SwDocument>();
        internal virtual IEnumerable<string> MissingReferences() => Enumerable.Empty<string>();

        /// <summary>Перестроение: ссылки, которых не было, загружаются снова, если файлы появились.</summary>
        public bool ForceRebuild3(bool TopOnly)
        {
            // No features are rebuilt and TopOnly is ignored: only references that were missing
            // are loaded again and the result is always true, unlike SolidWorks, which rebuilds
            // the model.
            LoadReferences();
            App.RaiseChanged();
            return true;
        }

        // --- ModelDocExtension ---

        public bool SaveAs3(string Name, int Version, int Options, object ExportData, object AdvancedSaveAsOptions,
                            ref int Errors, ref int Warnings)
        {
            // Version, ExportData and AdvancedSaveAsOptions are ignored and Warnings is always 0,
            // whereas SolidWorks uses them, for example ExportData to pick which drawing sheets go
            // into an exported PDF.
            Warnings = 0;
            if (string.IsNullOrEmpty(Name)) { Errors = 1; return false; }
            string full = Path.GetFullPath(Name);
            string ext = Path.GetExtension(full).ToLowerInvariant();
            if (SwDocumentData.TypeOfExtension(full) != null)
            {
                if (SwDocumentData.TypeOfExtension(full) != Data.Type) { Errors = 1; return false; }
                bool copy = (Options & (int)swSaveAsOptions_e.swSaveAsOptions_Copy) != 0;
                if (!Write(full, ref Errors)) return false;
                if (!copy && !string.Equals(full, _path, StringComparison.OrdinalIgnoreCase))
                {
                    _path = full;
                    Owner = null;
                    App.RaiseChanged();
                }
                return true;
            }
            try
            {
                if (!SwExport.Write(this, full, ext)) { Errors = 1; return false; }
            }
            catch (IOException) { Errors = 1; return false; }
            Errors = 0;
            return true;
        }

        public bool SelectByID2(string Name, string Type, double X, double Y, double Z, bool Append, int Mark,
                                Callout Callout, int SelectOption)
        {
            // Only Name and Type are used: X, Y, Z, Mark, Callout and SelectOption are ignored,
            // and only drawing views (type DRAWINGVIEW) can be found. An assembly component
            // selected by name therefore gives false here, unlike SolidWorks, which also selects
            // components and many other entity types and picks by coordinates when the name is
            // empty.
            object found = FindSelectable(Name, Type);
            if (found == null) return false;
            _selection.Select(found, Append);
            return true;
        }

        internal virtual object FindSelectable(string name, string type) => null;

        public CustomPropertyManager this[string ConfigName]
        {
            get
            {
                if (string.IsNullOrEmpty(ConfigName)) return new SwPropertyManager(this, Data.Properties);
                var cfg = Data.Configurations.FirstOrDefault(c => c.Name == ConfigName);
                if (cfg == null && ConfigName == SwConfigurationData.DefaultName && Data.Configurations.Count == 0)
                    Data.Configurations.Add(cfg = new SwConfigurationData { Name = ConfigName });
                return cfg == null ? null : new SwPropertyManager(this, cfg.Properties);
            }
        }

        /// <summary>Треугольники документа в мм (деталь — своя сетка, сборка — сетки компонентов на их местах).</summary>
        internal virtual IEnumerable<double[]> Triangles() => Enumerable.Empty<double[]>();

        public override string ToString() => GetTitle();
    }

    public partial class SwPart : SwDocument, PartDoc
    {
        internal SwPart(SwApplication app, string path, SwDocumentData data) : base(app, path, data) { }
        internal override swDocumentTypes_e DocType => swDocumentTypes_e.swDocPART;

        internal override IEnumerable<double[]> Triangles()
        {
            var m = Data.Mesh;
            if (m == null) yield break;
            for (int i = 0; i + 2 < m.Triangles.Length; i += 3)
            {
                var t = new double[9];
                for (int k = 0; k < 3; k++)
                    Array.Copy(m.Vertices, m.Triangles[i + k] * 3, t, k * 3, 3);
                yield return t;
            }
        }

        /// <summary>Развёртка листовой детали в DXF: контур развёртки из файла детали.</summary>
        public bool ExportToDWG2(string FilePath, string ModelName, int Action, bool ExportToSingleFile, object Alignment,
                                 bool IsXDirFlipped, bool IsYDirFlipped, int SheetMetalOptions, object Views)
        {
            // Only the sheet-metal action is supported: any other Action, such as exporting
            // annotation views, returns false. ModelName, Alignment, the flip flags,
            // ExportToSingleFile and Views are ignored, and only the geometry bit of
            // SheetMetalOptions is read, so bend lines and the other options SolidWorks honours
            // produce nothing here.
            if (Action != (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal || Data.FlatPattern == null || Data.FlatPattern.Count < 3)
                return false;
            // Бит 1 маски SheetMetalOptions — геометрия развёртки; без него DXF выходит пустым.
            SwExport.WriteDxf(FilePath, (SheetMetalOptions & 1) != 0 ? new[] { Data.FlatPattern } : new List<double[]>[0], new string[0]);
            return true;
        }
    }

    public class SwAssembly : SwDocument, AssemblyDoc
    {
        private readonly List<SwComponent> _components = new List<SwComponent>();

        internal SwAssembly(SwApplication app, string path, SwDocumentData data) : base(app, path, data)
        {
            foreach (var c in data.Components ?? new List<SwComponentData>())
                _components.Add(new SwComponent(this, c, c.Virtual ? Path.Combine(Folder, c.File) : SwPaths.Resolve(Folder, c.File)));
        }

        internal override swDocumentTypes_e DocType => swDocumentTypes_e.swDocASSEMBLY;
        public IReadOnlyList<SwComponent> Components => _components;

        internal override void LoadReferences()
        {
            foreach (var c in _components) c.Load();
        }

        internal override IEnumerable<SwDocument> ReferencedDocuments() =>
            _components.Where(c => c.Document != null).Select(c => c.Document);

        internal override IEnumerable<string> MissingReferences() =>
            _components.Where(c => !c.Data.Virtual && c.Data.State != "suppressed" && !File.Exists(c.Path)).Select(c => c.Path);

        internal override void StoreState(string folder)
        {
            foreach (var c in _components)
                if (c.Data.Virtual) c.Data.Document = c.Document?.Data ?? c.Data.Document;
                else c.Data.File = SwPaths.Relative(folder, c.Path);
        }

        public object GetComponents(bool ToplevelOnly)
        {
            var all = new List<SwComponent>();
            foreach (var c in _components)
            {
                all.Add(c);
                if (!ToplevelOnly && c.Document is SwAssembly sub)
                    all.AddRange(((object[])sub.GetComponents(false)).Cast<SwComponent>());
            }
            return all.Cast<object>().ToArray();
        }

        /// <summary>Заменяет выделенные компоненты (или все экземпляры их файлов) файлом <paramref name="FileName"/>.</summary>
        public bool ReplaceComponents2(string FileName, string ConfigName, bool ReplaceAllInstance, int UseConfigChoice, bool ReAttachMates)
        {
            // UseConfigChoice and ReAttachMates are ignored: ConfigName is always taken as the
            // referenced configuration and no mates exist. In SolidWorks, UseConfigChoice decides
            // how the new configuration is chosen.
            var selected = Selection.Items.OfType<SwComponent>().Where(_components.Contains).ToList();
            if (selected.Count == 0 || string.IsNullOrEmpty(FileName) || !File.Exists(FileName)) return false;
            if (SwDocumentData.TypeOfExtension(FileName) == null) return false;
            if (ReplaceAllInstance)
                selected = _components.Where(c => selected.Any(s => string.Equals(s.Path, c.Path, StringComparison.OrdinalIgnoreCase))).ToList();
            foreach (var c in selected)
                c.Replace(Path.GetFullPath(FileName), ConfigName);
            MarkDirty();
            return true;
        }

        internal override IEnumerable<double[]> Triangles()
        {
            foreach (var c in _components.Where(c => c.Data.State != "suppressed"))
            {
                SwDocument doc = c.Document ?? App.Load(c.Path);
                if (doc == null) continue;
                foreach (var t in doc.Triangles())
                    yield return c.Place(t);
            }
        }
    }

    public class SwComponent : Component2
    {
        private readonly SwAssembly _assembly;

        internal SwComponent(SwAssembly assembly, SwComponentData data, string path)
        {
            _assembly = assembly; Data = data; Path = path;
            if (string.IsNullOrEmpty(data.Name))
                data.Name = System.IO.Path.GetFileNameWithoutExtension(path) + "-" + (assembly.Components.Count + 1);
        }

        private string _path;

        public SwComponentData Data { get; }
        // Загруженная модель, пересохранённая под другим именем («Сохранить как»), уводит за собой ссылку компонента.
        public string Path { get => Document?.GetPathName() ?? _path; private set => _path = value; }
        public SwDocument Document { get; private set; }

        internal void Load()
        {
            if (Document != null || Data.State != "resolved") return;
            if (Data.Virtual)
            {
                Document = _assembly.App.Find(Path)
                    ?? (Data.Document == null ? null : _assembly.App.Create(Path, Data.Document, _assembly));
                Document?.LoadReferences();
            }
            else Document = _assembly.App.Load(Path);
        }

        internal void Replace(string path, string configuration)
        {
            Path = path;
            Data.Virtual = false;
            Data.Document = null;
            Data.Configuration = configuration;
            Data.State = "resolved";
            Document = null;
            Load();
        }

        internal double[] Place(double[] t)
        {
            double[] m = Data.Transform;
            if (m == null || m.Length < 12) return t;
            var r = new double[9];
            for (int v = 0; v < 3; v++)
                for (int k = 0; k < 3; k++)
                    r[v * 3 + k] = m[k * 3] * t[v * 3] + m[k * 3 + 1] * t[v * 3 + 1] + m[k * 3 + 2] * t[v * 3 + 2] + m[9 + k];
            return r;
        }

        public string GetPathName() => Path;
        public string Name2 { get => Data.Name; set => Data.Name = value; }
        public bool IsSuppressed() => Data.State == "suppressed";
        public string ReferencedConfiguration { get => Data.Configuration ?? SwConfigurationData.DefaultName; set => Data.Configuration = value; }
        public object GetModelDoc2() => Document;

        public int SetSuppression2(int State)
        {
            // Any state other than 0 and 1 becomes resolved, so SolidWorks' fully lightweight
            // state 4 gives a resolved, loaded component here. Lightweight simply drops the loaded
            // document.
            string state = State == 0 ? "suppressed" : State == 1 ? "lightweight" : "resolved";
            if (state == Data.State) return 1;
            bool changesFile = state == "suppressed" || Data.State == "suppressed";
            Data.State = state;
            if (state == "resolved") Load(); else Document = null;
            if (changesFile) _assembly.MarkDirty();
            return 1;
        }

        public override string ToString() => Data.Name;
    }

    public class SwDrawing : SwDocument, DrawingDoc
    {
        private readonly List<List<SwView>> _sheets = new List<List<SwView>>();
        private int _activeSheet;

        internal SwDrawing(SwApplication app, string path, SwDocumentData data) : base(app, path, data)
        {
            foreach (var s in data.Sheets ?? new List<SwSheetData>())
            {
                var views = new List<SwView> { new SwView(this, null, s) };
                _sheets.Add(views);
                foreach (var v in s.Views)
                    views.Add(new SwView(this, v, s));
            }
        }

        internal override swDocumentTypes_e DocType => swDocumentTypes_e.swDocDRAWING;
        private IEnumerable<SwView> AllViews => _sheets.SelectMany(s => s).Where(v => v.Data != null);

        internal override void LoadReferences()
        {
            foreach (var v in AllViews) v.Load();
        }

        internal override IEnumerable<SwDocument> ReferencedDocuments() =>
            AllViews.Where(v => v.Model != null).Select(v => v.Model);

        internal override IEnumerable<string> MissingReferences() =>
            AllViews.Where(v => v.ModelPath != null && !File.Exists(v.ModelPath)).Select(v => v.ModelPath);

        internal override void StoreState(string folder)
        {
            foreach (var v in AllViews.Where(v => v.ModelPath != null))
                v.Data.Model = SwPaths.Relative(folder, v.ModelPath);
        }

        public object GetFirstView() => _sheets.Count == 0 ? null : _sheets[_activeSheet][0];
        public object GetSheetNames() => _sheets.Select(s => s[0].Sheet.Name).ToArray();

        public bool ActivateSheet(string Name)
        {
            int i = _sheets.FindIndex(s => s[0].Sheet.Name == Name);
            if (i < 0) return false;
            _activeSheet = i;
            return true;
        }

        /// <summary>
        /// Only checks that a view with this name exists and activates nothing, unlike SolidWorks,
        /// which makes the view active.
        /// </summary>
        public bool ActivateView(string ViewName) => FindView(ViewName) != null;

        internal SwView FindView(string name) => AllViews.FirstOrDefault(v => v.Data.Name == name);
        internal SwView NextView(SwView view)
        {
            var sheet = _sheets.First(s => s.Contains(view));
            int i = sheet.IndexOf(view);
            return i + 1 < sheet.Count ? sheet[i + 1] : null;
        }

        internal override object FindSelectable(string name, string type) =>
            type == "DRAWINGVIEW" ? FindView(name) : null;

        /// <summary>Переводит виды <paramref name="Views"/> на модель <paramref name="NewModelPathName"/>.</summary>
        public bool ReplaceViewModel(string NewModelPathName, object Views, object Instances)
        {
            // Instances is ignored, whereas SolidWorks uses it to choose which component instances
            // in the views are replaced.
            if (string.IsNullOrEmpty(NewModelPathName) || !File.Exists(NewModelPathName)) return false;
            var views = (Views as Array ?? new[] { Views }).Cast<object>()
                .Select(o => o is DispatchWrapper w ? w.WrappedObject : o).OfType<SwView>()
                .Where(v => v.Drawing == this && v.Data != null).ToList();
            if (views.Count == 0) return false;
            foreach (var v in views)
                v.SetModel(Path.GetFullPath(NewModelPathName));
            MarkDirty();
            return true;
        }
    }

    public class SwView : View
    {
        internal SwView(SwDrawing drawing, SwViewData data, SwSheetData sheet)
        {
            Drawing = drawing; Data = data; Sheet = sheet;
            if (!string.IsNullOrEmpty(data?.Model)) ModelPath = SwPaths.Resolve(drawing.Folder, data.Model);
        }

        internal SwDrawing Drawing { get; }
        public SwViewData Data { get; }   // null — вид-лист
        public SwSheetData Sheet { get; }
        public string ModelPath { get; private set; }
        public SwDocument Model { get; private set; }

        internal void Load()
        {
            if (Model == null && ModelPath != null) Model = Drawing.App.Load(ModelPath);
        }

        internal void SetModel(string path)
        {
            ModelPath = path;
            Model = null;
            Load();
        }

        private static readonly string[] ViewTypes =
            { "", "sheet", "section", "detail", "projected", "auxiliary", "standard", "named", "relative", "detached" };

        public int Type => Data == null ? (int)swViewTypes_e.swViewTypes_Sheet
                         : Array.IndexOf(ViewTypes, Data.Type) > 1 ? Array.IndexOf(ViewTypes, Data.Type) : 7;
        public string GetName2() => Data?.Name ?? Sheet.Name;
        public object GetNextView() => Drawing.NextView(this);
        public object GetBaseView() => Data?.Base == null ? null : Drawing.FindView(Data.Base);
        public ModelDoc2 ReferencedDocument => Model;
        public string ReferencedConfiguration
        {
            get => Data?.Configuration ?? (Model == null ? "" : SwConfigurationData.DefaultName);
            set { if (Data != null) Data.Configuration = value; }
        }

        /// <summary>Видимые компоненты: компоненты верхнего уровня сборки вида; у детали — она сама.</summary>
        public object GetVisibleComponents()
        {
            SwDocument model = Model ?? (GetBaseView() as SwView)?.Model;
            if (model is SwAssembly asm) return asm.GetComponents(true);
            if (model == null) return null;
            var part = new SwAssembly(Drawing.App, Drawing.GetPathName(), new SwDocumentData { Type = "assembly" });
            return new object[] { new SwComponent(part, new SwComponentData { Name = Path.GetFileNameWithoutExtension(model.GetPathName()) }, model.GetPathName()) };
        }

        public override string ToString() => GetName2();
    }

    public class SwPropertyManager : CustomPropertyManager
    {
        private readonly SwDocument _doc;
        private readonly Dictionary<string, string> _props;

        internal SwPropertyManager(SwDocument doc, Dictionary<string, string> props) { _doc = doc; _props = props; }

        /// <summary>Значение с подстановкой ссылок $PRP:"имя" на другие свойства того же набора.</summary>
        private string Evaluate(string value)
        {
            const string prp = "$PRP:\"";
            if (value == null || !value.StartsWith(prp, StringComparison.OrdinalIgnoreCase) || !value.EndsWith("\"")) return value;
            string name = value.Substring(prp.Length, value.Length - prp.Length - 1);
            return _props.TryGetValue(name, out string v) && v != value ? Evaluate(v) : "";
        }

        public int GetAll3(ref object PropNames, ref object PropTypes, ref object PropValues, ref object Resolved, ref object PropLink)
        {
            // Every property is reported as text with a resolved value, since this stub keeps only
            // strings, while SolidWorks reports each property's real type.
            string[] names = _props.Keys.ToArray();
            PropNames = names;
            PropTypes = names.Select(n => (int)swCustomInfoType_e.swCustomInfoText).ToArray();
            PropValues = names.Select(n => Evaluate(_props[n])).ToArray();
            Resolved = names.Select(n => 2).ToArray();   // swCustomInfoGetResult_ResolvedValue
            PropLink = names.Select(n => 0).ToArray();
            return names.Length;
        }

        public int Get6(string FieldName, bool UseCached, out string ValOut, out string ResolvedValOut,
                        out bool WasResolved, out bool LinkToProperty)
        {
            // UseCached is ignored: the value is always evaluated from the stored text, whereas
            // SolidWorks can return a cached value.
            LinkToProperty = false;
            bool present = _props.TryGetValue(FieldName ?? "", out string v);
            ValOut = v ?? "";
            ResolvedValOut = Evaluate(v) ?? "";
            WasResolved = present && ResolvedValOut != ValOut;
            return present ? 2 : 1;   // swCustomInfoGetResult_ResolvedValue / _NotPresent
        }

        public int Add3(string FieldName, int FieldType, string FieldValue, int OverwriteExisting)
        {
            // FieldType is ignored and every value is stored as text, whereas SolidWorks keeps the
            // property type, such as number, date or yes/no.
            if (string.IsNullOrEmpty(FieldName)) return 1;
            bool exists = _props.TryGetValue(FieldName, out string old);
            if (exists && OverwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew)
                return old == FieldValue ? 0 : 3;   // swCustomInfoAddResult_MismatchAgainstExistingValue
            if (exists && OverwriteExisting == (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd)
                _props.Remove(FieldName);
            _props[FieldName] = FieldValue ?? "";
            if (old != FieldValue) _doc.MarkDirty();
            return (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
        }

        public int Delete2(string FieldName)
        {
            if (!_props.Remove(FieldName ?? "")) return 1;   // swCustomInfoDeleteResult_NotPresent
            _doc.MarkDirty();
            return 0;
        }

        public object GetNames() => _props.Count == 0 ? null : _props.Keys.ToArray();
    }

    public class SwSelectionMgr : SelectionMgr
    {
        private List<object> _items = new List<object>();
        private readonly Stack<List<object>> _suspended = new Stack<List<object>>();

        public IReadOnlyList<object> Items => _items;

        internal void Select(object item, bool append)
        {
            if (!append) _items = new List<object>();
            if (!_items.Contains(item)) _items.Add(item);
        }

        public int SuspendSelectionList()
        {
            _suspended.Push(_items);
            _items = new List<object>();
            return _suspended.Peek().Count;
        }

        public bool AddSelectionListObject(object Object, object SelectData)
        {
            if (Object == null) return false;
            Select(Object, true);
            return true;
        }

        public void ResumeSelectionList()
        {
            if (_suspended.Count > 0) _items = _suspended.Pop();
        }
    }

    public partial class SwFeature : Feature
    {
        private readonly List<SwFeatureData> _list;
        private readonly int _index;

        private SwFeature(List<SwFeatureData> list, int index) { _list = list; _index = index; }

        internal static SwFeature List(List<SwFeatureData> list, int index) =>
            list != null && index < list.Count ? new SwFeature(list, index) : null;

        public string GetTypeName2() => _list[_index].Type;
        public object GetNextFeature() => List(_list, _index + 1);

        public object GetFirstSubFeature() => List(_list[_index].Sub, 0);
        public object GetNextSubFeature() => List(_list, _index + 1);
    }
}
