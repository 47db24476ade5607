/*
 * SolidWorks add-in entry point. ConnectToSW registers this object for callbacks and builds the
 * backend client, local workspace, CAD host, PDM service and command layer. It then creates a
 * "PDM" command group, whose menu and toolbar callbacks are thin handlers that delegate to
 * PdmCommands, and a task pane that hosts MainTaskPaneControl. A successful login raised by the
 * command layer refreshes the task pane browser. DisconnectFromSW removes the group and the pane,
 * releases COM references and forces garbage collection, while the static register functions write
 * the registry keys SolidWorks reads to list and auto-load the add-in.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using SolidWorks.Interop.swpublished;
using PdmAddin.Api;
using PdmAddin.Core;
using PdmAddin.UI;

namespace PdmAddin
{
    /// <summary>
    /// Точка входа SolidWorks-аддина: SolidWorks вызывает ConnectToSW()/DisconnectFromSW()
    /// при загрузке/выгрузке. Работа с активным документом идёт через абстракцию ICadHost.
    /// </summary>
    [ComVisible(true), Guid("B2C3D4E5-F6A7-4B5C-9D0E-234567890ABC"), ProgId("PdmAddin.Connect")]
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class SwAddin : ISwAddin
    {
        /// <summary>
        /// SolidWorks application received in ConnectToSW; released and set to null in
        /// DisconnectFromSW.
        /// </summary>
        private ISldWorks _swApp;
        /// <summary>
        /// Cookie that identifies this add-in to SolidWorks; it is needed by both
        /// SetAddinCallbackInfo2 and GetCommandManager.
        /// </summary>
        private int _addinCookie;
        private ICommandManager _cmdMgr;
        private ICommandGroup _cmdGroup;
        /// <summary>
        /// Null until SetupTaskpane runs and null again after RemoveTaskpane, so RemoveTaskpane
        /// does nothing if the pane was never created.
        /// </summary>
        private ITaskpaneView _taskpaneView;

        private ApiClient _api;
        private LocalWorkspace _workspace;
        private SwCadHost _cad;
        private PdmService _pdmService;
        /// <summary>
        /// Stays null if AddControl returns something other than MainTaskPaneControl, which is why
        /// every use goes through ?.
        /// </summary>
        private MainTaskPaneControl _mainTaskPaneControl;
        private PdmCommands _commands;

        // id пунктов командной панели
        private const int CmdLogin = 0;
        /// <summary>
        /// Each id is passed to AddCommandItem2 both as the image index into the icon strip and as
        /// the command's user id, so changing a value also changes the icon the item shows; id 1 is
        /// not used.
        /// </summary>
        private const int CmdSave = 2;
        private const int CmdCheckout = 3;
        private const int CmdCheckin = 4;
        private const int CmdReloadModel = 5;
        private const int CmdFileInfo = 6;
        private const int CmdCacheMonitor = 7;

        /// <summary>
        /// Folder of the add-in DLL; icon paths are resolved against it, so the Icons folder must
        /// be deployed next to the assembly.
        /// </summary>
        private static string AssemblyDir =>
            System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

        public bool ConnectToSW(object thisSW, int cookie)
        {
            try
            {
                _swApp = (ISldWorks)thisSW;
                _addinCookie = cookie;
                // Registers this instance as the callback target, so SolidWorks can call the
                // handler methods named in AddCommandItem2 on it; this must happen before the
                // command group is created.
                _swApp.SetAddinCallbackInfo2(0, this, _addinCookie);

                // Without a BackendBaseUrl setting in the assembly config, the client falls back
                // to a backend on localhost port 8000.
                var baseUrl = AddinConfig.Read(System.Reflection.Assembly.GetExecutingAssembly(), "BackendBaseUrl", "http://localhost:8000");
                Logger.Log("ConnectToSW: старт, BackendBaseUrl=" + baseUrl);

                _api = new ApiClient(baseUrl);
                _workspace = new LocalWorkspace();
                _cad = new SwCadHost(_swApp);
                // окно SolidWorks нужно всем модальным окнам аддина, чтобы они не всплывали отдельными задачами на панели задач Windows.
                DialogOwner.MainWindowProvider = () => System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle;
                // Construction order follows the dependencies: PdmService needs the CAD host, the
                // API and the workspace, and PdmCommands needs the service.
                _pdmService = new PdmService(_cad, _api, _workspace);
                _commands = new PdmCommands(_api, _pdmService, _workspace, null);
                // Subscribed before the task pane exists; NotifyLoggedIn tolerates a null pane, so
                // an early login event is harmless.
                _commands.LoggedIn += NotifyLoggedIn;

                // SetupCommandManager dereferences _cmdMgr, so the command manager must be fetched
                // first.
                _cmdMgr = (ICommandManager)_swApp.GetCommandManager(cookie);
                Logger.Log("ConnectToSW: GetCommandManager OK, настраиваю панель...");
                SetupCommandManager();
                Logger.Log("ConnectToSW: SetupCommandManager OK, настраиваю Task Pane...");
                SetupTaskpane();
                Logger.Log("ConnectToSW: SetupTaskpane OK, подключение завершено успешно.");

                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("ConnectToSW упал с исключением", ex);
                // Returning false tells SolidWorks the add-in failed to load; any exception during
                // setup ends up here after being logged.
                return false;
            }
        }

        public bool DisconnectFromSW()
        {
            try
            {
                // The command group and pane are removed first, while _cmdMgr and _swApp are still
                // valid references.
                RemoveCommandManager();
                RemoveTaskpane();
                // явно отпускаем COM-ссылки на ICommandManager и ISldWorks, полученные в ConnectToSW.
                if (_cmdMgr != null && Marshal.IsComObject(_cmdMgr))
                    Marshal.ReleaseComObject(_cmdMgr);
                _cmdMgr = null;
                if (_swApp != null && Marshal.IsComObject(_swApp))
                    Marshal.ReleaseComObject(_swApp);
                _swApp = null;
                // Two collect-and-finalize rounds, so objects freed by finalizers in the first
                // round are reclaimed in the second, dropping remaining COM wrappers before
                // SolidWorks unloads the add-in.
                GC.Collect();
                GC.WaitForPendingFinalizers();
                GC.Collect();
                GC.WaitForPendingFinalizers();
                Logger.Log("DisconnectFromSW: OK");
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("DisconnectFromSW упал с исключением", ex);
                return false;
            }
        }

        // --- панель/пункты меню ---

        private void SetupCommandManager()
        {
            int cmdGroupErr = 0;
            // 5001 is the group's user id and must match the one in RemoveCommandGroup; -1 leaves
            // placement to SolidWorks, and true ignores a group layout saved by an earlier
            // registration. The error code is not checked.
            _cmdGroup = _cmdMgr.CreateCommandGroup2(5001, "PDM", "Команды PDM-системы", "", -1, true, ref cmdGroupErr);

            var iconDir = System.IO.Path.Combine(AssemblyDir, "Icons");
            // IconList holds the command icon strips at 20 and 32 pixels, and MainIconList holds
            // the group icon; both use the same files here.
            _cmdGroup.IconList = new[]
            {
                System.IO.Path.Combine(iconDir, "icons_20.png"),
                System.IO.Path.Combine(iconDir, "icons_32.png"),
            };
            _cmdGroup.MainIconList = new[]
            {
                System.IO.Path.Combine(iconDir, "icons_20.png"),
                System.IO.Path.Combine(iconDir, "icons_32.png"),
            };

            // The flags are OR-ed, so every item appears in both the menu and the toolbar.
            const int menuAndToolbar = (int)(swCommandItemType_e.swMenuItem | swCommandItemType_e.swToolbarItem);
            // nameof keeps the callback strings in step with the handler names; the handlers must
            // stay public because SolidWorks finds them by name on this COM-visible object.
            _cmdGroup.AddCommandItem2("Войти в PDM", -1, "Авторизация в PDM", "Войти в PDM",
                CmdLogin, nameof(OnLogin), nameof(OnLoginEnable), CmdLogin, menuAndToolbar);
            _cmdGroup.AddCommandItem2("Сохранить в PDM", -1, "Показать состав документа и сохранить в PDM выбранные объекты", "Сохранить в PDM",
                CmdSave, nameof(OnSaveToPdm), nameof(OnSaveToPdmEnable), CmdSave, menuAndToolbar);
            _cmdGroup.AddCommandItem2("Check-out", -1, "Заблокировать файл для редактирования", "Check-out",
                CmdCheckout, nameof(OnCheckout), nameof(OnCheckoutEnable), CmdCheckout, menuAndToolbar);
            _cmdGroup.AddCommandItem2("Check-in", -1, "Снять блокировку", "Check-in",
                CmdCheckin, nameof(OnCheckin), nameof(OnCheckinEnable), CmdCheckin, menuAndToolbar);
            _cmdGroup.AddCommandItem2("Обновить модель из PDM", -1, "Перезагрузить активную модель из PDM по последней версии (локальная копия будет перезаписана)", "Обновить модель",
                CmdReloadModel, nameof(OnReloadModel), nameof(OnReloadModelEnable), CmdReloadModel, menuAndToolbar);
            _cmdGroup.AddCommandItem2("Информация о файле", -1, "Показать карточку активного файла из PDM (свойства, версии, связи)", "Информация о файле",
                CmdFileInfo, nameof(OnFileInfo), nameof(OnFileInfoEnable), CmdFileInfo, menuAndToolbar);
            _cmdGroup.AddCommandItem2("Монитор кэша PDM", -1, "Рабочая область аддина: что лежит в локальном кэше, чем это отличается от PDM, и что с этим сделать (обновить, связать, выгрузить, снять блокировку)", "Монитор кэша",
                CmdCacheMonitor, nameof(OnCacheMonitor), nameof(OnCacheMonitorEnable), CmdCacheMonitor, menuAndToolbar);

            _cmdGroup.HasToolbar = true;
            _cmdGroup.HasMenu = true;
            // Activate runs last, after all items and the menu and toolbar flags have been set.
            _cmdGroup.Activate();
        }

        private void RemoveCommandManager()
        {
            // Does nothing when ConnectToSW failed before it obtained the command manager.
            _cmdMgr?.RemoveCommandGroup(5001);
        }

        // --- Task Pane ---

        private void SetupTaskpane()
        {
            var iconDir = System.IO.Path.Combine(AssemblyDir, "Icons");
            object icons = new[]
            {
                System.IO.Path.Combine(iconDir, "taskpane_20.png"),
                System.IO.Path.Combine(iconDir, "taskpane_32.png"),
            };
            // CreateTaskpaneView3 takes the icon paths boxed as object.
            _taskpaneView = _swApp.CreateTaskpaneView3(icons, "PDM");
            const string progId = "PdmAddin.MainTaskPaneControl";
            // SolidWorks creates the control by ProgId, so this string must match the ProgId
            // attribute on MainTaskPaneControl and that class must be COM-registered.
            object ctrl = _taskpaneView.AddControl(progId, "");
            _mainTaskPaneControl = ctrl as MainTaskPaneControl;
            _mainTaskPaneControl?.BomTree.Initialize(_api, _cad, _workspace);
            // The lambdas capture _commands, so open and login requests from the browser go
            // through the same command layer as the menu items.
            _mainTaskPaneControl?.PdmBrowser.Initialize(
                _api, _pdmService, _workspace,
                (f, fid, vid) => _commands.OpenFileInteractive(f, fid, vid),
                () => _commands.ShowLoginDialog());
        }

        private void RemoveTaskpane()
        {
            if (_taskpaneView == null) return;
            // The view is deleted from SolidWorks before its COM wrapper is released.
            _taskpaneView.DeleteView();
            if (Marshal.IsComObject(_taskpaneView)) Marshal.ReleaseComObject(_taskpaneView);
            _taskpaneView = null;
        }

        // --- обработчики пунктов меню ---

        public void OnLogin() => _commands.Login();
        /// <summary>
        /// Each enable callback returns 1 regardless of state, so SolidWorks always shows every
        /// command as enabled; the commands themselves must handle cases where they cannot run.
        /// </summary>
        public int OnLoginEnable() => 1;

        public void OnSaveToPdm() => _commands.SaveToPdm();
        public int OnSaveToPdmEnable() => 1;

        public void OnCheckout() => _commands.Checkout();
        public int OnCheckoutEnable() => 1;

        public void OnCheckin() => _commands.Checkin();
        public int OnCheckinEnable() => 1;

        public void OnReloadModel() => _commands.ReloadModel();
        public int OnReloadModelEnable() => 1;

        public void OnFileInfo() => _commands.FileInfo();
        public int OnFileInfoEnable() => 1;

        public void OnCacheMonitor() => _commands.CacheMonitor();
        public int OnCacheMonitorEnable() => 1;

        /// <summary>
        /// Runs after a successful login: it updates the browser's auth display, then starts
        /// loading its content; ?. covers the case where the pane was never created.
        /// </summary>
        private void NotifyLoggedIn()
        {
            _mainTaskPaneControl?.PdmBrowser.RefreshAuthState();
            _mainTaskPaneControl?.PdmBrowser.LoadAsync();
        }

        // --- регистрация COM и SolidWorks add-in ---

        [ComRegisterFunction]
        private static void RegisterFunction(Type t)
        {
            // An HKLM key named by the class GUID, with a default value and a Title and
            // Description, is what SolidWorks reads to list the add-in in its Add-Ins dialog.
            var keyPath = @"SOFTWARE\SolidWorks\AddIns\{" + t.GUID.ToString() + "}";
            using (var rk = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                rk.SetValue(null, 0);
                rk.SetValue("Description", "PDM Addin — клиент собственной PDM-системы");
                rk.SetValue("Title", "PDM Addin");
            }

            // A per-user AddInsStartup key with value 1 makes SolidWorks load the add-in at
            // startup for the current user.
            var startupKey = @"Software\SolidWorks\AddInsStartup\{" + t.GUID.ToString() + "}";
            using (var rk = Registry.CurrentUser.CreateSubKey(startupKey))
            {
                rk.SetValue(null, 1);
            }
        }

        [ComUnregisterFunction]
        private static void UnregisterFunction(Type t)
        {
            // false stops DeleteSubKey from throwing on a missing key, and each catch keeps a
            // failure on the first key from skipping the second.
            try { Registry.LocalMachine.DeleteSubKey(@"SOFTWARE\SolidWorks\AddIns\{" + t.GUID.ToString() + "}", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKey(@"Software\SolidWorks\AddInsStartup\{" + t.GUID.ToString() + "}", false); } catch { }
        }
    }
}
