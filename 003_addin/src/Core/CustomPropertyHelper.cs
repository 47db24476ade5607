/*
 * Reads and writes custom properties of a SolidWorks model through its ICustomPropertyManager.
 * Reading can target any configuration name, but every write and delete goes to the manager
 * obtained with an empty name. SetProperty is the shared write path: it tries Add3, falls back to
 * delete-and-add, and confirms by re-reading the raw value, so a true result means the string is
 * actually stored. SetGroupProperty and MergeCaseDuplicates build on it: they use Variants to find
 * names that differ from a canonical one only in case, and remove the exact-case duplicate through
 * DeleteCanonicalDuplicate only after a confirmed write.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

namespace PdmAddin.Core
{
    public static class CustomPropertyHelper
    {
        /// <summary>
        /// Считывает все кастомные свойства модели.
        /// Возвращает словарь: имя свойства → значение (уже разрешённое, без ссылок $PRP).
        /// </summary>
        public static Dictionary<string, string> ReadProperties(
            IModelDoc2 modelDoc,
            string configurationName = "")
        {
            var result = new Dictionary<string, string>();
            // The property manager is taken per configuration; a null manager yields an empty
            // dictionary instead of an exception.
            ICustomPropertyManager propMgr = modelDoc.Extension[configurationName];
            if (propMgr == null) return result;

            object propNames  = null;
            object propTypes  = null;
            object propVals   = null;
            object resolvedVals = null;
            object propLinks = null;

            // GetAll3 fills parallel arrays by reference; only the names, raw values and resolved
            // values are used, and the types and link flags are ignored.
            propMgr.GetAll3(ref propNames, ref propTypes, ref propVals,
                            ref resolvedVals, ref propLinks);

            string[] names   = propNames as string[];
            string[] rawVals = propVals  as string[];
            string[] resVals = resolvedVals as string[];

            // Without a names array there is nothing to index, so the result stays empty even if
            // value arrays came back.
            if (names == null) return result;

            for (int i = 0; i < names.Length; i++)
            {
                // Each value array is bounds-checked separately, so a shorter or missing array
                // gives null for that index instead of throwing.
                string resolved = (resVals != null && i < resVals.Length) ? resVals[i] : null;
                string raw      = (rawVals != null && i < rawVals.Length) ? rawVals[i] : null;

                // The resolved value wins unless it is empty; then the raw value is used, then an
                // empty string. Example: resolved "" with raw "abc" stores "abc". A repeated name
                // overwrites the earlier entry, and keys are case-sensitive because the dictionary
                // uses the default comparer.
                result[names[i]] = string.IsNullOrEmpty(resolved) ? (raw ?? string.Empty) : resolved;
            }

            return result;
        }

        /// <summary>
        /// Устанавливает (или перезаписывает) кастомное свойство в модели.
        /// Возвращает true, только когда в модели действительно оказалась запрошенная
        /// строка. Сначала идёт Add3 с replace, при неудаче — удаление и повторная
        /// попытка; в конце значение перечитывается.
        /// </summary>
        public static bool SetProperty(IModelDoc2 modelDoc, string name, string value)
        {
            try
            {
                ICustomPropertyManager propMgr = modelDoc.Extension[""];
                if (propMgr == null) return false;

                // The first attempt replaces an existing value in place; a null value is written
                // as an empty string.
                int added = propMgr.Add3(name, (int)swCustomInfoType_e.swCustomInfoText,
                                         value ?? "", (int)swCustomPropertyAddOption_e.swCustomPropertyReplaceValue);
                // Any result other than AddedOrChanged triggers the fallback: the property is
                // deleted and added again with the delete-and-add option. The second result is
                // kept only for the log message.
                if (added != (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged)
                {
                    propMgr.Delete2(name);
                    added = propMgr.Add3(name, (int)swCustomInfoType_e.swCustomInfoText,
                                         value ?? "", (int)swCustomPropertyAddOption_e.swCustomPropertyDeleteAndAdd);
                }

                string resolved, rawValue;
                bool wasRes, linkToProperty;
                // The value is re-read with the cache bypassed (second argument false), so the
                // comparison sees what the manager now holds.
                propMgr.Get6(name, false, out rawValue, out resolved, out wasRes, out linkToProperty);

                // Success is an ordinal compare of the raw, unresolved text with the requested
                // value, with null counting as empty; Add3's return code does not decide the
                // result.
                bool stored = string.Equals(rawValue ?? "", value ?? "", StringComparison.Ordinal);
                if (!stored)
                    Logger.Log(string.Format(
                        "CustomPropertyHelper.SetProperty: «{0}» = «{1}» не записано (Add3={2}, сейчас «{3}»)",
                        name, value, added, rawValue));
                return stored;
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as a failed write; nothing is rethrown.
                Logger.LogException("CustomPropertyHelper.SetProperty: «" + name + "» не записано", ex);
                return false;
            }
        }

        /// <summary>
        /// Записывает свойство группы в существующий вариант написания имени.
        /// Имена свойств сравниваются без учёта регистра: первый найденный
        /// неканонический вариант становится целевым, дубликат с каноническим
        /// именем после успешной записи удаляется.
        /// </summary>
        public static bool SetGroupProperty(IModelDoc2 modelDoc, string canonical, string value)
        {
            try
            {
                ICustomPropertyManager propMgr = modelDoc.Extension[""];
                if (propMgr == null) return false;

                // Collects every existing name equal to the canonical one ignoring case, in the
                // order GetNames returns them.
                List<string> variants = Variants(propMgr, canonical);
                // The target is the first differently-cased variant, else the exact canonical name
                // if present, else the canonical name as a new property. Example: canonical
                // "Group" with model names "GROUP" and "Group" writes to "GROUP".
                string target = variants.FirstOrDefault(v => !string.Equals(v, canonical, StringComparison.Ordinal))
                             ?? variants.FirstOrDefault()
                             ?? canonical;

                bool written = SetProperty(modelDoc, target, value);
                // The exact-case duplicate is removed only after a confirmed write, so a failed
                // write leaves both spellings untouched; in the example above, "Group" is deleted
                // afterwards.
                if (written) DeleteCanonicalDuplicate(propMgr, variants, target, canonical);
                return written;
            }
            catch (Exception ex)
            {
                Logger.LogException("CustomPropertyHelper.SetGroupProperty: «" + canonical + "»", ex);
                return false;
            }
        }

        /// <summary>
        /// Сводит в модели варианты написания группового свойства, различающиеся
        /// регистром: значение канонического варианта записывается в первый
        /// неканонический, канонический дубль затем удаляется.
        /// </summary>
        public static bool MergeCaseDuplicates(IModelDoc2 modelDoc, string canonical)
        {
            try
            {
                ICustomPropertyManager propMgr = modelDoc.Extension[""];
                if (propMgr == null) return false;

                List<string> variants = Variants(propMgr, canonical);
                // Merging needs both the exact canonical name and at least one other spelling;
                // otherwise it returns false without changes.
                if (variants.Count < 2 || !variants.Contains(canonical)) return false;

                string target = variants.First(v => !string.Equals(v, canonical, StringComparison.Ordinal));
                string value, resolved;
                bool wasRes, linkToProperty;
                // The canonical raw value is read uncached and copied as-is, so an unresolved
                // expression is carried over rather than its evaluated result.
                propMgr.Get6(canonical, false, out value, out resolved, out wasRes, out linkToProperty);

                // On a failed copy the method stops before deleting, so the canonical value is not
                // lost.
                if (!SetProperty(modelDoc, target, value ?? "")) return false;
                DeleteCanonicalDuplicate(propMgr, variants, target, canonical);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException("CustomPropertyHelper.MergeCaseDuplicates: «" + canonical + "»", ex);
                return false;
            }
        }

        /// <summary>Имена модели без учёта регистра, совпадающие с каноническим.</summary>
        private static List<string> Variants(ICustomPropertyManager propMgr, string canonical)
        {
            object names = propMgr.GetNames();
            var res = new List<string>();
            string[] arr = names as string[];
            if (arr != null)
                res.AddRange(arr.Where(n => string.Equals(n, canonical, StringComparison.OrdinalIgnoreCase)));
            return res;
        }

        private static void DeleteCanonicalDuplicate(ICustomPropertyManager propMgr, List<string> variants,
                                                     string target, string canonical)
        {
            foreach (string v in variants)
            {
                // The target has just been written, so it is never deleted here.
                if (string.Equals(v, target, StringComparison.Ordinal)) continue;
                // Only the exact canonical spelling is deleted; any further casing variant besides
                // the target is only logged and stays in the model.
                if (string.Equals(v, canonical, StringComparison.Ordinal))
                {
                    // Delete2's return code is logged, not checked.
                    int deleted = propMgr.Delete2(v);
                    Logger.Log(string.Format(
                        "CustomPropertyHelper: дубль «{0}» рядом с «{1}» удалён (Delete2={2})", v, target, deleted));
                }
                else
                {
                    Logger.Log("CustomPropertyHelper: в модели есть ещё вариант «" + v
                        + "» рядом с «" + target + "» — оставлен");
                }
            }
        }

        /// <summary>
        /// Добавляет свойство с заданным значением, только если в модели нет свойства
        /// с таким именем (без учёта регистра). Существующее свойство не трогается.
        /// </summary>
        public static bool AddIfMissing(IModelDoc2 modelDoc, string name, string value)
        {
            try
            {
                ICustomPropertyManager propMgr = modelDoc.Extension[""];
                if (propMgr == null) return false;

                object names = propMgr.GetNames();
                string[] arr = names as string[];
                // The existence check ignores case, so a property spelled differently still counts
                // as present. The method returns false both here and when Add3 fails, so false
                // does not distinguish the two cases.
                if (arr != null && arr.Any(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) return false;

                // OnlyIfNew adds a guard at the manager level; success is recognised only by the
                // AddedOrChanged result.
                int result = propMgr.Add3(name, (int)swCustomInfoType_e.swCustomInfoText,
                                          value ?? "", (int)swCustomPropertyAddOption_e.swCustomPropertyOnlyIfNew);
                bool added = result == (int)swCustomInfoAddResult_e.swCustomInfoAddResult_AddedOrChanged;
                Logger.Log(added
                    ? "CustomPropertyHelper: в модели не было свойства «" + name + "» — добавлено со значением «" + value + "»"
                    : string.Format("CustomPropertyHelper: свойство «{0}» добавить не удалось (Add3={1})", name, result));
                return added;
            }
            catch (Exception ex)
            {
                Logger.LogException("CustomPropertyHelper.AddIfMissing: «" + name + "»", ex);
                return false;
            }
        }
    }
}
