/*
 * Keeps one RSA key pair per user on disk and uses it to encrypt strings to Base64 and decrypt
 * them back. The constructor loads the saved pair or, if none can be read, stores the key freshly
 * generated by the provider. On Windows the saved pair is protected with DPAPI for the current
 * user; on Mac Catalyst it is raw JSON limited to its owner. On any other platform nothing is read
 * or written, so each instance works with a new key. Encrypt and Decrypt load the public or
 * private XML into the one provider before each use and return empty strings when no pair is
 * loaded.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using BrivaVo.Common.Utility;

namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions
{
    /// <summary>
    /// RSA Encryption Library.
    /// </summary>
    internal class RSACryptoServiceManager
    {
        /// <summary>
        /// Sits in the same per-user folder that CacheFolderPath names; the writers create that
        /// folder when it is missing.
        /// </summary>
        public static readonly string CacheFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/.rsacache.bin");
        public static readonly string CacheFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect");
        /// <summary>
        /// Static, so every instance in the process serializes its file reads and writes on one
        /// lock.
        /// </summary>
        private static readonly object FileLock = new object();
        private readonly RSACryptoServiceProvider? _provider;
        /// <summary>
        /// Null means no key pair is available; Encrypt, Decrypt and Available all check it.
        /// </summary>
        private RSACryptKeyCache? _cache;

        public class RSACryptKeyCache
        {
            [JsonProperty("private_key")]
            public string PrivateKey { get; set; } = string.Empty;

            [JsonProperty("public_key")]
            public string PublicKey { get; set; } = string.Empty;
        }

        public RSACryptoServiceManager()
        {
            _provider = new();
            Initialize();
        }

        private void Initialize()
        {
            GetCache();
            if (_cache != null)
            {
                return;
            };

            // Exports the provider's newly generated key twice: with private parameters for
            // decryption and without them for encryption.
            _cache = new RSACryptKeyCache
            {
                PrivateKey = _provider.ToXmlString(true),
                PublicKey = _provider.ToXmlString(false)
            };
            PutCache();
        }

        public string Encrypt(string s)
        {
            if (_cache == null)
            {
                return string.Empty;
            }

            // The provider's key is replaced before each call, so Encrypt and Decrypt can run on
            // the same instance in turn.
            _provider.FromXmlString(_cache.PublicKey);

            // Unicode to UTF-8 byte array.
            var buf = Encoding.UTF8.GetBytes(s);
            // false selects PKCS#1 v1.5 padding, which caps input at the key size minus 11 bytes;
            // with a 1024-bit key that is 128 − 11 = 117 UTF-8 bytes, and longer input throws.
            buf = _provider.Encrypt(buf, false);

            return Convert.ToBase64String(buf);
        }

        public string Decrypt(string s)
        {
            if (_cache == null)
            {
                return string.Empty;
            }

            _provider.FromXmlString(_cache.PrivateKey);

            var buf = Convert.FromBase64String(s);
            // Input must be Base64 produced by Encrypt under the same key pair. Malformed Base64
            // or a mismatched key throws to the caller.
            buf = _provider.Decrypt(buf, false);

            return Encoding.UTF8.GetString(buf);
        }

        public bool Available()
        {
            return _provider != null
                && _cache != null;
        }

        private void GetCache()
        {
            var json = string.Empty;
            if (OperatingSystem.IsWindows())
            {
                json = ReadRSACacheWindows();
            }
            else if (OperatingSystem.IsMacCatalyst())
            {
                json = ReadRSACacheMacCatalyst();
            }
            

            // The readers swallow their own errors, so a missing, unreadable or undecryptable file
            // also ends up here; Initialize then makes a new pair and overwrites the file.
            if (string.IsNullOrEmpty(json))
            {
                _cache = null;
                return;
            }

            _cache = JsonParser.FromObject<RSACryptKeyCache>(json);
        }

        private void PutCache()
        {
            var json = JsonConvert.SerializeObject(_cache);

            if (OperatingSystem.IsWindows())
            {
                WriteRSACacheWindows(json);
            }
            else if (OperatingSystem.IsMacCatalyst())
            {
                WriteRSACacheMacCatalyst(json);
            }
        }

        /// <summary>
        /// Read the RSA cache file.
        /// </summary>
        [SupportedOSPlatform("windows")]
        static string ReadRSACacheWindows()
        {
            lock (FileLock)
            {
                byte[]? decrypted = null;
                try
                {
                    // DPAPI with CurrentUser scope means only the same Windows user can unprotect
                    // the file.
                    decrypted = File.Exists(CacheFilePath) ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser) : null;
                }
                catch
                {
                    // Intentionally left blank.
                }

                return (decrypted != null) ? Encoding.UTF8.GetString(decrypted) : string.Empty;
            }
        }

        /// <summary>
        /// Write to the RSA cache file.
        /// </summary>
        [SupportedOSPlatform("windows")]
        static void WriteRSACacheWindows(string cacheString)
        {
            var b = Encoding.UTF8.GetBytes(cacheString);

            lock (FileLock)
            {
                if (!Directory.Exists(CacheFolderPath))
                {
                    Directory.CreateDirectory(CacheFolderPath);
                }

                // Replaces the whole file with the DPAPI-protected JSON.
                File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(b, null, DataProtectionScope.CurrentUser));
            }
        }



         /// <summary>
        /// Read the RSA cache file.
        /// </summary>
         [SupportedOSPlatform("MacCatalyst")]
        static string ReadRSACacheMacCatalyst()
        {
            lock (FileLock)
            {
                byte[]? decData = null;
                try
                {
                    // On Mac Catalyst the key pair is stored as UTF-8 JSON that only its owner may
                    // read.
                    decData = File.Exists(CacheFilePath) ? File.ReadAllBytes(CacheFilePath) : null;
                }
                catch
                {
                    // Intentionally left blank.
                }

                return (decData != null) ? Encoding.UTF8.GetString(decData) : string.Empty;
            }
        }

        /// <summary>
        /// Write to the RSA cache file.
        /// </summary>
        [SupportedOSPlatform("MacCatalyst")]
        static void WriteRSACacheMacCatalyst(string cacheString)
        {
            var b = Encoding.UTF8.GetBytes(cacheString);

            lock (FileLock)
            {
                if (!Directory.Exists(CacheFolderPath))
                {
                    Directory.CreateDirectory(CacheFolderPath);
                }

                // The file is written first and then set to owner read and write only (0600).
                File.WriteAllBytes(CacheFilePath, b);
                File.SetUnixFileMode(CacheFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
            }
        }
    }
}
