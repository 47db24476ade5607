using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace PdmAddin.Core
{
    //  Сравнение имён «как Windows»: «вал10» идёт ПОСЛЕ «вал2», а не перед
    //  ним. StrCmpLogicalW — та же логика, что у проводника Windows.
    //  Без нативной библиотеки — сравнение по текущей культуре без учёта регистра;
    //  при равенстве порядок добирается сравнением Ordinal.
    public static class NameComparer
    {
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
        private static extern int StrCmpLogicalW(string x, string y);

        /// <summary>
        /// Cleared after the first failed load, so later calls go straight to the fallback.
        /// </summary>
        private static bool _useNative = true;

        public static int Compare(string a, string b)
        {
            // Null sorts before any string. A logical tie falls back to ordinal, so only identical
            // strings compare equal and names differing only in case keep a fixed order.
            if (ReferenceEquals(a, b)) return 0;
            if (a == null) return -1;
            if (b == null) return 1;
            int logical = CompareLogical(a, b);
            return logical != 0 ? logical : string.Compare(a, b, StringComparison.Ordinal);
        }

        private static int CompareLogical(string a, string b)
        {
            if (_useNative)
            {
                try { return StrCmpLogicalW(a, b); }
                catch (DllNotFoundException) { _useNative = false; }
                catch (EntryPointNotFoundException) { _useNative = false; }
            }
            // Here digits are compared one by one, so "вал10" sorts before "вал2".
            return string.Compare(a, b, StringComparison.CurrentCultureIgnoreCase);
        }

        private sealed class StringComparerImpl : IComparer<string>
        {
            public int Compare(string x, string y) => NameComparer.Compare(x, y);
        }

        public static IComparer<string> Comparer { get; } = new StringComparerImpl();
    }
}
