// Stand-in for SolidWorks: the application object (SldWorks) with its open documents, the add-in callback object,
// the command manager (command groups and their items) and the task pane views. The host shows these; the
// add-in reaches them through the interop interfaces.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace SolidWorks.Interop.sldworks
{
    public partial class SwApplication : SldWorks
    {
        private readonly List<SwDocument> _docs = new List<SwDocument>();
        private readonly Dictionary<int, bool> _toggles = new Dictionary<int, bool>();
        private SwDocument _active;
        private int _newCount;
        private SwCommandManager _cmdMgr;

        /// <summary>Открытые документы, активный документ, команды или панели изменились.</summary>
        public event EventHandler Changed;

        public IReadOnlyList<SwDocument> Documents => _docs;
        public SwDocument Active => _active;
        public object AddinCallbacks { get; private set; }
        public SwCommandManager Commands => _cmdMgr ?? (_cmdMgr = new SwCommandManager(this));
        public List<SwTaskpaneView> TaskpaneViews { get; } = new List<SwTaskpaneView>();

        internal void RaiseChanged() => Changed?.Invoke(this, EventArgs.Empty);

        public object ActiveDoc => _active;

        /// <summary>
        /// Options and Configuration are not used in this stub, so flags such as read-only or
        /// silent and the requested configuration have no effect, unlike SolidWorks; Type must
        /// equal the extension's position in SwDocumentData.Types plus one, or Errors is 1.
        /// </summary>
        public ModelDoc2 OpenDoc6(string FileName, int Type, int Options, string Configuration, ref int Errors, ref int Warnings)
        {
            Warnings = 0;
            string type = SwDocumentData.TypeOfExtension(FileName ?? "");
            if (string.IsNullOrEmpty(FileName) || !File.Exists(FileName)) { Errors = 2; return null; }  // swFileNotFoundError
            if (type == null || Array.IndexOf(SwDocumentData.Types, type) + 1 != Type) { Errors = 1; return null; }
            SwDocument doc = Load(FileName);
            if (doc == null) { Errors = 1; return null; }
            Errors = 0;
            if (doc.MissingReferences().Any()) Warnings = 1;
            doc.Visible = true;
            _active = doc;
            RaiseChanged();
            return doc;
        }

        /// <summary>Новый документ без файла, как «Файл → Создать» SolidWorks: «Деталь1», «Сборка2»...</summary>
        public SwDocument NewDocument(string type)
        {
            SwDocument doc = Create(null, new SwDocumentData { Type = type }, null);
            doc.NewTitle = (type == "assembly" ? "Сборка" : type == "drawing" ? "Чертеж" : "Деталь") + ++_newCount;
            doc.Visible = true;
            _active = doc;
            RaiseChanged();
            return doc;
        }

        /// <summary>Документ по пути: уже открытый или загруженный из файла невидимым (как ссылка другого документа).</summary>
        internal SwDocument Load(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            path = Path.GetFullPath(path);
            SwDocument doc = Find(path);
            if (doc != null || !File.Exists(path)) return doc;
            SwDocumentData data;
            try { data = SwDocumentData.Read(path); }
            catch (Exception) { return null; }
            doc = Create(path, data, null);
            doc.LoadReferences();
            return doc;
        }

        internal SwDocument Create(string path, SwDocumentData data, SwDocument owner)
        {
            SwDocument doc = data.Type == "assembly" ? new SwAssembly(this, path, data)
                           : data.Type == "drawing" ? (SwDocument)new SwDrawing(this, path, data)
                           : new SwPart(this, path, data);
            doc.Owner = owner;
            _docs.Add(doc);
            return doc;
        }

        /// <summary>Открытый документ по полному пути или по заголовку окна.</summary>
        public SwDocument Find(string name)
        {
            return _docs.FirstOrDefault(d => string.Equals(d.GetPathName(), name, StringComparison.OrdinalIgnoreCase))
                ?? _docs.FirstOrDefault(d => string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase));
        }

        public void CloseDoc(string Name)
        {
            SwDocument doc = Find(Name);
            if (doc == null) return;
            // Модель, которую использует другой открытый документ, остаётся загруженной: закрывается только её окно.
            if (_docs.Any(d => d.ReferencedDocuments().Contains(doc))) doc.Visible = false;
            else _docs.Remove(doc);
            // Невидимые документы, на которые больше никто не ссылается, закрываются вместе с ним.
            bool removed = true;
            while (removed)
            {
                var used = new HashSet<SwDocument>(_docs.SelectMany(d => d.ReferencedDocuments()));
                removed = _docs.RemoveAll(d => !d.Visible && !used.Contains(d)) > 0;
            }
            if (_active == doc || !_docs.Contains(_active)) _active = _docs.LastOrDefault(d => d.Visible);
            RaiseChanged();
        }

        /// <summary>
        /// UseUserPreferences and Option are ignored here; SolidWorks uses them to choose how the
        /// window is activated.
        /// </summary>
        public object ActivateDoc3(string Name, bool UseUserPreferences, int Option, ref int Errors)
        {
            SwDocument doc = Find(Name);
            if (doc == null) { Errors = 1; return null; }  // swGenericActivateError
            Errors = 0;
            doc.Visible = true;
            _active = doc;
            RaiseChanged();
            return doc;
        }

        /// <summary>
        /// Searchflag and AddReadOnlyInfo are ignored: references are read only from the files
        /// themselves, with no search rules and no read-only entries, unlike SolidWorks.
        /// </summary>
        public object GetDocumentDependencies2(string Document, bool Traverseflag, bool Searchflag, bool AddReadOnlyInfo)
        {
            var result = new List<string>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            void Walk(string path)
            {
                SwDocumentData data;
                try { data = SwDocumentData.Read(path); } catch (Exception) { return; }
                foreach (string r in data.References(Path.GetDirectoryName(path)))
                {
                    if (!seen.Add(r)) continue;
                    result.Add(Path.GetFileName(r));
                    result.Add(r);
                    if (Traverseflag && File.Exists(r)) Walk(r);
                }
            }
            Walk(Path.GetFullPath(Document));
            return result.Count == 0 ? null : result.ToArray();
        }

        public object GetConfigurationNames(string FilePathName)
        {
            SwDocument doc = Find(FilePathName);
            try { return (doc?.Data ?? SwDocumentData.Read(FilePathName)).ConfigurationNames().ToArray(); }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The toggle is only recorded in _toggles; SolidWorks changes the setting itself.
        /// </summary>
        public void SetUserPreferenceToggle(int UserPreferenceValue, bool OnFlag) => _toggles[UserPreferenceValue] = OnFlag;

        /// <summary>
        /// The module handle and cookie are ignored and the result is always true; only the
        /// callback object is kept for InvokeCallback.
        /// </summary>
        public bool SetAddinCallbackInfo2(long ModuleHandle, object AddinCallbacks, int Cookie)
        {
            this.AddinCallbacks = AddinCallbacks;
            return true;
        }

        /// <summary>
        /// The cookie is ignored, and every caller gets the same command manager.
        /// </summary>
        public CommandManager GetCommandManager(int Cookie) => Commands;

        public TaskpaneView CreateTaskpaneView3(object ImageList, string ToolTip)
        {
            var view = new SwTaskpaneView(this, ImageList as string[], ToolTip);
            TaskpaneViews.Add(view);
            RaiseChanged();
            return view;
        }

        public object GetFirstDocument() => _docs.FirstOrDefault();

        internal object NextAfter(SwDocument doc)
        {
            int i = _docs.IndexOf(doc);
            return i >= 0 && i + 1 < _docs.Count ? _docs[i + 1] : null;
        }

        /// <summary>Вызывает метод надстройки по имени, как SolidWorks вызывает обратные вызовы команд.</summary>
        public object InvokeCallback(string method)
        {
            MethodInfo m = AddinCallbacks?.GetType().GetMethod(method, Type.EmptyTypes);
            if (m == null) throw new MissingMethodException(AddinCallbacks?.GetType().FullName, method);
            try { return m.Invoke(AddinCallbacks, null); }
            catch (TargetInvocationException ex) when (ex.InnerException != null) { throw ex.InnerException; }
        }
    }

    public class SwCommandManager : CommandManager
    {
        private readonly SwApplication _app;
        internal SwCommandManager(SwApplication app) { _app = app; }

        public Dictionary<int, SwCommandGroup> Groups { get; } = new Dictionary<int, SwCommandGroup>();

        /// <summary>
        /// Position and IgnorePreviousVersion are ignored, Errors is always 0, and a group with the
        /// same UserID is silently replaced; the host shows the group only after Activate raises
        /// Changed.
        /// </summary>
        public CommandGroup CreateCommandGroup2(int UserID, string Title, string ToolTip, string Hint, int Position,
                                                bool IgnorePreviousVersion, ref int Errors)
        {
            Errors = 0;
            var group = new SwCommandGroup(_app, UserID, Title, ToolTip, Hint);
            Groups[UserID] = group;
            return group;
        }

        public bool RemoveCommandGroup(int UserID)
        {
            bool removed = Groups.Remove(UserID);
            if (removed) _app.RaiseChanged();
            return removed;
        }
    }

    public class SwCommandGroup : CommandGroup
    {
        private readonly SwApplication _app;

        internal SwCommandGroup(SwApplication app, int id, string title, string toolTip, string hint)
        {
            _app = app; UserId = id; Title = title; ToolTip = toolTip; Hint = hint;
        }

        public int UserId { get; }
        public string Title { get; }
        public string ToolTip { get; }
        public string Hint { get; }
        public bool IsActive { get; private set; }
        public List<SwCommandItem> Items { get; } = new List<SwCommandItem>();
        public object IconList { get; set; }
        public object MainIconList { get; set; }
        public bool HasToolbar { get; set; }
        public bool HasMenu { get; set; }

        /// <summary>
        /// Position is ignored, so items keep the order of the calls, and the returned index is the
        /// item's place in Items.
        /// </summary>
        public int AddCommandItem2(string Name, int Position, string HintString, string ToolTip, int ImageListIndex,
                                   string CallbackFunction, string EnableMethod, int UserID, int MenuTBOption)
        {
            Items.Add(new SwCommandItem(_app, Name, HintString, ToolTip, ImageListIndex, CallbackFunction, EnableMethod, UserID, MenuTBOption));
            return Items.Count - 1;
        }

        public bool Activate()
        {
            IsActive = true;
            _app.RaiseChanged();
            return true;
        }
    }

    public class SwCommandItem
    {
        private readonly SwApplication _app;

        internal SwCommandItem(SwApplication app, string name, string hint, string toolTip, int imageIndex,
                               string callback, string enableMethod, int userId, int menuTbOption)
        {
            _app = app; Name = name; Hint = hint; ToolTip = toolTip; ImageIndex = imageIndex;
            Callback = callback; EnableMethod = enableMethod; UserId = userId; MenuTBOption = menuTbOption;
        }

        public string Name { get; }
        public string Hint { get; }
        public string ToolTip { get; }
        public int ImageIndex { get; }
        public string Callback { get; }
        public string EnableMethod { get; }
        public int UserId { get; }
        public int MenuTBOption { get; }

        /// <summary>Состояние из метода доступности: 0 — недоступна, 1 — доступна, 2/3 — отмечена, 4 — скрыта.</summary>
        public int EnableState() => string.IsNullOrEmpty(EnableMethod) ? 1 : Convert.ToInt32(_app.InvokeCallback(EnableMethod));

        /// <summary>Спрашивает доступность и, если команда доступна, вызывает её метод. false — команда недоступна.</summary>
        public bool Run()
        {
            int state = EnableState();
            if ((state & 1) == 0 || state == 4) return false;
            _app.InvokeCallback(Callback);
            return true;
        }
    }

    public class SwTaskpaneView : TaskpaneView
    {
        private readonly SwApplication _app;

        internal SwTaskpaneView(SwApplication app, string[] images, string toolTip)
        {
            _app = app; Images = images ?? new string[0]; ToolTip = toolTip;
        }

        public string[] Images { get; }
        public string ToolTip { get; }
        public object Control { get; private set; }

        /// <summary>Создаёт элемент управления по ProgId: ищет тип с этим [ProgId] среди загруженных сборок.</summary>
        public object AddControl(string ClassName, string LicKey)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == ClassName);
            if (type == null) return null;
            Control = Activator.CreateInstance(type);
            _app.RaiseChanged();
            return Control;
        }

        public bool DeleteView()
        {
            bool removed = _app.TaskpaneViews.Remove(this);
            _app.RaiseChanged();
            return removed;
        }
    }
}
