/*
 * Reads an appSettings value from the configuration file located by the given assembly's path
 * rather than by the host process. Blank values and any read failure return the default, and
 * failures are logged.
 */
using System;
using System.Configuration;
using System.Reflection;

namespace PdmAddin.Core
{
    /// <summary>Настройки надстройки из её собственного файла &lt;сборка&gt;.dll.config (appSettings).</summary>
    public static class AddinConfig
    {
        public static string Read(Assembly asm, string key, string defaultValue)
        {
            try
            {
                var config = ConfigurationManager.OpenExeConfiguration(asm.Location);
                var value = config.AppSettings.Settings[key]?.Value;
                // Non-blank values are returned trimmed.
                return string.IsNullOrWhiteSpace(value) ? defaultValue : value.Trim();
            }
            catch (Exception ex)
            {
                Logger.LogException("AddinConfig: настройка '" + key + "' не прочитана", ex);
                return defaultValue;
            }
        }
    }
}
