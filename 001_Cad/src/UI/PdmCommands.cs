/*
 * Menu commands for the PDM add-in, connecting the CAD host, the PDM server client and the local
 * workspace manifest. Most commands first call EnsureLoggedIn, which can show the login dialog and
 * raise LoggedIn. Commands that act on the open document then map it to a manifest entry, and each
 * command then calls ApiClient or PdmService by blocking on the returned task. All dialogs and
 * message boxes get their parent window from the Owner property. Failures are caught per command
 * and reported through ShowError, except that the open and reload paths treat IOException
 * separately as a locked file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    /// <summary>
    /// Обработчики команд меню надстройки PDM. Работа с активным документом
    /// (чтение, сохранение) идёт через ICadHost.
    /// </summary>
    public sealed class PdmCommands
    {
        private readonly ApiClient _api;
        private readonly PdmService _pdmService;
        private readonly LocalWorkspace _workspace;

        // Провайдер родительского окна для диалогов; используется, когда DialogOwner.Current не задан.
        private readonly Func<IWin32Window> _ownerProvider;

        /// <summary>
        /// The API client, service and workspace are required, and each null one throws here. Only
        /// the owner provider may be left null.
        /// </summary>
        public PdmCommands(ApiClient api, PdmService pdmService, LocalWorkspace workspace,
            Func<IWin32Window> ownerProvider = null)
        {
            _api = api ?? throw new ArgumentNullException(nameof(api));
            _pdmService = pdmService ?? throw new ArgumentNullException(nameof(pdmService));
            _workspace = workspace ?? throw new ArgumentNullException(nameof(workspace));
            _ownerProvider = ownerProvider;
        }

        /// <summary>Пользователь успешно вошёл в PDM (interactive login завершился OK).</summary>
        public event Action LoggedIn;

        /// <summary>
        /// Read from the service on every access rather than stored, so it always reflects the host
        /// PdmService currently holds.
        /// </summary>
        private ICadHost Cad => _pdmService.Cad;

        /// <summary>
        /// DialogOwner.Current takes priority over the injected provider. With no provider, or a
        /// provider that throws, the result is null, and MessageBox.Show and ShowDialog accept null
        /// as no explicit parent.
        /// </summary>
        private IWin32Window Owner
        {
            get
            {
                IWin32Window active = DialogOwner.Current;
                if (active != null)
                {
                    return active;
                }

                // Exceptions from the provider are swallowed so that a failing provider cannot
                // stop a message or dialog from appearing.
                try
                {
                    return _ownerProvider?.Invoke();
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Every message uses the fixed caption "PDM". By default it shows only an OK button and no
        /// icon.
        /// </summary>
        private DialogResult ShowMessage(string text, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            return MessageBox.Show(Owner, text, "PDM", buttons, icon);
        }

        /// <summary>
        /// Показать окно входа. Возвращает true, если вход выполнен; закрытие окна без входа
        /// («Отменить», крестик) даёт false.
        /// </summary>
        public bool ShowLoginDialog()
        {
            // The form is disposed once the modal loop ends. Only DialogResult.OK counts as
            // success, so Cancel or the close box returns false.
            using (var loginForm = new LoginForm(_api))
            {
                return loginForm.ShowDialog(Owner) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Unlike EnsureLoggedIn, this always shows the dialog, even when a session exists.
        /// LoggedIn fires only after a successful login.
        /// </summary>
        public void Login()
        {
            if (ShowLoginDialog())
            {
                LoggedIn?.Invoke();
            }
        }

        /// <summary>
        /// Проверить наличие сессии перед операцией, требующей PDM-логина: если сессии нет —
        /// показать то же окно входа, что и пункт «Войти в PDM», и продолжать, только после
        /// успешного входа. Возвращает true, когда можно продолжать; false — вход не выполнен
        /// или отменён (тогда операция просто не выполняется).
        /// </summary>
        public bool EnsureLoggedIn()
        {
            // With an existing session, LoggedIn is not raised. It fires only after an interactive
            // login succeeds.
            if (_api.IsAuthenticated)
            {
                return true;
            }

            if (!ShowLoginDialog())
            {
                return false;
            }

            LoggedIn?.Invoke();
            return true;
        }

        /// <summary>
        /// Открытие из PDM осознанным действием пользователя (двойной клик / контекстное
        /// «Открыть»). Если ЭТОТ файл уже есть на диске (скачан ранее, может быть даже впервые
        /// потребовался как компонент уже открытой сборки) — вместо немедленной перезагрузки
        /// спросить, что сделать. Если файла локально нет — обычное открытие, без вопросов.
        /// </summary>
        public void OpenFileInteractive(FileDto file, Guid projectId, Guid folderId)
        {
            // Steps run in this order: reject files of another CAD, offer reuse of an existing
            // local copy, ask which version to open, then open.
            try
            {
                // Files belonging to another CAD are refused before any workspace or server
                // access.
                if (CadFileCatalog.IsForeign(Cad, file.Name))
                {
                    Logger.Log($"OpenFileInteractive: '{file.Name}' — файл {CadFileCatalog.CadOf(file.Name)}, а работаем в {Cad.Name}; открытие отклонено");
                    ShowMessage(
                        $"«{file.Name}» — файл {CadFileCatalog.CadOf(file.Name)} ({CadFileCatalog.LabelOf(file.Name)}).\n\nОткрыть его в {Cad.Name} нельзя: откройте файл из панели PDM в {CadFileCatalog.CadOf(file.Name)}. Карточка файла, связи и поиск работают как обычно.",
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }

                // The manifest is looked up by server file id. An entry whose local file no longer
                // exists on disk is treated like no entry, so the open continues without asking.
                ManifestEntry existing = _workspace.FindByFileId(file.Id);
                if (existing != null && System.IO.File.Exists(existing.LocalPath))
                {
                    Logger.Log($"OpenFileInteractive: '{file.Name}' уже загружен локально, спрашиваю пользователя");
                    DialogResult answer = ShowMessage(
                        $"Файл \"{file.Name}\" уже загружен локально (например, как компонент ранее открытой сборки).\n\nДа — открыть существующую локальную копию (без обращения к серверу)\nНет — перекачать актуальную версию с сервера (перезаписать)\nОтмена — ничего не делать",
                        MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    // Closing this Yes/No/Cancel box with the close button also returns Cancel.
                    // Yes opens the local copy without contacting the server. No falls through to
                    // close the document and download again.
                    if (answer == DialogResult.Cancel)
                    {
                        return;
                    }

                    if (answer == DialogResult.Yes)
                    {
                        _pdmService.OpenLocalFile(existing).GetAwaiter().GetResult();
                        return;
                    }

                    // The document is closed before downloading so that its local file can be
                    // overwritten. An IOException raised on this path is reported by the handler
                    // below as a locked file.
                    _pdmService.CloseIfOpen(existing.LocalPath);
                }

                // A null result means the version dialog was closed, and nothing happens.
                VersionOpenChoice choice = OpenVersionForm.AskIfDiffers(
                    _api, Cad, file.Id, null, file.Name, null);

                if (choice == null)
                {
                    return;     // пользователь закрыл окно выбора версии — ничего не делаем
                }

                // UseCanonicalOpen takes the regular open, which also receives the folder id.
                // Otherwise the chosen version is opened with choice.Mode, and its summary text is
                // shown.
                if (choice.UseCanonicalOpen)
                {
                    _pdmService.OpenFromPdmAsync(file, projectId, folderId).GetAwaiter().GetResult();
                    return;
                }

                VersionOpenResult result =
                    _pdmService.OpenSpecificVersionAsync(file.Id, null, file.Name, projectId, choice.Mode).GetAwaiter().GetResult();
                ShowMessage(result.Summary, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (System.IO.IOException)
            {
                // An IOException gets a warning asking the user to close the assembly that holds
                // the file, rather than the generic error box.
                Logger.Log($"OpenFileInteractive: файл занят (вероятно, компонент открытой сборки) — {file.Name}");
                ShowMessage(
                    $"Не удалось перезаписать \"{file.Name}\" — файл открыт как компонент сборки, которая сейчас загружена в {Cad.Name}.\n\nЗакройте эту сборку (сохранив изменения, если нужно — решаете сами) и повторите открытие детали.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                // Every other failure shows the server detail or the exception message through
                // ShowError.
                ShowError("Не удалось открыть файл из PDM", ex);
            }
        }

        /// <summary>
        /// Сохранить документ активного окна CAD в PDM (новый файл или новая версия).
        /// Документ, ни разу не сохранённый на диск, сначала сохраняется через «Сохранить как»
        /// с выбором проекта/папки и имени; выбранные проект и папка передаются в окно
        /// подтверждения.
        /// </summary>
        public void SaveToPdm()
        {
            Logger.Log("SaveToPdm: команда");
            if (!EnsureLoggedIn())
            {
                Logger.Log("SaveToPdm: логин не пройден, выход");
                return;
            }

            try
            {
                // With no active document, a message is shown and nothing is sent to PDM.
                ICadDocument activeDoc = Cad.GetActiveDocument();
                if (activeDoc == null)
                {
                    Logger.Log("SaveToPdm: нет активного документа");
                    ShowMessage("Нет открытого документа");
                    return;
                }

                Logger.Log($"SaveToPdm: активный документ = {activeDoc.Path}");

                Guid? presetProjectId = null;
                Guid? presetFolderId = null;

                // A null or empty path means the document has never been written to disk. For
                // documents already on disk, both presets stay null.
                if (string.IsNullOrEmpty(activeDoc.Path))
                {
                    // Документ ни разу не сохранялся на диск — сначала «Сохранить как».
                    Guid? savedProjectId;
                    Guid? savedFolderId;
                    // False means the user cancelled one of the steps, so nothing is saved to PDM.
                    if (!SaveNewDocToDiskFirst(activeDoc, out savedProjectId, out savedFolderId))
                    {
                        return;
                    }

                    presetProjectId = savedProjectId;
                    presetFolderId = savedFolderId;
                }

                // OpenFileInteractive is passed as a callback, so files opened from the form go
                // through the same interactive open path.
                using (var saveForm = new SaveToPdmForm(_api, _pdmService, _workspace, activeDoc,
                    OpenFileInteractive, presetProjectId, presetFolderId))
                {
                    if (saveForm.ShowDialog(Owner) != DialogResult.OK)
                    {
                        Logger.Log("SaveToPdm: пользователь закрыл окно без сохранения");
                        return;
                    }

                    Logger.Log($"SaveToPdm: отмечено к сохранению {saveForm.SelectedCandidates.Count} объект(ов)");

                    SaveBatchResult result;
                    // The wait cursor is restored in finally, even when SaveBatchAsync throws.
                    Cursor previous = Cursor.Current;
                    Cursor.Current = Cursors.WaitCursor;
                    try
                    {
                        result = _pdmService.SaveBatchAsync(saveForm.SelectedCandidates, saveForm.Comment,
                            saveForm.CheckinAfterSave).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        Cursor.Current = previous;
                    }

                    Logger.Log($"SaveToPdm: сохранено {result.SavedCount}, с ошибкой {result.FailedCount}");
                    // A warning icon is shown when at least one item failed, and an information
                    // icon otherwise.
                    ShowMessage(result.BuildSummary(),
                        MessageBoxButtons.OK,
                        result.FailedCount > 0 ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
                }
            }
            catch (Exception ex)
            {
                // The full exception is logged before the short message is shown.
                Logger.LogException("SaveToPdm упал с исключением", ex);
                ShowError("Не удалось сохранить в PDM", ex);
            }
        }

        /// <summary>
        /// «Сохранить как» нового файла в CAD перед PDM-сохранением — выбор проекта/папки
        /// назначения и имени. Проверка занятости имени выполняется <b>до</b> «Сохранить как»:
        /// пока имя занято, пользователю предлагается ввести другое.
        /// </summary>
        private bool SaveNewDocToDiskFirst(ICadDocument activeDoc, out Guid? projectId, out Guid? folderId)
        {
            // Both out values are cleared first, so every false return leaves them null.
            projectId = null;
            folderId = null;

            // The document title is the starting suggestion for both the picker and the name
            // prompt.
            string currentFileName = activeDoc.Title;

            Logger.Log("SaveToPdm: документ ни разу не сохранялся на диск — сначала 'Сохранить как'");
            using (var pickerForm = new ProjectFolderPickerForm(_api, currentFileName))
            {
                if (pickerForm.ShowDialog(Owner) != DialogResult.OK)
                {
                    Logger.Log("SaveToPdm: пользователь отменил выбор проекта/папки");
                    return false;
                }

                string prompt = "Имя файла (с расширением):";
                string sugg = currentFileName;
                string candidateName;
                // The loop repeats until a name is accepted or the name dialog is cancelled. Each
                // rejection changes the prompt and the suggested name for the next round.
                while (true)
                {
                    using (var nameForm = new CommentForm(prompt, "Сохранить как", sugg))
                    {
                        if (nameForm.ShowDialog(Owner) != DialogResult.OK)
                        {
                            return false;
                        }

                        // Trimming handles surrounding spaces. A null CommentText stays null and
                        // is caught by the empty-name check.
                        candidateName = nameForm.CommentText?.Trim();
                    }

                    if (string.IsNullOrEmpty(candidateName))
                    {
                        ShowMessage("Имя файла не может быть пустым");
                        continue;
                    }

                    // The extension is added before the server check, so the name that is checked
                    // is the same name passed to SaveAs.
                    candidateName = LocalDocumentRenamer.EnsureExtension(Cad, activeDoc, candidateName);

                    // A null result means the check could not be made. A non-null result is either
                    // free, taken by a stub object, or taken by an ordinary object.
                    NameCheckResultDto check = CheckNameTaken(candidateName);
                    // Имя занято стандартным изделием (объект без файла) — можно сохранить
                    // документ как его содержимое.
                    if (check != null && !check.Available && check.Existing != null && check.Existing.IsStub)
                    {
                        // When the name belongs to a stub object, Yes keeps the name. No goes back
                        // to the prompt with the server's suggested name, or with the same name
                        // when the server suggests none.
                        if (ShowMessage($"В PDM уже есть стандартное изделие «{check.Existing.Name}» — объект без файла, на который ссылаются сборки " +
                                $"({check.Existing.PdmPath}).\n\nСохранить этот документ КАК ЕГО СОДЕРЖИМОЕ?\n\n" +
                                "Объект перестанет быть «без файла» и получит версию 1. Связи всех сборок сохранятся — они начнут ссылаться на настоящую модель, а не на пустышку.\n\n" +
                                "Нет — ввести другое имя и завести отдельный объект.",
                                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                        {
                            Logger.Log($"SaveToPdm: '{candidateName}' заменит стандартное изделие " +
                                $"(file_id={check.Existing.FileId})");
                            // Setting check to null reuses the check-unavailable exit below, which
                            // accepts the name.
                            check = null;
                        }
                        else
                        {
                            prompt = $"Введите другое имя для «{candidateName}»:";
                            sugg = string.IsNullOrEmpty(check.SuggestedName) ? candidateName : check.SuggestedName;
                            continue;
                        }
                    }

                    // The loop exits when the name is free, when the check failed, or when the
                    // user accepted a stub.
                    if (check == null || check.Available)
                    {
                        // null — проверку сделать не удалось (сервер недоступен и т.п.): не блокировать работу.
                        break;
                    }

                    // When the server names no existing object, the owner fragment is empty and
                    // the message names no owner.
                    string owner = check.Existing != null
                        ? $" объектом «{check.Existing.Name}» в {check.Existing.PdmPath}"
                        : "";
                    prompt = $"Имя «{candidateName}» уже занято в PDM{owner}.\n" +
                        "Имена файлов в PDM уникальны во всём хранилище — введите другое имя\n" +
                        "(если это тот же объект, закройте это окно и откройте его из дерева\n" +
                        "PDM, чтобы сохранить новой версией):";
                    // If SuggestedName is empty, the rejected name is offered again for editing.
                    sugg = string.IsNullOrEmpty(check.SuggestedName) ? candidateName : check.SuggestedName;
                }

                // Имя безопасно как «Сохранить как» — только теперь SaveAs выполняется.
                _pdmService.SaveAsIntoWorkspace(activeDoc, pickerForm.SelectedProjectId, candidateName);
                Logger.Log("SaveToPdm: 'Сохранить как' выполнен, документ теперь на диске");

                // Project and folder are handed back only on this success path.
                // SaveAsIntoWorkspace itself receives only the project id and the name.
                projectId = pickerForm.SelectedProjectId;
                folderId = pickerForm.SelectedFolderId;
                return true;
            }
        }

        /// <summary>
        /// Предварительная проверка занятости имени в PDM до выполнения «Сохранить как» в CAD.
        /// Возвращает null, если проверку сделать не удалось (сервер недоступен и т.п.).
        /// </summary>
        private NameCheckResultDto CheckNameTaken(string fileName)
        {
            // Any exception, including server errors, is logged and turned into null, so a failed
            // name check never blocks saving.
            try
            {
                return _api.CheckNameAsync(fileName).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Logger.LogException("Проверка занятости имени не удалась (продолжаем)", ex);
                return null;
            }
        }

        /// <summary>Блокировка документа активного окна — по его локальному пути.</summary>
        public void Checkout()
        {
            if (!EnsureLoggedIn())
            {
                return;
            }

            ManifestEntry entry = GetActiveDocManifestEntry();
            if (entry == null)
            {
                return;
            }

            try
            {
                // Checks out only the active document's file, as a one-element id list with an
                // empty string as the second argument.
                _api.CheckoutFilesAsync(new List<Guid> { entry.FileId }, "").GetAwaiter().GetResult();
                ShowMessage("Файл заблокирован (check-out)");
            }
            catch (Exception ex)
            {
                ShowError("Не удалось выполнить check-out", ex);
            }
        }

        /// <summary>Снятие блокировки с документа активного окна.</summary>
        public void Checkin()
        {
            if (!EnsureLoggedIn())
            {
                return;
            }

            ManifestEntry entry = GetActiveDocManifestEntry();
            if (entry == null)
            {
                return;
            }

            try
            {
                // Status is fetched first because check-in is done by lock id, not by file id. No
                // lock, or a lock without an id, is reported as not locked.
                LockStatusResponse status = _api.GetLockStatusAsync(entry.FileId).GetAwaiter().GetResult();
                if (!status.Locked || !status.LockId.HasValue)
                {
                    ShowMessage("Файл не заблокирован");
                    return;
                }

                _api.CheckinAsync(status.LockId.Value).GetAwaiter().GetResult();
                ShowMessage("Блокировка снята (check-in)");
            }
            catch (Exception ex)
            {
                ShowError("Не удалось выполнить check-in", ex);
            }
        }

        /// <summary>
        /// Перезагрузить активную модель из PDM после подтверждения: документ закрывается
        /// и открывается заново из PDM. Несохранённые в PDM изменения документа будут потеряны.
        /// </summary>
        public void ReloadModel()
        {
            Logger.Log("ReloadModel: команда");
            if (!EnsureLoggedIn())
            {
                return;
            }

            ManifestEntry entry = GetActiveDocManifestEntry();
            if (entry == null)
            {
                return;
            }

            // Any answer other than Yes stops the command before any server call.
            if (ShowMessage(
                $"Перезагрузить \"{entry.FileName}\" из PDM (последняя версия)?\n\nЛокальная копия будет перезаписана версией из PDM. Все несохранённые в PDM изменения в открытом документе будут потеряны.",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
            {
                return;
            }

            try
            {
                // Актуальные метаданные файла с сервера; проект берётся из манифеста.
                FileDto fresh = _api.GetFileAsync(entry.FileId).GetAwaiter().GetResult();
                // The document is closed before reopening so its local copy can be replaced. The
                // project comes from the manifest and the folder from the fresh server metadata.
                _pdmService.CloseIfOpen(entry.LocalPath);
                _pdmService.OpenFromPdmAsync(fresh, entry.ProjectId, fresh.FolderId).GetAwaiter().GetResult();

                Logger.Log($"ReloadModel: '{entry.FileName}' перезагружен из PDM");
            }
            catch (System.IO.IOException)
            {
                Logger.Log($"ReloadModel: файл занят (вероятно, компонент другой открытой сборки) — {entry.FileName}");
                ShowMessage(
                    $"Не удалось перезаписать \"{entry.FileName}\" — файл открыт как компонент другой сборки, которая сейчас загружена в {Cad.Name}.\n\nЗакройте эту сборку (сохранив изменения, если нужно — решаете сами) и повторите обновление модели.",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            catch (Exception ex)
            {
                Logger.LogException("ReloadModel упал с исключением", ex);
                ShowError("Не удалось обновить модель из PDM", ex);
            }
        }

        /// <summary>Информация о файле активного окна.</summary>
        public void FileInfo()
        {
            Logger.Log("FileInfo: команда");
            if (!EnsureLoggedIn())
            {
                return;
            }

            ManifestEntry entry = GetActiveDocManifestEntry();
            if (entry == null)
            {
                return;
            }

            // The details form gets the manifest's file and project ids, plus OpenFileInteractive
            // for opening files from inside the form.
            using (var detailsForm = new FileDetailsForm(_api, _pdmService, OpenFileInteractive, entry.FileId, entry.ProjectId))
            {
                detailsForm.ShowDialog(Owner);
            }
        }

        /// <summary>Монитор локального кэша рабочей области.</summary>
        public void CacheMonitor()
        {
            Logger.Log("CacheMonitor: команда");
            if (!EnsureLoggedIn())
            {
                return;
            }

            try
            {
                // The monitor form receives the API client, the service and the workspace. Any
                // failure while showing it is logged and reported.
                using (var form = new CacheMonitorForm(_api, _pdmService, _workspace))
                {
                    form.ShowDialog(Owner);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException("CacheMonitor упал с исключением", ex);
                ShowError("Не удалось открыть монитор кэша", ex);
            }
        }

        /// <summary>
        /// Shared by Checkout, Checkin, ReloadModel and FileInfo. It shows its own message for each
        /// null result, so callers only need to return. The lookup uses the active document's local
        /// path.
        /// </summary>
        private ManifestEntry GetActiveDocManifestEntry()
        {
            ICadDocument activeDoc = Cad.GetActiveDocument();
            if (activeDoc == null)
            {
                ShowMessage("Нет открытого документа");
                return null;
            }

            ManifestEntry entry = _workspace.FindByLocalPath(activeDoc.Path);
            if (entry == null)
            {
                ShowMessage("Документ не связан с PDM");
                return null;
            }

            return entry;
        }

        /// <summary>
        /// For an ApiException the message shows the title and the server's DetailMessage; for any
        /// other exception, the title and the exception Message.
        /// </summary>
        private void ShowError(string title, Exception ex)
        {
            string detail;
            if (ex is ApiException apiEx)
            {
                detail = $"{title}:\n{apiEx.DetailMessage}";
            }
            else
            {
                detail = $"{title}:\n{ex.Message}";
            }

            ShowMessage(detail, MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
