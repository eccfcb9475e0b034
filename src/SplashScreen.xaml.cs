/*
 * Startup window that loads the configuration once and then takes one of two routes. It launches
 * the client directly when the locally recorded client version matches the loaded config and the
 * client executable exists. Otherwise it hands over to MainWindow. Any failure on the auto-start
 * path falls back to MainWindow, passing the config (possibly null) and a status message from the
 * loader or from the catch block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;

namespace VallaVik
{
    public partial class SplashScreen : Window
    {
        private readonly LauncherLogger _logger;
        private readonly ConfigService _configService;
        private bool _initialized;

        public SplashScreen()
        {
            InitializeComponent();
            _logger = new LauncherLogger();
            _configService = new ConfigService(_logger);
        }

        private async void SplashScreen_Loaded(object sender, RoutedEventArgs e)
        {
            // Stops the Loaded event from running this startup sequence a second time for the same
            // window.
            if (_initialized)
            {
                return;
            }

            _initialized = true;
            ClientConfig config = null;
            string statusHint = string.Empty;

            try
            {
                ConfigLoadResult configResult = await _configService.LoadAsync(System.Threading.CancellationToken.None);
                config = configResult.Config;
                statusHint = configResult.UserMessage;

                // Auto-start is tried only after a successful load; if it succeeds, the splash
                // closes without ever opening MainWindow.
                if (configResult.Success && TryStartClientIfUpToDate(config))
                {
                    Close();
                    return;
                }
            }
            catch (Exception ex)
            {
                _logger.Error("Falha inesperada durante startup da SplashScreen.", ex);
                statusHint = "Falha temporária de inicialização. Abrindo launcher em modo seguro.";
            }

            // Short pause before switching windows; it runs on every path that did not auto-start,
            // including after an exception.
            await Task.Delay(800);

            MainWindow mainWindow = new MainWindow(config, statusHint);
            // Showing the main window before closing the splash keeps a window open at the moment
            // Close runs.
            mainWindow.Show();
            Close();
        }

        private bool TryStartClientIfUpToDate(ClientConfig config)
        {
            if (config == null)
            {
                return false;
            }

            string localVersionFromFile;
            string readError;
            // A failed read of the local version is logged when it gives a reason, and the window
            // falls back to MainWindow.
            if (!ClientConfig.TryReadClientVersion(LauncherPaths.LocalConfigPath, out localVersionFromFile, out readError))
            {
                if (!string.IsNullOrWhiteSpace(readError))
                {
                    _logger.Warn(readError);
                }

                return false;
            }

            // Versions are compared case-insensitively, so "1.2A" and "1.2a" match; any other
            // difference returns false and leaves the next step to MainWindow.
            if (!string.Equals(localVersionFromFile, config.ClientVersion, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string executablePath = LauncherPaths.GetClientExecutablePath(config);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                return false;
            }

            try
            {
                StartClient(executablePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Falha ao iniciar o cliente automaticamente na SplashScreen.", ex);
                return false;
            }
        }

        internal static void StartClient(string executablePath)
        {
            // Uses shell execution with the executable's own folder as working directory, so
            // relative paths used by the client resolve there.
            Process.Start(new ProcessStartInfo(executablePath)
            {
                WorkingDirectory = Path.GetDirectoryName(executablePath),
                UseShellExecute = true
            });
        }
    }
}
