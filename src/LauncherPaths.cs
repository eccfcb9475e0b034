/*
 * Derives launcher file locations from the application's base directory, recomputing each one on
 * access.
 */
using System;
using System.IO;

namespace VallaVik
{
    internal static class LauncherPaths
    {
        public static string BaseDirectory => AppDomain.CurrentDomain.BaseDirectory;

        public static string LocalConfigPath => Path.Combine(BaseDirectory, "launcher_config.json");

        public static string CachedConfigPath => Path.Combine(BaseDirectory, "launcher_config.cache.json");

        public static string TempPackagePath => Path.Combine(BaseDirectory, "client_update.zip");

        public static string TempExtractDirectory => Path.Combine(BaseDirectory, "_update_staging");

        /// <summary>
        /// A blank or missing ClientFolder places the client directly in the base directory.
        /// Otherwise the trimmed folder is combined with it, and a rooted folder value replaces the
        /// base, as Path.Combine does.
        /// </summary>
        public static string GetClientDirectory(ClientConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.ClientFolder))
            {
                return BaseDirectory;
            }

            return Path.Combine(BaseDirectory, config.ClientFolder.Trim());
        }

        /// <summary>
        /// Forward slashes become the platform separator first, and a rooted path is returned as
        /// is. Any relative value, with or without separators, goes under the client directory:
        /// "bin/game.exe" with ClientFolder "Client" gives BaseDirectory\Client\bin\game.exe on
        /// Windows. The result is an empty string when no executable is configured.
        /// </summary>
        public static string GetClientExecutablePath(ClientConfig config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.ClientExecutable))
            {
                return string.Empty;
            }

            string candidate = config.ClientExecutable.Trim().Replace('/', Path.DirectorySeparatorChar);
            if (Path.IsPathRooted(candidate))
            {
                return candidate;
            }

            if (candidate.IndexOf(Path.DirectorySeparatorChar) >= 0 || candidate.IndexOf(Path.AltDirectorySeparatorChar) >= 0)
            {
                return Path.Combine(GetClientDirectory(config), candidate);
            }

            return Path.Combine(GetClientDirectory(config), candidate);
        }
    }
}
