/*
 * Appends timestamped lines to addin.log under LocalApplicationData\PdmAddin, prefixed with
 * [Source] when Source is set. Each call creates the folder if needed, then opens, appends to and
 * closes the file. All failures are swallowed, so logging never throws to callers.
 */
using System;
using System.IO;

namespace PdmAddin.Core
{
    //  Логгер надстройки: %LOCALAPPDATA%\PdmAddin\addin.log.
    public static class Logger
    {
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PdmAddin", "addin.log");

        /// <summary>
        /// Префикс строки лога: по нему видно, какой процесс писал.
        /// </summary>
        public static string Source { get; set; }

        private static string Prefix => string.IsNullOrEmpty(Source) ? "" : "[" + Source + "] ";

        public static void LogException(string context, Exception ex)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                // The exception goes in through ToString, so its type, message and stack follow
                // the context line, then a blank line.
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Prefix}{context}\n{ex}\n\n");
            }
            catch { }
        }

        public static void Log(string message)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath,
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {Prefix}{message}\n");
            }
            catch { }
        }
    }
}
