using System;
using System.Collections.Generic;

namespace PdmAddin.Core
{
    /// <summary>
    /// Одна строка диалога «Что сохранить в PDM».
    /// </summary>
    public class SaveCandidate
    {
        /// <summary>
        /// Node must be set before any flag or text is read. IsRoot, IsStub, StateText and most
        /// conditions use it without a null check.
        /// </summary>
        public DependencyNode Node { get; set; }

        /// <summary>Запись манифеста, если деталь уже связана с файлом в PDM.</summary>
        public ManifestEntry Manifest { get; set; }

        /// <summary>Что пришло из PDM (заполняется через batch-info), если связь есть.</summary>
        public PdmAddin.Api.FileBatchInfoDto PdmInfo { get; set; }

        /// <summary>Что сказал PDM про имя КОНКРЕТНО этого файла —
        /// заполняется одной пачкой, а не per file.
        /// null — проверка не удалась (сеть и т.п.).</summary>
        public PdmAddin.Api.NameCheckResultDto NameCheck { get; set; }

        /// <summary>Имя совпало с другой строкой этого же списка —
        /// две детали с одинаковым именем не могут обе стать объектом.</summary>
        public bool DuplicateNameInBatch { get; set; }

        public bool Selected { get; set; }

        /// <summary>Какие производные записать.</summary>
        public DerivativeOptions Derivatives { get; set; }

        /// <summary>Назначения: для нового без PDM-привязки — куда класть.</summary>
        public Guid? TargetProjectId { get; set; }
        public Guid? TargetFolderId { get; set; }
        public string TargetPdmPath { get; set; }

        /// <summary>Деталь ещё не в PDM (нет batch-info).</summary>
        public bool IsNew
        {
            // This means only that there is no batch-info. A row with a manifest whose PDM record
            // is gone is also new (see StaleManifest).
            get { return PdmInfo == null; }
        }

        /// <summary>Манифест есть, а в PDM записи уже нет
        /// (файл удалили в PDM) — будет создан заново.</summary>
        public bool StaleManifest
        {
            // StaleManifest implies IsNew, so every check that requires IsNew also applies to
            // stale rows.
            get { return PdmInfo == null && Manifest != null; }
        }

        /// <summary>Связь установлена вручную (файл не из PDM).</summary>
        public bool LinkedWithoutDownload
        {
            get { return Manifest != null && Manifest.LinkedWithoutDownload; }
        }

        /// <summary>Новая деталь без связи в PDM, имя совпало с уже занятой
        /// ЗАПИСЬЮ, и эта запись доступна — диалог предложит привязаться
        /// к существующей вместо создания.</summary>
        public bool CanLinkToExisting
        {
            get
            {
                // ReplacesStub excludes linking. A name taken by a stub offers replacement instead
                // of linking to the existing record.
                return IsNew && !Node.IsVirtual && !IsStub && !ReplacesStub
                    && NameTakenBy != null && NameTakenBy.IsAccessible;
            }
        }

        public bool IsRoot
        {
            get { return Node.IsRoot; }
        }

        public bool IsStub
        {
            get { return Node.IsStub; }
        }

        /// <summary>Заглушка с тем же обозначением уже есть в PDM — диалог
        /// предложит заменить её новым файлом вместо добавления второй записи рядом.</summary>
        public PdmAddin.Api.ExistingFileBriefDto StubMatch { get; set; }

        public bool CanAdoptStub
        {
            get
            {
                // Matching here is by StubMatch (designation), not by the name check. It gives way
                // to ReplacesStub when both would apply.
                return IsNew && !IsStub && !Node.IsVirtual && !ReplacesStub
                    && StubMatch != null && StubMatch.IsStub && StubMatch.IsAccessible;
            }
        }

        /// <summary>Новый файл под именем, которое уже занято заглушкой.
        /// Дубль в этом же списке — нет: там одной заглушке пообещают два
        /// разных файла.</summary>
        public bool ReplacesStub
        {
            get
            {
                // A duplicate in the batch blocks replacement, because two rows would claim one
                // stub. Such rows fall into HasNameConflict instead.
                return IsNew && !Node.IsVirtual && !IsStub && !DuplicateNameInBatch
                    && NameTakenBy != null && NameTakenBy.IsStub;
            }
        }

        public bool StubExistsInPdm
        {
            // A null NameCheck (the check failed) counts as not yet in PDM.
            get { return IsStub && NameCheck != null && !NameCheck.Available; }
        }

        /// <summary>Новая деталь без выбранной целевой папки — нельзя сохранять.</summary>
        public bool NeedsTargetFolder
        {
            // Virtual nodes and stubs need no folder. An empty TargetPdmPath puts a stub next to
            // the root document.
            get { return IsNew && !Node.IsVirtual && !IsStub && !TargetFolderId.HasValue; }
        }

        /// <summary>Имя новой детали занято — либо другой строкой списка,
        /// либо тем же именем уже есть в PDM. Заглушка и замена заглушки —
        /// исключение.</summary>
        public bool HasNameConflict
        {
            get
            {
                // When NameCheck is null, only DuplicateNameInBatch can produce a conflict.
                return IsNew && !Node.IsVirtual && !IsStub && !ReplacesStub
                    && (DuplicateNameInBatch
                        || (NameCheck != null && !NameCheck.Available));
            }
        }

        public PdmAddin.Api.ExistingFileBriefDto NameTakenBy
        {
            get { return NameCheck == null ? null : NameCheck.Existing; }
        }

        /// <summary>Свободный вариант имени из ответа сервера — null,
        /// когда готового варианта нет.</summary>
        public string SuggestedName
        {
            get { return NameCheck == null ? null : NameCheck.SuggestedName; }
        }

        /// <summary>Файл заблокирован на check-out не текущим пользователем.</summary>
        public bool LockedByOther(Guid? currentUserId)
        {
            // A locked file with a null currentUserId counts as locked by someone else, because
            // LockedByMe returns false without an id.
            return PdmInfo != null && PdmInfo.Locked
                && !(LockedByMe(currentUserId));
        }

        public bool LockedByMe(Guid? currentUserId)
        {
            if (PdmInfo == null || !PdmInfo.Locked || !currentUserId.HasValue) return false;
            return PdmInfo.LockedBy == currentUserId.Value;
        }

        // ── Тексты для таблицы ───────────────────────────────────────────────

        public string StateText
        {
            get
            {
                // The order of the checks sets label priority. Virtual comes first, then stub,
                // conflict, stale, stub replacement, adoption, new, and finally the states of
                // files already in PDM.
                if (Node.IsVirtual) return "виртуальный (внутри сборки)";
                if (IsStub)
                {
                    if (!IsNew) return "стандартное изделие (в PDM, без файла)";
                    return StubExistsInPdm
                        ? "стандартное изделие (уже в PDM)"
                        : "стандартное изделие (будет заведено без файла)";
                }
                // Занятое имя — перекрывает даже пометку про удалённую запись.
                if (HasNameConflict) return "имя занято в PDM";
                if (StaleManifest) return "удалён из PDM — будет создан заново";
                // ПЕРЕД IsNew: иначе замена заглушки показалась бы просто «новой».
                if (ReplacesStub) return "новый (заменит заглушку, связи сохранятся)";
                // This is also checked before IsNew, so adoptable rows do not show up as plain
                // new.
                if (CanAdoptStub) return "новый (в PDM есть заглушка с тем же обозначением)";
                if (IsNew) return "новый (ещё не в PDM)";
                if (LinkedWithoutDownload) return "связан вручную (файл не из PDM)";
                // A null IsDirty counts as not modified.
                if (Node.IsDirty.GetValueOrDefault()) return "изменён (не сохранён на диск)";
                if (Node.AddedFromCache && Node.Doc == null)
                    return "чертёж из кэша (откроется при сохранении)";
                if (Node.Doc == null) return "не загружен (облегчённый)";
                // This comes after the load checks, so an unloaded outdated file is shown as
                // unloaded.
                if (IsOutdated) return "локальная копия старее PDM";
                return "без изменений";
            }
        }

        /// <summary>Чем занято имя новой детали (текст для строки).</summary>
        public string NameConflictText
        {
            get
            {
                if (!HasNameConflict) return null;
                if (DuplicateNameInBatch) return "имя совпадает с другой строкой этого же списка";
                if (NameTakenBy == null) return "имя занято в PDM";
                // A record with no content has no version number to show, so it gets its own text.
                if (!NameTakenBy.HasContent)
                    return "занято записью без единой версии в " + NameTakenBy.PdmPath
                        + " (похоже на след прерванной загрузки)";
                return "занято объектом «" + NameTakenBy.Name
                    + "» (версия " + (NameTakenBy.CurrentVersionNumber?.ToString() ?? "—")
                    + ") в " + NameTakenBy.PdmPath;
            }
        }

        public bool IsOutdated
        {
            get
            {
                // A manifest version of 0 or less never counts as outdated. For example, local 3
                // against PDM 5 is outdated, while 5 against 5 is not.
                return PdmInfo != null && PdmInfo.CurrentVersionNumber.HasValue
                    && Manifest != null && Manifest.VersionNumber > 0
                    && Manifest.VersionNumber < PdmInfo.CurrentVersionNumber.Value;
            }
        }

        public string LockText(Guid? currentUserId)
        {
            if (PdmInfo == null) return "—";
            if (!PdmInfo.Locked) return "свободен";
            if (LockedByMe(currentUserId))
                return "check-out: вы";
            return "check-out: " + (PdmInfo.LockedByUsername ?? "другой пользователь");
        }

        public string StatusText
        {
            get { return PdmInfo == null ? "—" : (PdmInfo.Status ?? "—"); }
        }

        public string VersionText
        {
            get
            {
                string pdm = PdmInfo != null && PdmInfo.CurrentVersionNumber.HasValue
                    ? "v" + PdmInfo.CurrentVersionNumber.Value : "—";
                // For example, manifest 2, PDM 4 and a manual link give "лок. v2* / PDM v4".
                string local = Manifest != null && Manifest.VersionNumber > 0
                    ? "v" + Manifest.VersionNumber : "—";
                // Суффикс «связан вручную» виден прямо в колонке версии.
                if (LinkedWithoutDownload) local += "*";
                return "лок. " + local + " / PDM " + pdm;
            }
        }

        public string PdmModifiedText
        {
            get
            {
                if (PdmInfo == null) return "—";
                // The current version's time is preferred, with UpdatedAt used only when it is
                // null. This value is converted to local time, but LocalModifiedAt is formatted as
                // stored.
                var ts = (PdmInfo.CurrentVersionCreatedAt ?? PdmInfo.UpdatedAt).ToLocalTime();
                return ts.ToString("dd.MM.yyyy HH:mm");
            }
        }

        public string LocalModifiedText
        {
            get
            {
                return Node.LocalModifiedAt.HasValue
                    ? Node.LocalModifiedAt.Value.ToString("dd.MM.yyyy HH:mm") : "—";
            }
        }

        public string PdmPathText
        {
            get
            {
                // Занятое имя показывается и в колонке пути.
                if (HasNameConflict) return NameConflictText;
                // A file already in PDM shows its real path ahead of any stub or target text.
                if (PdmInfo != null) return PdmInfo.PdmPath;
                // ПЕРЕД IsStub-веткой: новый файл займёт запись заглушки.
                if (ReplacesStub)
                {
                    return !string.IsNullOrEmpty(TargetPdmPath)
                        ? TargetPdmPath + "  (заменит заглушку)"
                        : "(папка не выбрана) — заменит заглушку";
                }
                if (IsStub)
                {
                    if (StubExistsInPdm)
                    {
                        // The path appears only when the taking record is accessible; otherwise
                        // only the marker is shown.
                        var taken = NameTakenBy != null && NameTakenBy.IsAccessible;
                        return taken ? NameTakenBy.PdmPath + "  (уже в PDM)"
                            : "(уже в PDM)";
                    }
                    return !string.IsNullOrEmpty(TargetPdmPath)
                        ? TargetPdmPath + "  (будет создан)"
                        : "(рядом с корневым документом)";
                }
                if (!string.IsNullOrEmpty(TargetPdmPath)) return TargetPdmPath + "  (будет создан)";
                return "(папка не выбрана)";
            }
        }
    }
}
