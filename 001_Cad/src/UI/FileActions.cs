/*
 * Static helpers behind the add-in's file commands. They turn status codes into display text, find
 * a file's real extension, and run rename, move, check-out and check-in against the PDM API. Each
 * async operation sends its dialogs and message boxes through the caller's uiInvoke delegate,
 * while server calls use ConfigureAwait(false), so continuations may run off the UI thread. Errors
 * are shown to the user and returned as null or false instead of being rethrown. Rename loops
 * between a dialog and a server name check, then loads where-used data and hands the rename to
 * PdmService, which updates the links.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using PdmAddin.Api;
using PdmAddin.Core;

namespace PdmAddin.UI
{
    internal static class FileActions
    {
        /// <summary>Человекочитаемый статус файла.</summary>
        public static string StatusText(string status)
        {
            // Unknown codes are shown as they are; only null falls back to a dash.
            switch (status)
            {
                case "in_progress": return "В работе";
                case "review": return "На согласовании";
                case "released": return "Утверждён";
                default: return status ?? "—";
            }
        }

        /// <summary>
        /// Настоящее расширение файла (с точкой): не длиннее 9 символов и только из букв и цифр, иначе пустая строка.
        /// </summary>
        public static string RealExtensionOf(string fileName)
        {
            string extension;
            try
            {
                // Path.GetExtension may throw ArgumentException on a name it cannot parse as a
                // path; that case counts as having no extension.
                extension = Path.GetExtension(fileName ?? "");
            }
            catch (ArgumentException)
            {
                return "";
            }
            // The length includes the dot, so at most 8 characters may follow it. For example,
            // "part.SLDPRT" gives ".SLDPRT" (7), which is kept, while "notes.v1-final" gives
            // ".v1-final", which passes the length test but fails at '-'.
            if (string.IsNullOrEmpty(extension) || extension.Length > 9)
            {
                return "";
            }
            // Index 0 is the dot, so the check starts at 1.
            for (int i = 1; i < extension.Length; i++)
            {
                if (!char.IsLetterOrDigit(extension[i]))
                {
                    return "";
                }
            }
            return extension;
        }

        /// <summary>
        /// Переименование файла с проверкой занятости имени и распространением изменения по связям.
        /// </summary>
        public static async Task<RenameResult> RenameAsync(
            ApiClient api,
            PdmService pdmService,
            FileDto file,
            Action<Action> uiInvoke)
        {
            string currentExt = RealExtensionOf(file.Name);
            // If the extension is rejected, the whole name becomes the editable base, and nothing
            // is re-appended later. For example, "Bracket.sldprt" splits into "Bracket" and
            // ".sldprt".
            string baseName = currentExt.Length == 0 ? file.Name : file.Name.Substring(0, file.Name.Length - currentExt.Length);
            // Designation and title can be edited only for model files; for other files the
            // properties dictionary stays empty.
            bool editProperties = PdmPropertyNames.IsModelFile(file.Name);
            string oldDesignation = PdmPropertyNames.ValueOf(file.CustomProperties, "Обозначение") ?? "";
            string oldTitle = PdmPropertyNames.ValueOf(file.CustomProperties, "Наименование") ?? "";
            string designation = oldDesignation;
            string title = oldTitle;
            string error = null;
            string newName;
            Dictionary<string, string> properties;
            // Each pass reopens the dialog filled with the last input and the previous error. The
            // loop exits with a break only when the name is free, the check failed, or only
            // properties changed.
            while (true)
            {
                bool ok = false;
                // ok and the edited fields are written inside the closure and read right after
                // this call. The dialog's result is therefore seen only if uiInvoke runs the
                // action before returning.
                uiInvoke(() =>
                {
                    using (var form = new RenameFileForm(baseName, currentExt, editProperties, designation, title, error))
                    {
                        if (form.ShowDialog() != DialogResult.OK)
                        {
                            return;
                        }
                        ok = true;
                        baseName = form.BaseName;
                        designation = form.Designation ?? "";
                        title = form.Title ?? "";
                    }
                });
                // Cancelling the dialog or clearing the base name ends the operation with null.
                if (!ok || string.IsNullOrEmpty(baseName))
                {
                    return null;
                }

                newName = baseName + currentExt;
                properties = new Dictionary<string, string>();
                // Only values that differ from the originals are sent. The comparison is ordinal,
                // so a change in letter case alone counts as a change.
                if (editProperties)
                {
                    if (!string.Equals(designation, oldDesignation, StringComparison.Ordinal))
                    {
                        properties["Обозначение"] = designation;
                    }
                    if (!string.Equals(title, oldTitle, StringComparison.Ordinal))
                    {
                        properties["Наименование"] = title;
                    }
                }
                // If the name is unchanged, the availability check is skipped. The flow still goes
                // through where-used and the propagation call, using the same name and the changed
                // properties.
                if (newName == file.Name)
                {
                    if (properties.Count != 0)
                    {
                        break;
                    }
                    return null;
                }

                NameCheckResultDto check;
                try
                {
                    // If the check throws, it is logged and check becomes null. That is treated
                    // like an available name, so the rename goes ahead without the pre-check.
                    check = await api.CheckNameAsync(newName, file.Id).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.LogException("FileActions.RenameAsync: проверка занятости имени не удалась", ex);
                    check = null;
                }
                if (check == null || check.Available)
                {
                    break;
                }

                string occupiedBy;
                // The object holding the name and its path appear in the message only when the
                // user can access that object.
                if (check.Existing == null)
                {
                    occupiedBy = "";
                }
                else if (check.Existing.IsAccessible)
                {
                    occupiedBy = " объектом «" + check.Existing.Name + "» в " + check.Existing.PdmPath;
                }
                else
                {
                    occupiedBy = " объектом в проекте, к которому у вас нет доступа";
                }
                error = "Имя «" + newName + "» уже занято" + occupiedBy + ". Имена файлов в PDM уникальны во всём хранилище (регистр не различается, расширение учитывается) — введите другое имя.";
                // The suggested name has its extension removed, because currentExt is always
                // re-appended. The designation follows the new base only if it equalled the old
                // one, so a custom designation is kept. Example: base "Bracket" with designation
                // "Bracket" and suggestion "Bracket_2.sldprt" turns both into "Bracket_2".
                if (!string.IsNullOrEmpty(check.SuggestedName))
                {
                    string suggestedExt = RealExtensionOf(check.SuggestedName);
                    string suggestedBase = suggestedExt.Length == 0 ? check.SuggestedName : check.SuggestedName.Substring(0, check.SuggestedName.Length - suggestedExt.Length);
                    if (string.Equals(designation, baseName, StringComparison.Ordinal))
                    {
                        designation = suggestedBase;
                    }
                    baseName = suggestedBase;
                }
            }

            List<BomItemDto> whereUsed;
            try
            {
                whereUsed = await api.GetWhereUsedAsync(file.Id).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Без списка «где используется» ссылки сборок на файл не обновить — переименование не выполняется.
                Logger.LogException("FileActions.RenameAsync: не получен список, где используется файл", ex);
                // The server's detail text is preferred; the general exception message is used for
                // other failures.
                uiInvoke(() => MessageBox.Show("Не удалось переименовать: не получен список сборок, где используется файл — " +
                    ((ex as ApiException)?.DetailMessage ?? ex.Message), "PDM"));
                return null;
            }

            try
            {
                // null instead of an empty dictionary tells the service that no properties change.
                return await pdmService.RenameFileWithPropagationAsync(file, newName, whereUsed, properties.Count > 0 ? properties : null).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось переименовать: " + ex.DetailMessage, "PDM"));
                return null;
            }
            catch (Exception ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось переименовать: " + ex.Message, "PDM"));
                return null;
            }
        }

        /// <summary>
        /// Перемещение файла в другую папку проекта через диалог выбора папки.
        /// </summary>
        public static async Task<FileDto> MoveAsync(ApiClient api, Guid fileId, string fileName, Action<Action> uiInvoke)
        {
            // The target is set only when the picker closes with OK, so null afterwards means the
            // user cancelled.
            Guid? targetFolderId = null;
            uiInvoke(() =>
            {
                using (var picker = ProjectFolderPickerForm.ForMove(api, "файл \"" + fileName + "\"", false))
                {
                    if (picker.ShowDialog() != DialogResult.OK)
                    {
                        return;
                    }
                    targetFolderId = picker.SelectedFolderIdOrRoot;
                }
            });
            if (targetFolderId == null)
            {
                return null;
            }

            try
            {
                // The returned FileDto comes from the server; it is null here only after a cancel
                // or an error.
                return await api.MoveFileAsync(fileId, targetFolderId.Value).ConfigureAwait(false);
            }
            catch (ApiException ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось переместить файл: " + ex.DetailMessage, "PDM"));
                return null;
            }
            catch (Exception ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось переместить файл: " + ex.Message, "PDM"));
                return null;
            }
        }

        /// <summary>Check-out файла.</summary>
        public static async Task<bool> CheckoutAsync(ApiClient api, Guid fileId, string comment, Action<Action> uiInvoke)
        {
            try
            {
                // The API takes a list, so the single id is wrapped in a one-element list.
                await api.CheckoutFilesAsync(new List<Guid> { fileId }, comment).ConfigureAwait(false);
                return true;
            }
            catch (ApiException ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось выполнить check-out: " + ex.DetailMessage, "PDM"));
                return false;
            }
            catch (Exception ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось выполнить check-out: " + ex.Message, "PDM"));
                return false;
            }
        }

        /// <summary>Check-in файла: берёт идентификатор блокировки из статуса блокировки на сервере.</summary>
        public static async Task<bool> CheckinAsync(ApiClient api, Guid fileId, Action<Action> uiInvoke)
        {
            try
            {
                // The lock id is not stored on the client; it is read from the server's current
                // lock status just before check-in.
                LockStatusResponse lockStatus = await api.GetLockStatusAsync(fileId).ConfigureAwait(false);
                // An unlocked file, or a lock without an id, is reported and returns false without
                // calling check-in.
                if (!lockStatus.Locked || lockStatus.LockId == null)
                {
                    uiInvoke(() => MessageBox.Show("Файл не заблокирован", "PDM"));
                    return false;
                }

                // LockId is known not to be null at this point, so .Value is safe to use.
                await api.CheckinAsync(lockStatus.LockId.Value).ConfigureAwait(false);
                return true;
            }
            catch (ApiException ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось выполнить check-in: " + ex.DetailMessage, "PDM"));
                return false;
            }
            catch (Exception ex)
            {
                uiInvoke(() => MessageBox.Show("Не удалось выполнить check-in: " + ex.Message, "PDM"));
                return false;
            }
        }
    }
}
