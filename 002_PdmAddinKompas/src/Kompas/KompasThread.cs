using System;
using System.Collections.Generic;
using System.Threading;

namespace PdmAddin.Kompas
{
    /// <summary>
    /// Запоминает поток, которому принадлежит КОМПАС, и предоставляет явную
    /// проверку на границах вызовов его API.
    /// </summary>
    internal static class KompasThread
    {
        private static int _ownerThreadId; // поток, создавший приложение; пока 0 — проверка недоступна

        /// <summary>Запоминает текущий поток как поток КОМПАСа (только при первом вызове).</summary>
        public static void CaptureOwner()
        {
            // Later calls from any thread leave the first captured owner in place.
            if (_ownerThreadId == 0)
            {
                _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
            }
        }

        /// <summary>
        /// Граница вызова в API КОМПАСа: если мы не в потоке КОМПАСа —
        /// фиксируем это в журнале. Вызов не прерываем.
        /// </summary>
        public static void Check(string operation)
        {
            int current = Thread.CurrentThread.ManagedThreadId;
            // Until CaptureOwner runs, every call passes silently, and mismatches from that period
            // are never reported.
            if (_ownerThreadId == 0 || current == _ownerThreadId)
            {
                return;
            }
            lock (Reported)
            {
                // Add returns false for a name already logged, so each operation is reported once
                // per process, whichever thread repeats it.
                if (!Reported.Add(operation))
                {
                    return; // по одной записи на операцию — журнал должен оставаться читаемым
                }
            }
            // Logged outside the lock; the caller continues either way.
            Core.Logger.Log(
                $"KompasThread: '{operation}' вызван из потока {current} " +
                $"({Thread.CurrentThread.GetApartmentState()}), " +
                $"поток КОМПАС — {_ownerThreadId}. Это ожидаемо после await; " +
                "если рядом в журнале COMException/RPC_E_WRONG_THREAD — смотреть сюда.");
        }

        private static readonly HashSet<string> Reported = new HashSet<string>();
    }
}
