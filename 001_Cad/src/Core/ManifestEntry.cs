using System;
using System.Collections.Generic;

namespace PdmAddin.Core
{
    /// <summary>Запись манифеста локального кэша: один объект PDM и его локальная копия.</summary>
    public class ManifestEntry
    {
        public Guid FileId { get; set; }
        public Guid ProjectId { get; set; }
        public Guid FolderId { get; set; }
        public string FileName { get; set; }

        /// <summary>Полный локальный путь; пустой у заглушки.</summary>
        public string LocalPath { get; set; }

        /// <summary>Версия PDM, которой соответствует локальный файл (0 — неизвестна).</summary>
        public int VersionNumber { get; set; }

        /// <summary>Файл связан с объектом PDM пользователем, а не скачан.</summary>
        public bool LinkedWithoutDownload { get; set; }
        public DateTime? LinkedAt { get; set; }

        /// <summary>Объект без содержимого (стандартное изделие, материал).</summary>
        public bool IsStub { get; set; }

        /// <summary>Отметка «ссылки уже проверены» и время изменения файла на момент отметки.</summary>
        public string HealFingerprint { get; set; }
        public DateTime? HealCheckedWriteUtc { get; set; }

        /// <summary>Свойства PDM, уже записанные в локальный файл.</summary>
        public Dictionary<string, string> AppliedProperties { get; set; }
    }
}
