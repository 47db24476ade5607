using System;
using System.Collections.Generic;
using PdmAddin.Api;

namespace PdmAddin.Core
{
    /// <summary>Какие производные файлы создавать вместе с версией.</summary>
    public class DerivativeOptions
    {
        /// <summary>Правила и справочник производных с сервера.</summary>
        public DerivativeRulesDto Rules { get; set; }

        /// <summary>Разрешить измерения в eDrawings.</summary>
        public bool EDrawingMeasure { get; set; }

        /// <summary>Коды производных из справочника, которые нужно создать.</summary>
        public ICollection<string> Kinds { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public bool IsEmpty => Rules == null || Kinds.Count == 0;

        /// <summary>
        /// Производные по умолчанию для типа документа: коды, которые правила сервера задают
        /// для этого типа и которые применимы к нему в данном CAD.
        /// </summary>
        public static DerivativeOptions FromRules(DerivativeRulesDto rules, string docType, string cadCode)
        {
            var options = new DerivativeOptions();
            if (rules == null || docType == null) return options;
            options.Rules = rules;
            options.EDrawingMeasure = rules.Option("edrawing_measure", true);
            foreach (string code in rules.CodesFor(docType))
            {
                DerivativeTypeDto d = rules.Type(code);
                if (d == null || d.AppliesTo(docType, cadCode))
                    options.Kinds.Add(code);
            }
            return options;
        }
    }
}
