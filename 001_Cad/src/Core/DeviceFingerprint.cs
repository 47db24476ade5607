/*
 * Builds the device identifier once and caches it: the SHA-256 of machine name, user domain and
 * user name joined by "|", cut to its first 16 bytes. If building it fails, an empty string is
 * cached, so the attempt is not repeated.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace PdmAddin.Core
{
    /// <summary>Устойчивый идентификатор рабочего места для заголовка X-PDM-Device при входе.</summary>
    public static class DeviceFingerprint
    {
        private static string _value;

        public static string HeaderValue
        {
            get
            {
                if (_value != null) return _value;
                try
                {
                    string source = Environment.MachineName + "|" + Environment.UserDomainName + "|" + Environment.UserName;
                    // BitConverter.ToString produces dash-separated hex pairs. The dashes are
                    // removed and the text lowercased, so 16 bytes become 32 hex characters.
                    using (var sha = SHA256.Create())
                        _value = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(source)), 0, 16)
                            .Replace("-", "").ToLowerInvariant();
                }
                catch (Exception ex)
                {
                    Logger.LogException("DeviceFingerprint: не удалось получить данные рабочего места", ex);
                    _value = "";
                }
                return _value;
            }
        }
    }
}
