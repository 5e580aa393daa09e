/*
 * Holds the server addresses, the version tag sent with requests, and the local folder layout the
 * program uses.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace PcroomRemoteManager
{
    public static class Config
    {
        /// <summary>
        /// A non-empty PCROOMMGR_SERVER_BASE environment variable overrides the built-in default;
        /// the variable is read again on each access.
        /// </summary>
        public static string ServerBase
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("PCROOMMGR_SERVER_BASE");
                return string.IsNullOrEmpty(env) ? "http://203.0.113.10:3000" : env;
            }
        }

        public static string ManifestUrl { get { return ServerBase + "/downloads/manifest.json"; } }

        public static string DownloadsBase { get { return ServerBase + "/downloads/"; } }

        /// <summary>
        /// Falls back to ServerBase when ELREZO_API_BASE is unset or empty, in which case
        /// GoApi.Call tries a single base.
        /// </summary>
        public static string GoBase
        {
            get
            {
                string env = Environment.GetEnvironmentVariable("ELREZO_API_BASE");
                return string.IsNullOrEmpty(env) ? ServerBase : env;
            }
        }

        public const string ManagerVersion = "0.9.0";

        /// <summary>
        /// Every path below is built from this fixed root. EnsureDirs creates the root and
        /// InstallersDir, and CreateDirectory does nothing for folders that already exist.
        /// </summary>
        public static readonly string RootDir = @"C:\RemotePrograms";
        public static readonly string InstallersDir = Path.Combine(RootDir, "installers");
        public static readonly string LocalManifestPath = Path.Combine(RootDir, "manifest.local.json");
        public static readonly string ManagerLogPath = Path.Combine(RootDir, "manager.log");
        public static readonly string LedgerLogPath = Path.Combine(RootDir, "ledger_local.log");

        public static void EnsureDirs()
        {
            Directory.CreateDirectory(RootDir);
            Directory.CreateDirectory(InstallersDir);
        }
    }
}
