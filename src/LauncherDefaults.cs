/*
 * Holds constants shared across the launcher. The bootstrap URL can be overridden by an
 * environment variable, which is read again on each access.
 */
using System;

namespace VallaVik
{
    internal static class LauncherDefaults
    {
        public const string ProductName = "VallaVik";
        public static string BootstrapConfigUrl => Environment.GetEnvironmentVariable("VALLAVIK_BOOTSTRAP_CONFIG_URL") ?? "https://launcher.example/resources/launcher_config.json";
        public const int DefaultRequestTimeoutSeconds = 60;
        public const int ConfigRetryCount = 3;
        public const int PackageDownloadRetryCount = 3;
        public static readonly TimeSpan RetryBaseDelay = TimeSpan.FromSeconds(2);
    }
}
