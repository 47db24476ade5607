/*
 * Implements the KOMPAS library COM interface that hosts the PDM client inside KOMPAS. InitLibrary
 * receives the API7 application and builds the API client, local workspace, CAD host, PDM service
 * and command set. It also installs static hooks used elsewhere: file lookup and the PDM-file test
 * for composition, and the dialog owner window. A non-null _commands marks a successful start, and
 * menu state, disable reasons and command dispatch all check it first. BeginUnloadLibrary closes
 * the panel, removes the hooks and drops the references. The register functions add or remove the
 * Kompas_Library marker under the class's CLSID key in the machine registry.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using PdmAddin.Api;
using PdmAddin.Core;
using PdmAddin.UI;
using KompasAPI7;
using KompasLibrary;
using Microsoft.Win32;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Библиотека КОМПАС (Kompas_Library): меню и команды PDM, панель PDM, модуль ресурсов
    /// и регистрация COM-класса. InitLibrary получает IApplication (API7) и поднимает клиента PDM,
    /// рабочий набор и хост САПР; BeginUnloadLibrary всё это отпускает.
    /// </summary>
    [ComVisible(true)]
    [Guid("9377C3FB-4866-4658-94D6-D3C6D08B7103")]
    [ProgId("PdmKompas.Library")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class PdmKompasLibrary : IKompasLibrary
    {
        private IApplication _app;
        private ApiClient _api;
        private LocalWorkspace _workspace;
        private KompasCadHost _cad;
        private PdmService _pdmService;
        /// <summary>
        /// Created last among the service objects, so it stays null when building any earlier one
        /// throws, and everything keyed on it remains disabled.
        /// </summary>
        private PdmCommands _commands;

        /// <summary>
        /// Command ids are shared by the menu, the state queries, the dispatch switch and the
        /// appCommand check against PdmKompas.xml.
        /// </summary>
        private const int CmdPanel = 1;
        private const int CmdLogin = 2;
        private const int CmdSave = 3;
        private const int CmdCheckout = 4;
        private const int CmdCheckin = 5;
        private const int CmdReloadModel = 6;
        private const int CmdFileInfo = 7;
        private const int CmdCacheMonitor = 8;
        private const int CmdOpenLog = 99;

        public int Version => 1;

        public string LibraryName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get { return "PDM VelveLix"; }
        }

        public string DisplayLibraryName
        {
            [return: MarshalAs(UnmanagedType.BStr)]
            get { return LibraryName; }
        }

        public string LibraryHelpFile => "";
        public int ProtectNumber => 0; // 0 — без защиты
        public bool IsOnApplication7 => true;

        /// <summary>
        /// Only the nine listed function ids are reported as available to KOMPAS; every other id
        /// returns false.
        /// </summary>
        public bool get_IsFunctionEnable(ksKompasLibraryFunctionEnum FunctionID)
        {
            switch (FunctionID)
            {
                case ksKompasLibraryFunctionEnum.ksLFLibraryName:
                case ksKompasLibraryFunctionEnum.ksLFDisplayLibraryName:
                case ksKompasLibraryFunctionEnum.ksLFRunLibraryCommand:
                case ksKompasLibraryFunctionEnum.ksLFIsOnApplication7:
                case ksKompasLibraryFunctionEnum.ksLFInitLibrary:
                case ksKompasLibraryFunctionEnum.ksLFBeginUnloadLibrary:
                case ksKompasLibraryFunctionEnum.ksLFFillLibraryMenu:
                case ksKompasLibraryFunctionEnum.ksLFGetLibraryCommandState:
                case ksKompasLibraryFunctionEnum.ksLFGetDisableReason:
                    return true;
                default:
                    return false;
            }
        }

        public bool InitLibrary([In, MarshalAs(UnmanagedType.IDispatch)] object ApplicationInterface)
        {
            try
            {
                // Set first so every later log line, including failures, carries the KOMPAS tag.
                Logger.Source = "КОМПАС";
                _app = ApplicationInterface as IApplication;
                if (_app == null)
                {
                    Logger.Log("InitLibrary: пришёл не IApplication — библиотека не подключена ("
                               + (ApplicationInterface?.GetType().FullName ?? "null") + ")");
                    // Returning false leaves _commands null, so commands stay disabled and show
                    // the not-initialised reason.
                    return false;
                }
                // The backend base address comes from the add-in configuration, with a built-in
                // local default.
                string backendBase = AddinConfig.Read(Assembly.GetExecutingAssembly(), "BackendBaseUrl",
                    "http://localhost:8000");
                Logger.Log("InitLibrary: старт, BackendBaseUrl=" + backendBase
                           + ", КОМПАС сборка " + SafeBuildNumber()
                           + ", поток " + Thread.CurrentThread.ManagedThreadId + " (" + Thread.CurrentThread.GetApartmentState() + ")");
                // Order follows the constructor arguments: PdmService needs the CAD host, client
                // and workspace, and PdmCommands needs the service.
                _api = new ApiClient(backendBase);
                _workspace = new LocalWorkspace();
                _cad = new KompasCadHost(_app);
                // Файлы вхождений ищутся и в кэше рабочего набора.
                var localWorkspaceForComposition = _workspace;
                KompasComposition.LocateCachedFile =
                    name => localWorkspaceForComposition.FindByFileName(name)?.LocalPath;
                // Определение: модель PDM (запись в манифесте) или посторонний файл.
                KompasComposition.IsPdmModelFile = path => IsPdmModelFile(localWorkspaceForComposition, path);
                // Владелец диалогов — главное окно КОМПАС.
                DialogOwner.MainWindowProvider = MainWindowHandle;
                _pdmService = new PdmService(_cad, _api, _workspace);
                _commands = new PdmCommands(_api, _pdmService, _workspace, MainWindowOwner);
                // Lets an open panel refresh its sign-in state when the command set raises
                // LoggedIn.
                _commands.LoggedIn += NotifyLoggedIn;
                // Only logs; a mismatch between registered ids and the XML does not stop
                // initialisation.
                KompasResources.LogInterfaceFiles(Assembly.GetExecutingAssembly().Location, AllCommands);
                Logger.Log("InitLibrary: подключение завершено успешно");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("InitLibrary упал с исключением", ex);
                // Any exception is logged and reported to KOMPAS as a failed start.
                return false;
            }
        }

        /// <summary>Файл — модель PDM (есть запись в манифесте) или посторонний. Ищем по пути
        /// как он передан и по полному пути.</summary>
        private static bool IsPdmModelFile(LocalWorkspace workspace, string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            var entry = workspace.FindByLocalPath(path);
            if (entry == null)
            {
                // Second lookup by full path; a path that GetFullPath rejects simply counts as not
                // found.
                try { entry = workspace.FindByLocalPath(System.IO.Path.GetFullPath(path)); }
                catch (ArgumentException) { }
                catch (NotSupportedException) { }
            }
            // A stub entry, or one without a local path, counts as not a PDM model.
            return entry != null && !entry.IsStub && !string.IsNullOrEmpty(entry.LocalPath);
        }

        public bool BeginUnloadLibrary()
        {
            try
            {
                // Панель и браузер закрываем до обнуления состояния.
                KompasPanelForm.CloseForUnload();
                // Clearing the static hooks stops composition code and dialogs from calling back
                // into this instance after unload.
                KompasComposition.LocateCachedFile = null;
                KompasComposition.IsPdmModelFile = null;
                DialogOwner.MainWindowProvider = null;
                // With _commands null, state queries disable every command and RunLibraryCommand
                // shows the not-initialised message.
                _commands = null;
                _pdmService = null;
                _cad = null;
                _app = null;
                Logger.Log("BeginUnloadLibrary: OK");
            }
            catch (Exception ex)
            {
                Logger.LogException("BeginUnloadLibrary упал с исключением", ex);
            }
            // Always returns true, even after a logged exception.
            return true;
        }

        public bool FillLibraryMenu(IKompasLibraryMenu Menu)
        {
            // With no menu object nothing is added and false is returned.
            if (Menu == null) return false;
            Menu.AddMenuCommand(CmdPanel, "Панель PDM");
            Menu.AddMenuCommand(CmdLogin, "Войти в PDM");
            Menu.AddSeparator();
            Menu.AddMenuCommand(CmdSave, "Сохранить в PDM");
            Menu.AddMenuCommand(CmdCheckout, "Check-out");
            Menu.AddMenuCommand(CmdCheckin, "Check-in");
            Menu.AddMenuCommand(CmdReloadModel, "Обновить модель из PDM");
            Menu.AddMenuCommand(CmdFileInfo, "Информация о файле");
            Menu.AddSeparator();
            Menu.AddMenuCommand(CmdCacheMonitor, "Монитор кэша PDM");
            Menu.AddSeparator();
            Menu.AddMenuCommand(CmdOpenLog, "Открыть журнал PDM");
            return true;
        }

        /// <summary>
        /// Состояние команд: команды над документом доступны только при открытом документе,
        /// остальные — всегда после инициализации.
        /// </summary>
        public bool GetLibraryCommandState(int Command, out bool Enable, out int Checked)
        {
            // Only the panel command can show a check mark, and only while the panel form is
            // shown.
            Checked = (Command == CmdPanel && KompasPanelForm.IsShown) ? 1 : 0;
            // Example: CmdSave (3) with no active document gives Enable = false, while
            // CmdCacheMonitor (8) only needs initialisation.
            Enable = _commands != null && (!NeedsActiveDocument(Command) || HasActiveDocument());
            return true;
        }

        /// <returns>Причина, по которой команда недоступна; пустая строка — команда активна.</returns>
        [return: MarshalAs(UnmanagedType.BStr)]
        public string GetDisableReason(int Command)
        {
            // Initialisation is checked before the document, so an uninitialised library always
            // shows this reason.
            if (_commands == null)
                return "Библиотека PDM не инициализирована — см. журнал %LOCALAPPDATA%\\PdmAddin\\addin.log";
            if (NeedsActiveDocument(Command) && !HasActiveDocument())
                return "Нет открытого документа";
            return string.Empty;
        }

        /// <summary>
        /// Save, check-out, check-in, reload and file info act on the active document.
        /// </summary>
        private static bool NeedsActiveDocument(int command)
            => command == CmdSave || command == CmdCheckout || command == CmdCheckin || command == CmdReloadModel || command == CmdFileInfo;

        private bool HasActiveDocument()
        {
            // The COM call may throw; that is treated as no document.
            try { return _app?.ActiveDocument != null; }
            catch { return false; }
        }

        /// <summary>
        /// Returns 1 when a command ran, and 0 when the library is not initialised, the id is
        /// unknown or the command threw; DemoMode is not used.
        /// </summary>
        public int RunLibraryCommand(int Command, int DemoMode)
        {
            if (_commands == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "Библиотека PDM не инициализирована.\n\nПодробности — в журнале %LOCALAPPDATA%\\PdmAddin\\addin.log (строки с меткой [КОМПАС]).",
                    "PDM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Warning);
                return 0;
            }
            try
            {
                switch (Command)
                {
                    case CmdPanel:
                        ShowPanel();
                        break;
                    case CmdLogin:
                        _commands.Login();
                        break;
                    case CmdSave:
                        _commands.SaveToPdm();
                        break;
                    case CmdCheckout:
                        _commands.Checkout();
                        break;
                    case CmdCheckin:
                        _commands.Checkin();
                        break;
                    case CmdReloadModel:
                        _commands.ReloadModel();
                        break;
                    case CmdFileInfo:
                        _commands.FileInfo();
                        break;
                    case CmdCacheMonitor:
                        _commands.CacheMonitor();
                        break;
                    case CmdOpenLog:
                        OpenLog();
                        break;
                    default:
                        Logger.Log("RunLibraryCommand: неизвестная команда " + Command);
                        return 0;
                }
                return 1;
            }
            catch (Exception ex)
            {
                Logger.LogException("RunLibraryCommand " + Command + " упал с исключением", ex);
                // The error box is owned by the current dialog owner or the KOMPAS main window.
                System.Windows.Forms.MessageBox.Show(MainWindowOwner(),
                    "Команда PDM завершилась с ошибкой:\n" + ex.Message,
                    "PDM", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return 0;
            }
        }

        // Панель PDM — отдельное окно с браузером; браузер настраивается при создании.
        private void ShowPanel()
        {
            // The panel receives the KOMPAS main window handle; the callback sets up the browser
            // with the services and the two interactive command delegates.
            KompasPanelForm.ShowPanel(MainWindowHandle(), browser => browser
                .Initialize(_api, _pdmService, _workspace, _commands.OpenFileInteractive, _commands.ShowLoginDialog));
        }

        // После входа обновляем состояние уже созданного браузера панели.
        private void NotifyLoggedIn()
        {
            // Subscribed in InitLibrary; there is nothing to refresh until the panel has created
            // its browser.
            var browser = KompasPanelForm.ExistingBrowser;
            if (browser == null) return;
            browser.RefreshAuthState();
            browser.LoadAsync();
        }

        private static void OpenLog()
        {
            var path = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PdmAddin", "addin.log");
            // If the file is absent, the user gets its expected path instead.
            if (!System.IO.File.Exists(path))
            {
                System.Windows.Forms.MessageBox.Show("Журнал ещё не создан:\n" + path, "PDM");
                return;
            }
            // The path is quoted so folders with spaces reach Notepad as one argument.
            System.Diagnostics.Process.Start("notepad.exe", "\"" + path + "\"");
        }

        private IntPtr MainWindowHandle()
        {
            // Zero when not initialised or when the KOMPAS call throws; zero means no owner
            // window.
            try { return _app == null ? IntPtr.Zero : new IntPtr(_app.MainWindowHandle); }
            catch { return IntPtr.Zero; }
        }

        /// <summary>Владелец наших диалогов: текущий DialogOwner.Current, иначе главное окно
        /// КОМПАС через WindowWrapper.</summary>
        private System.Windows.Forms.IWin32Window MainWindowOwner()
        {
            var current = DialogOwner.Current;
            if (current != null) return current;
            var handle = MainWindowHandle();
            // Null when no main window handle is available.
            return handle == IntPtr.Zero ? null : new WindowWrapper(handle);
        }

        private string SafeBuildNumber()
        {
            // Called from InitLibrary only after _app is known to be non-null.
            try { return _app.BuildNumber.ToString(); } catch { return "?"; }
        }

        // ── Методы библиотеки, не используемые PDM (класс обязан реализовать весь интерфейс).

        public bool FillContextPanel(object ContextPanel)
        {
            return false;
        }

        public bool ContextPanelStyleComboChanged(string StyleComboID, int styleType, int newValue)
        {
            return false;
        }

        public object GetKompasConverter()
        {
            return null;
        }

        public bool CreateMacroFromSample(int MacroReference)
        {
            return false;
        }

        /// <summary>
        /// Per instance, so each library object logs only its first resource request.
        /// </summary>
        private bool _resourceModuleLogged;

        public object ExternalGetResourceModule()
        {
            // Модуль ресурсов — путь к самой сборке; в журнал пишем только первый запрос.
            string location = Assembly.GetExecutingAssembly().Location;
            if (!_resourceModuleLogged)
            {
                _resourceModuleLogged = true;
                Logger.Log("ExternalGetResourceModule: КОМПАС запросил модуль ресурсов → " + location);
            }
            // KOMPAS receives the assembly path as the resource module.
            return location;
        }

        // Все команды библиотеки — сверяются с appCommand в PdmKompas.xml при подключении.
        private static readonly int[] AllCommands =
            { CmdPanel, CmdLogin, CmdSave, CmdCheckout, CmdCheckin, CmdReloadModel, CmdFileInfo, CmdCacheMonitor, CmdOpenLog };

        /// <summary>
        /// Invoked during COM registration of the assembly, once the CLSID key exists; it writes to
        /// the machine registry, so it needs rights to do so.
        /// </summary>
        [ComRegisterFunction]
        public static void RegisterKompasLib(Type t)
        {
            // Guid.ToString gives the bare form, hence the braces added around it.
            var keyName = "SOFTWARE\\Classes\\CLSID\\{" + t.GUID + "}";
            // A missing CLSID key aborts registration with an exception.
            using (var key = Registry.LocalMachine.OpenSubKey(keyName, true)
                ?? throw new InvalidOperationException("Ключ CLSID не найден: " + keyName))
            {
                // An empty Kompas_Library subkey is the marker; the created key is disposed at
                // once.
                key.CreateSubKey("Kompas_Library")?.Dispose();

                using (var inproc = key.OpenSubKey("InprocServer32", true))
                {
                    // Overwrites the default value with the full path of mscoree.dll in the system
                    // folder.
                    inproc?.SetValue(null, Environment.GetFolderPath(Environment.SpecialFolder.System) + "\\mscoree.dll");
                }
            }
        }

        [ComUnregisterFunction]
        public static void UnregisterKompasLib(Type t)
        {
            // Unregistration does not throw: a missing key or subkey, or any registry error, is
            // ignored.
            try
            {
                var keyName = "SOFTWARE\\Classes\\CLSID\\{" + t.GUID + "}";
                using (var key = Registry.LocalMachine.OpenSubKey(keyName, true))
                {
                    // Passing false means no exception when the subkey is already gone.
                    key?.DeleteSubKey("Kompas_Library", false);
                }
            }
            catch { }
        }
    }
}
