using System;
using System.IO;
using System.Threading;
using System.Windows;

namespace VallaVik
{
    public partial class MainWindow : Window
    {
        private readonly ClientConfig _config;
        private readonly LauncherLogger _logger;
        private readonly ConfigService _configService;
        private readonly UpdateService _updateService;
        private readonly ShortcutService _shortcutService;

        public MainWindow(ClientConfig config, string statusHint)
        {
            InitializeComponent();
            _config = config;
            _logger = new LauncherLogger();
            _configService = new ConfigService(_logger);
            _updateService = new UpdateService(_logger, new PackageValidationService());
            _shortcutService = new ShortcutService(_logger);

            StatusText.Text = statusHint;
            // Without a configuration there is no package to download.
            InstallButton.IsEnabled = config != null;
        }

        private async void InstallButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled before the await so a second click cannot start another install while this
            // one runs; only the failure path turns it back on.
            InstallButton.IsEnabled = false;
            StatusText.Text = "Baixando e instalando o cliente...";
            // Created on the UI thread, Progress<T> posts each report back to that thread, so the
            // lambda can set DownloadProgress directly.
            Progress<DownloadProgressInfo> progress = new Progress<DownloadProgressInfo>(info => DownloadProgress.Value = info.Percent);

            // With CancellationToken.None, nothing in this window can cancel an install once it
            // has started.
            UpdateResult result = await _updateService.InstallUpdateAsync(_config, progress, CancellationToken.None);
            if (!result.Success)
            {
                StatusText.Text = result.UserMessage;
                InstallButton.IsEnabled = true;
                return;
            }

            // launcher_config.json now holds the installed version, which the splash compares on
            // the next start.
            _configService.SaveInstalledConfig(_config);
            _shortcutService.EnsureDesktopShortcut(_config);

            // The window stays open when the start fails, showing the status TryStartClient left.
            if (TryStartClient())
            {
                Close();
            }
        }

        /// <summary>
        /// Returns false with StatusText set. An empty path counts as missing, and
        /// GetClientExecutablePath returns one when nothing is configured.
        /// </summary>
        private bool TryStartClient()
        {
            string executablePath = LauncherPaths.GetClientExecutablePath(_config);
            if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            {
                _logger.Warn("Executável do cliente não encontrado: " + executablePath);
                StatusText.Text = "Cliente instalado, mas o executável não foi encontrado.";
                return false;
            }

            try
            {
                SplashScreen.StartClient(executablePath);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("Falha ao iniciar o cliente após a atualização.", ex);
                StatusText.Text = "Cliente instalado, mas não foi possível iniciá-lo.";
                return false;
            }
        }
    }
}
