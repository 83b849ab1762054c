/*
 * Persists MSAL's token cache to one file so a signed-in account outlasts the process. Bind
 * attaches a before-access handler that loads the file into the cache and an after-access handler
 * that writes it back when MSAL reports a change. On Windows the bytes are protected with DPAPI
 * for the current user; on Mac Catalyst they are written raw with owner-only permissions. Every
 * bound cache shares this file and the static lock, so the caches of different client apps read
 * and write the same data. On other platforms Bind attaches nothing and the cache stays in memory.
 */
using System;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using Microsoft.Identity.Client;

namespace BrivaVo.ConnectHub3.Core.Cloud.AzureFunctions
{
    /// <summary>
    ///  Helper class to serialize the token cache.
    ///  See: https://github.com/azure-samples/active-directory-dotnet-desktop-msgraph-v2
    /// </summary>
    internal class TokenCacheHelper
    {
        public static readonly string CacheFilePath = System.IO.Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "BrivaVo Connect/.msalcache.bin");
        /// <summary>
        /// Serializes the handlers within the process so that a read never overlaps a write of the
        /// file.
        /// </summary>
        private static readonly object FileLock = new object();

        [SupportedOSPlatform("windows")]
        public static void BeforeAccessNotificationWindows(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                byte[]? data = null;
                try
                {
                    // A missing file or one that fails to unprotect leaves data null instead of
                    // throwing.
                    data = File.Exists(CacheFilePath) ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath), null, DataProtectionScope.CurrentUser) : null;
                }
                catch
                {
                    // Nothing to do.
                }
                finally
                {
                    // Running in finally means the load into MSAL's cache is attempted even after
                    // a failed read.
                    args.TokenCache.DeserializeMsalV3(data!);
                }
            }
        }

        [SupportedOSPlatform("windows")]
        public static void AfterAccessNotificationWindows(TokenCacheNotificationArgs args)
        {
            // Writes only when MSAL reports a change, so plain token reads do not rewrite the
            // file.
            if (args.HasStateChanged)
            {
                // Encrypted with DPAPI for the current user; the Mac Catalyst handler writes raw
                // bytes that only their owner may read.
                lock (FileLock)
                {
                    // reflect changesgs in the persistent store
                    File.WriteAllBytes(CacheFilePath, ProtectedData.Protect(args.TokenCache.SerializeMsalV3(), null, DataProtectionScope.CurrentUser));
                }
            }
        }

        [SupportedOSPlatform("MacCatalyst")]
        public static void BeforeAccessNotificationMacCatalyst(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                byte[]? data = null;
                try
                {
                    // Same read as the Windows handler, but without unprotecting, since the file
                    // holds raw serialized bytes.
                    data = File.Exists(CacheFilePath) ? File.ReadAllBytes(CacheFilePath) : null;
                }
                catch
                {
                    // Nothing to do.
                }
                finally
                {
                    args.TokenCache.DeserializeMsalV3(data!);
                }
            }
        }

        [SupportedOSPlatform("MacCatalyst")]
        public static void AfterAccessNotificationMacCatalyst(TokenCacheNotificationArgs args)
        {
            // Only changed caches are written back.
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    // reflect changesgs in the persistent store
                    File.WriteAllBytes(CacheFilePath, args.TokenCache.SerializeMsalV3());
                    // Restricts the file to its owner after each write.
                    File.SetUnixFileMode(CacheFilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
                }
            }
        }

        /// <summary>
        /// Chooses the handler pair by the running OS; calling it again on the same cache sets the
        /// same handlers.
        /// </summary>
        internal static void Bind(ITokenCache tokenCache)
        {
            if (OperatingSystem.IsWindows())
            {
                tokenCache.SetBeforeAccess(BeforeAccessNotificationWindows);
                tokenCache.SetAfterAccess(AfterAccessNotificationWindows);
            }
            else if (OperatingSystem.IsMacCatalyst())
            {
                tokenCache.SetBeforeAccess(BeforeAccessNotificationMacCatalyst);
                tokenCache.SetAfterAccess(AfterAccessNotificationMacCatalyst);
            }
        }
    }
}
