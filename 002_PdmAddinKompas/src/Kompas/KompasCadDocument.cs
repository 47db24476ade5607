/*
 * Wraps one open KOMPAS-3D document behind ICadDocument and turns reads, saves, rebuilds, property
 * access and reference work into KompasAPI7 calls. Every operation relies on the KompasCadHost
 * given at construction for the application object, for clearing the error state and for reading
 * the last error. Most COM failures are logged and turned into neutral results (null, false, 0 or
 * an empty list) rather than thrown. Saves run through Run, which suppresses dialogs with
 * SilentScope. Success is then judged by what can be observed: the changed flag cleared, or the
 * file present on disk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Kompas6Constants;                        // DocumentTypeEnum
using KompasAPI7;
using PdmAddin.Core;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Один открытый документ КОМПАС-3D (Деталь/Сборка/Чертёж/Спецификация) как
    /// <see cref="ICadDocument"/>.
    /// </summary>
    internal sealed class KompasCadDocument : ICadDocument
    {
        /// <summary>
        /// Host that created this wrapper; it supplies App and the error helpers, and is handed on
        /// to the reference and derivative helpers.
        /// </summary>
        private readonly KompasCadHost _host;
        /// <summary>
        /// Never null after construction; every property and method reads it directly, with no
        /// cached values.
        /// </summary>
        private readonly IKompasDocument _doc;

        // Графы основной надписи
        private const int StampTitle = 1;
        private const int StampDesignation = 2;
        private const int StampMaterial = 3;
        /// <summary>
        /// Column numbers are not consecutive: mass comes from column 5, and column 4 is not read
        /// at all.
        /// </summary>
        private const int StampMass = 5;

        /// <summary>
        /// Only doc is checked for null; host is stored as given and is dereferenced later by Save,
        /// Run, RebuildDrawing and the reference methods.
        /// </summary>
        public KompasCadDocument(KompasCadHost host, IKompasDocument doc)
        {
            _host = host;
            _doc = doc ?? throw new ArgumentNullException("doc");
        }

        /// <summary>Нативный объект документа.</summary>
        public object Native { get { return _doc; } }

        /// <summary>Документ в нативном виде (для переработки КОМПАС).</summary>
        internal IKompasDocument Document { get { return _doc; } }

        /// <summary>Полный путь к файлу (пустая строка для несохранённого документа).</summary>
        public string Path { get { return KompasCadHost.SafePathName(_doc); } }

        /// <summary>Имя документа (<c>IKompasDocument.Name</c>); <c>null</c>, если не прочитано.</summary>
        public string Title
        {
            // Any exception from the COM property becomes null; WriteProperties and the reference
            // methods put this value into their log text.
            get
            {
                try { return _doc.Name; } catch { return null; }
            }
        }

        /// <summary>Вид документа, определённый КОМПАС.</summary>
        public CadDocKind Kind
        {
            // Not cached: each access crosses COM again, and any DocumentTypeEnum value not listed
            // falls to Other.
            get
            {
                try
                {
                    switch (_doc.DocumentType)
                    {
                        case DocumentTypeEnum.ksDocumentDrawing:       return CadDocKind.Drawing;
                        case DocumentTypeEnum.ksDocumentSpecification: return CadDocKind.Specification;
                        case DocumentTypeEnum.ksDocumentPart:          return CadDocKind.Part;
                        case DocumentTypeEnum.ksDocumentAssembly:      return CadDocKind.Assembly;
                        default:                                       return CadDocKind.Other;
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException("KompasCadDocument: не удалось определить тип документа", ex);
                    return CadDocKind.Other;
                }
            }
        }

        /// <summary>
        /// Есть ли несохранённые правки — свойство самого КОМПАС (<c>IKompasDocument.Changed</c>).
        /// </summary>
        public bool IsDirty
        {
            get
            {
                // Reads as false when the property cannot be read; Save checks this flag both
                // before and after writing.
                try { return _doc.Changed; } catch { return false; }
            }
        }

        /// <summary>Видимо ли окно документа (<c>IKompasDocument.Visible</c>).</summary>
        public bool IsVisible
        {
            get
            {
                // A failed read reports the window as hidden.
                try { return _doc.Visible; } catch { return false; }
            }
        }

        /// <summary>
        /// Сохранить документ (<c>IKompasDocument.Save</c>); успех проверяется по сбросу
        /// признака изменения.
        /// </summary>
        public bool Save(out int errorCode)
        {
            // errorCode stays 0 on success; -1 means the document has no file path yet, so there
            // is nothing for Save to write to.
            errorCode = 0;
            KompasThread.Check("Save");

            if (string.IsNullOrEmpty(Path)) { errorCode = -1; return false; }

            // Неизменённый документ помечается изменённым, чтобы Save действительно записал файл.
            if (!IsDirty)
            {
                // The cast may yield null, and then nothing is marked; a failure here is only
                // logged and the save still goes ahead.
                try { (_doc as IKompasDocument1)?.SetChanged(true); }
                catch (Exception ex) { Logger.LogException("KompasCadDocument.Save: SetChanged(true) не удался (не критично)", ex); }
            }

            // Run returns false only when KOMPAS throws a COMException, and errorCode then carries
            // its HRESULT.
            if (!Run("Save", () => _doc.Save(), out errorCode)) return false;

            // A real save clears Changed, so a flag still set counts as failure. The code is the
            // last KOMPAS error, or -1 if KOMPAS recorded none.
            if (IsDirty)
            {
                errorCode = _host.LastErrorCode(-1);
                Logger.Log("KompasCadDocument.Save: после Save документ всё ещё «изменён» — " +
                           $"считаю сохранение неудавшимся (код {errorCode}: {_host.LastErrorText()})");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Сохранить документ под заданным путём. Если документ уже живёт по этому пути,
        /// вызывается обычное Save.
        /// </summary>
        public bool SaveAs(string path, out int errorCode)
        {
            errorCode = 0;
            // An empty target path yields -1 without touching KOMPAS.
            if (string.IsNullOrEmpty(path)) { errorCode = -1; return false; }
            // The comparison ignores case and normalises the full path. A target such as
            // "c:\A\b.m3d" for a document at "C:\a\b.m3d" goes through Save with its changed-flag
            // check instead of SaveAs.
            if (KompasCadHost.SamePath(Path, path))
                return Save(out errorCode);
            // The thread check comes after the delegation because Save makes its own check.
            KompasThread.Check("SaveAs");

            if (!Run("SaveAs", () => _doc.SaveAs(path), out errorCode)) return false;

            // Файл на диске — главный признак успеха.
            if (!System.IO.File.Exists(path))
            {
                errorCode = _host.LastErrorCode(-1);
                Logger.Log("KompasCadDocument.SaveAs: исключения не было, но файла нет: " + path + " " +
                           $"(код {errorCode}: {_host.LastErrorText()})");
                return false;
            }

            // SaveAs родного формата переключает документ на новый файл
            if (!KompasCadHost.SamePath(Path, path))
                Logger.Log($"KompasCadDocument.SaveAs: файл записан, но документ остался на '{Path}', " +
                           $"а не на '{path}' — проверить поведение SaveAs для родного формата");
            return true;
        }

        // SilentScope глушит модальные диалоги КОМПАС на время операции
        private bool Run(string operation, Action action, out int errorCode)
        {
            // Only COMException is caught; other exception types go up to the caller, after
            // SilentScope has restored the message mode.
            errorCode = 0;
            using (new SilentScope(_host.App, Kompas6Constants.ksHideMessageEnum.ksHideMessageYes))
            {
                try
                {
                    // The error is cleared before the action so that the code read after it
                    // belongs to this operation alone.
                    _host.ClearError();
                    action();
                }
                catch (COMException ex)
                {
                    Logger.LogException($"KompasCadDocument.{operation}: '{Path}'", ex);
                    // An HRESULT of 0 is mapped to -1, so a failure never reports the success
                    // code.
                    errorCode = ex.ErrorCode != 0 ? ex.ErrorCode : -1;
                    return false;
                }
            }
            // A KOMPAS error without an exception is only logged; Save and SaveAs decide by the
            // changed flag or the file's presence.
            int kompasError = _host.LastErrorCode(0);
            if (kompasError != 0)
                Logger.Log($"KompasCadDocument.{operation}: KompasError {kompasError} ({_host.LastErrorText()}) — " +
                           "исключения не было, результат проверяется по факту");
            return true;
        }

        /// <summary>
        /// Перестроить документ: чертёж — через <see cref="RebuildDrawing"/>, сборка —
        /// <c>IKompasDocument3D.RebuildDocument</c>; остальные виды не перестраиваются.
        /// </summary>
        public void Rebuild()
        {
            // Kind is read afresh for each test; parts and specifications return without doing
            // anything.
            if (Kind == CadDocKind.Drawing)
            {
                RebuildDrawing();
                return;
            }
            if (Kind != CadDocKind.Assembly) return;
            KompasThread.Check("Rebuild");
            // A document that does not expose IKompasDocument3D is skipped silently; failures are
            // only logged.
            try { (_doc as IKompasDocument3D)?.RebuildDocument(); }
            catch (Exception ex) { Logger.LogException("KompasCadDocument.Rebuild не удался (не критично)", ex); }
        }

        private void RebuildDrawing()
        {
            KompasThread.Check("RebuildDrawing");

            // The flag is captured before rebuilding so that a drawing that was clean stays
            // unmarked afterwards, and the next IsDirty check does not report edits the user never
            // made.
            bool wasDirty = IsDirty;
            try
            {
                // Referenced files changed on disk are re-read before the rebuild, so the drawing
                // is rebuilt from their current state.
                _host.ReloadChangedFiles();
                using (new SilentScope(_host.App, Kompas6Constants.ksHideMessageEnum.ksHideMessageYes))
                {
                    (_doc as IKompasDocument2D1)?.RebuildDocument();
                }
                // Reset only when the drawing was clean before; existing unsaved edits keep their
                // flag.
                if (!wasDirty)
                    (_doc as IKompasDocument1)?.SetChanged(false); 
            }
            catch (Exception ex)
            {
                Logger.LogException("KompasCadDocument.RebuildDrawing не удался (не критично)", ex);
            }
        }

        /// <summary>
        /// Прочитать свойства.
        /// <para><b>3D-модели</b>: обозначение, наименование и материал верхней детали
        /// (<c>IPart7.Marking</c>/<c>Name</c>/<c>Material</c>) и масса (<c>IPart7.Mass</c> / 1000).</para>
        /// <para><b>Чертежи/спецификации</b>: свойства читаются из основной надписи первого листа.</para>
        /// </summary>
        public Dictionary<string, string> ReadProperties()
        {
            // Only keys with non-empty values are added, so a document with nothing readable
            // returns an empty dictionary.
            var result = new Dictionary<string, string>();
            KompasThread.Check("ReadProperties");

            // Drawings and specifications take their values from the title block; every other kind
            // is read from the top part.
            if (Kind == CadDocKind.Drawing || Kind == CadDocKind.Specification)
            {
                ReadStampProperties(result);
                return result;
            }

            IPart7 top = null;
            try { top = (_doc as IKompasDocument3D)?.TopPart; }
            catch (Exception ex) { Logger.LogException("ReadProperties: TopPart не прочитан", ex); }
            // Without a top part, for example when the document does not expose IKompasDocument3D,
            // the result stays empty.
            if (top == null) return result;

            // Each key is read through Put on its own, so one failing property does not stop the
            // others.
            Put(result, "Обозначение",  () => top.Marking);
            Put(result, "Наименование", () => top.Name);
            Put(result, "Материал",     () => top.Material);
            Put(result, "Масса", () =>
            {
                double mass = top.Mass;
                // The negated comparison also rejects NaN as well as zero and negative masses.
                if (!(mass > 0)) return null;
                // Example: 1234.5 becomes 1.2345, formatted as "1,2345" with the ru-RU comma; 2000
                // becomes "2". Trailing zeros are dropped and at most four decimals are kept.
                return (mass / 1000d).ToString("0.####",
                    System.Globalization.CultureInfo.GetCultureInfo("ru-RU"));
            });
            return result;
        }

        /// <summary>
        /// Записать обозначение и наименование в верхнюю деталь 3D-документа
        /// (<c>IPart7.Marking</c>/<c>Name</c>). Остальные ключи словаря здесь не записываются.
        /// Успех проверяется повторным чтением значений.
        /// </summary>
        public bool WriteProperties(IDictionary<string, string> values)
        {
            CadDocKind kind = Kind;
            // Only parts and assemblies can be written; other kinds report failure.
            if (kind != CadDocKind.Part && kind != CadDocKind.Assembly) return false;
            // Nothing to write counts as success.
            if (values == null || values.Count == 0) return true;
            KompasThread.Check("WriteProperties");

            IPart7 top = null;
            try { top = (_doc as IKompasDocument3D)?.TopPart; }
            catch (Exception ex) { Logger.LogException("WriteProperties: TopPart не прочитан", ex); }
            if (top == null) return false;

            string designation = null, name = null;
            // Keys match without regard to case, and a null value becomes "", so a present key
            // clears that field. If two keys differ only in case, the last one enumerated wins.
            foreach (var kv in values)
            {
                if (string.Equals(kv.Key, "Обозначение", StringComparison.OrdinalIgnoreCase))
                    designation = kv.Value ?? "";
                else if (string.Equals(kv.Key, "Наименование", StringComparison.OrdinalIgnoreCase))
                    name = kv.Value ?? "";
            }
            // No recognised key means the model is not touched, and the result is true.
            if (designation == null && name == null) return true;

            using (new SilentScope(_host.App, Kompas6Constants.ksHideMessageEnum.ksHideMessageYes))
            {
                try
                {
                    // Clearing first makes the error code logged after verification belong to this
                    // write.
                    _host.ClearError();
                    if (designation != null) top.Marking = designation;
                    if (name != null) top.Name = name;
                    top.Update();
                }
                catch (Exception ex)
                {
                    // The exception is not returned; the read-back below decides the result.
                    Logger.LogException("KompasCadDocument.WriteProperties: '" + Title + "'", ex);
                }
            }

            bool ok = true;
            try
            {
                // The check uses exact ordinal comparison, and a null read-back counts as "".
                // Writing "" to a field that reads back as null therefore passes.
                if (designation != null &&
                    !string.Equals(top.Marking ?? "", designation, StringComparison.Ordinal)) ok = false;
                if (name != null &&
                    !string.Equals(top.Name ?? "", name, StringComparison.Ordinal)) ok = false;
            }
            catch { ok = false; }

            if (!ok)
                Logger.Log("KompasCadDocument.WriteProperties: '" + Title + "' — значения не записались " +
                           $"(KompasError {_host.LastErrorCode(0)}: {_host.LastErrorText()})");
            return ok;
        }

        /// <summary>
        /// Свойства обозначения не достраиваются: всегда <c>false</c> — модель пересохранять не нужно.
        /// </summary>
        public bool EnsureDesignationProperties(string defaultDesignation)
        {
            // The argument is ignored; the result never asks the caller to re-save.
            return false;
        }

        /// <summary>
        /// Основная надпись чертежа/спецификации: лист 1, графы 1 (наименование), 2 (обозначение),
        /// 3 (материал), 5 (масса).
        /// </summary>
        private void ReadStampProperties(Dictionary<string, string> result)
        {
            IStamp stamp = null;
            try
            {
                // The drawing interface is tried first, then the specification interface; any
                // other document yields null sheets.
                LayoutSheets sheets = (_doc as IKompasDocument2D)?.LayoutSheets      // чертёж
                                   ?? (_doc as ISpecificationDocument)?.LayoutSheets; // спецификация
                // Without sheets the result is left unchanged.
                if (sheets == null || sheets.Count == 0) return;

                // Only the first sheet's title block is read.
                stamp = sheets[0]?.Stamp;
            }
            catch (Exception ex) { Logger.LogException("ReadProperties: основная надпись не прочитана", ex); }
            if (stamp == null) return;

            Put(result, "Обозначение",  () => StampCell(stamp, StampDesignation));
            Put(result, "Наименование", () => StampCell(stamp, StampTitle));
            Put(result, "Материал",     () => StampCell(stamp, StampMaterial));
            Put(result, "Масса",        () => StampCell(stamp, StampMass));
        }

        /// <summary>Текст графы штампа: строки одной графы сливаются через пробел.</summary>
        private static string StampCell(IStamp stamp, int columnId)
        {
            // A cell that is missing, empty or only whitespace returns null, and Put then skips
            // it.
            string text = stamp.get_Text(columnId)?.Str;
            if (string.IsNullOrWhiteSpace(text)) return null;
            // Example: "Вал\r\n  ступенчатый\r\n" becomes "Вал ступенчатый"; blank lines are
            // dropped.
            return string.Join(" ", text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                        .Select(line => line.Trim())
                                        .Where(line => line.Length > 0));
        }

        private static void Put(Dictionary<string, string> target, string key, Func<string> read)
        {
            try
            {
                // Values are trimmed, and empty results are not stored, so the key stays absent. A
                // failing reader is logged per key.
                string value = read()?.Trim();
                if (!string.IsNullOrEmpty(value)) target[key] = value;
            }
            catch (Exception ex) { Logger.LogException("ReadProperties: свойство «" + key + "» не прочитано", ex); }
        }

        /// <summary>
        /// Прямые ссылки сборки, чертежа или спецификации
        /// (<see cref="KompasComposition.DirectReferences"/>).
        /// </summary>
        public List<CadReference> GetDirectReferences()
        {
            CadDocKind kind = Kind;
            // Parts and other kinds have no references to list and get an empty list.
            if (kind != CadDocKind.Assembly && kind != CadDocKind.Drawing && kind != CadDocKind.Specification)
                return new List<CadReference>();
            KompasThread.Check("GetDirectReferences");
            try { return KompasComposition.DirectReferences(_doc, kind); }
            catch (Exception ex)
            {
                Logger.LogException("KompasCadDocument.GetDirectReferences: '" + Title + "'", ex);
                return new List<CadReference>();
            }
        }

        /// <summary>
        /// Подмена ссылки в сборке, чертеже или спецификации (<see cref="KompasReferences.Replace"/>).
        /// </summary>
        public int ReplaceReference(string oldPath, string newPath)
        {
            // Unsupported kinds and any exception both return 0.
            CadDocKind kind = Kind;
            if (kind != CadDocKind.Assembly && kind != CadDocKind.Drawing && kind != CadDocKind.Specification)
                return 0;
            KompasThread.Check("ReplaceReference");
            try { return KompasReferences.Replace(_host, _doc, kind, oldPath, newPath); }
            catch (Exception ex)
            {
                Logger.LogException($"KompasCadDocument.ReplaceReference: '{oldPath}' → '{newPath}'", ex);
                return 0;
            }
        }

        /// <summary>Замена стандартного изделия: только в сборке (<see cref="KompasReferences.ReplaceStandard"/>).</summary>
        public int ReplaceStandardPart(string standardPartName, string newPath)
        {
            if (Kind != CadDocKind.Assembly) return 0;
            KompasThread.Check("ReplaceStandardPart");
            try { return KompasReferences.ReplaceStandard(_host, _doc, standardPartName, newPath); }
            catch (Exception ex)
            {
                Logger.LogException($"KompasCadDocument.ReplaceStandardPart: «{standardPartName}» → '{newPath}'", ex);
                return 0;
            }
        }

        /// <summary>Обслуживание устаревших ссылок сборки/чертежа/спецификации (<see cref="KompasReferences.Heal"/>).</summary>
        public int HealStaleReferences(ICadReferenceHealer healer)
        {
            CadDocKind kind = Kind;
            // A null healer returns 0 before the kind check.
            if (healer == null) return 0;
            if (kind != CadDocKind.Assembly && kind != CadDocKind.Drawing && kind != CadDocKind.Specification)
                return 0;
            KompasThread.Check("HealStaleReferences");
            try { return KompasReferences.Heal(_host, _doc, kind, healer); }
            catch (Exception ex)
            {
                Logger.LogException($"KompasCadDocument.HealStaleReferences: '{Title}'", ex);
                return 0;
            }
        }

        /// <summary>Производные файлы средствами КОМПАС (<see cref="KompasDerivatives.Export"/>).</summary>
        public List<ExportedDerivative> ExportDerivatives(string pdmName, string tempDir,
                                                          DerivativeOptions options, List<string> notes)
        {
            // A substitute list created here is local, so notes added to it are not visible when
            // the caller passed null.
            notes = notes ?? new List<string>();
            try { return KompasDerivatives.Export(_host, _doc, Kind, pdmName, tempDir, options, notes); }
            catch (Exception ex)
            {
                Logger.LogException($"KompasCadDocument.ExportDerivatives: '{pdmName}'", ex);
                // On failure the exception message is appended to notes, and an empty list is
                // returned.
                notes.Add("производные не созданы: " + ex.Message);
                return new List<ExportedDerivative>();
            }
        }
    }
}
