/*
 * Loads the launcher configuration from the network with fallbacks to files on disk, and writes
 * configurations back to those files. LoadAsync downloads the bootstrap document, may follow its
 * newConfigUrl once to a second document, and caches the result. On failure it falls back to the
 * cache file and then to the local config file. Remote downloads validate the URL, retry with
 * growing delays and check update URLs, while files read from disk are checked only for required
 * fields. A single static HttpClient is shared by every instance.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace VallaVik
{
    /// <summary>
    /// Outcome of LoadAsync. Success is true whenever a config is present, whether it came from the
    /// network or from a file. UserMessage is empty only after a remote load.
    /// </summary>
    internal sealed class ConfigLoadResult
    {
        public ConfigLoadResult(ClientConfig config, bool loadedFromRemote, string userMessage)
        {
            Config = config;
            LoadedFromRemote = loadedFromRemote;
            UserMessage = userMessage;
        }

        public ClientConfig Config { get; }

        public bool LoadedFromRemote { get; }

        public string UserMessage { get; }

        public bool Success => Config != null;
    }

    internal sealed class ConfigService
    {
        private static readonly HttpClient HttpClient = new HttpClient();

        private readonly LauncherLogger _logger;

        public ConfigService(LauncherLogger logger)
        {
            _logger = logger;
        }

        /// <summary>
        /// Failures, including cancellation, are caught and turned into a result rather than
        /// thrown. A null Config means neither the network nor either file produced a usable
        /// config.
        /// </summary>
        public async Task<ConfigLoadResult> LoadAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The bootstrap fetch uses the default timeout and requires HTTPS, because no
                // config exists yet to supply those settings.
                ClientConfig remoteConfig = await LoadRemoteConfigAsync(
                    LauncherDefaults.BootstrapConfigUrl,
                    LauncherDefaults.DefaultRequestTimeoutSeconds,
                    false,
                    cancellationToken).ConfigureAwait(false);

                // The second document is fetched at most once, and only when its URL differs from
                // the bootstrap URL ignoring case. It uses the bootstrap's timeout and
                // allowInsecureUrls. The second document's own newConfigUrl is not followed.
                if (!string.IsNullOrWhiteSpace(remoteConfig.NewConfigUrl) &&
                    !string.Equals(remoteConfig.NewConfigUrl, LauncherDefaults.BootstrapConfigUrl, StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        remoteConfig = await LoadRemoteConfigAsync(
                            remoteConfig.NewConfigUrl,
                            remoteConfig.GetRequestTimeoutSeconds(),
                            remoteConfig.AllowInsecureUrls,
                            cancellationToken).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // A failure here keeps the bootstrap document instead of failing the whole
                        // load.
                        _logger.Warn("Falha ao carregar newConfigUrl. Mantendo configuração de bootstrap. " + ex.Message);
                    }
                }

                // The cache is written only after a successful remote load. SaveConfigToFile logs
                // write errors instead of throwing, so a read-only folder does not push a
                // successful load into the fallback path.
                SaveConfigToFile(remoteConfig, LauncherPaths.CachedConfigPath);
                _logger.Info("Configuração remota carregada com sucesso.");

                return new ConfigLoadResult(remoteConfig, true, string.Empty);
            }
            catch (Exception ex)
            {
                _logger.Error("Falha ao carregar configuração remota. Tentando fallback local/cache.", ex);

                ClientConfig cachedConfig;
                string cacheError;
                // The cache is tried before the local file, so the last downloaded config wins
                // over the installed one.
                if (TryReadConfigFromFile(LauncherPaths.CachedConfigPath, out cachedConfig, out cacheError))
                {
                    _logger.Warn("Usando configuração em cache devido a falha de rede.");
                    return new ConfigLoadResult(cachedConfig, false, "Rede indisponível. Usando configuração em cache.");
                }

                ClientConfig localConfig;
                string localError;
                if (TryReadConfigFromFile(LauncherPaths.LocalConfigPath, out localConfig, out localError))
                {
                    _logger.Warn("Usando configuração local do launcher_config.json.");
                    return new ConfigLoadResult(localConfig, false, "Rede indisponível. Usando configuração local.");
                }

                const string defaultMessage = "Não foi possível carregar a configuração do launcher agora.";
                // Both read errors are logged, so the reason each fallback failed is kept.
                _logger.Error(defaultMessage + " Cache: " + cacheError + " Local: " + localError, null);
                return new ConfigLoadResult(null, false, defaultMessage);
            }
        }

        /// <summary>
        /// Writes to the file that LoadAsync reads as its last fallback. A null config is ignored.
        /// </summary>
        public void SaveInstalledConfig(ClientConfig config)
        {
            if (config == null)
            {
                return;
            }

            SaveConfigToFile(config, LauncherPaths.LocalConfigPath);
        }

        private async Task<ClientConfig> LoadRemoteConfigAsync(
            string url,
            int timeoutSeconds,
            bool allowInsecureUrls,
            CancellationToken cancellationToken)
        {
            Uri configUri;
            string urlError;
            // A malformed URL, or a non-HTTPS URL when insecure URLs are not allowed, fails at
            // once without any retry.
            if (!TryValidateRemoteUrl(url, allowInsecureUrls, "configuração remota", out configUri, out urlError))
            {
                throw new InvalidOperationException(urlError);
            }

            Exception lastException = null;

            // With three attempts and a 2-second base delay, the method waits 2 s after attempt 1
            // and 4 s after attempt 2, and attempt 3 ends the loop without waiting. Parse and
            // validation errors are retried just like network errors.
            for (int attempt = 1; attempt <= LauncherDefaults.ConfigRetryCount; attempt++)
            {
                try
                {
                    string json = await DownloadStringAsync(configUri, timeoutSeconds, cancellationToken).ConfigureAwait(false);
                    ClientConfig parsed;
                    string parseError;
                    if (!ClientConfig.TryDeserialize(json, out parsed, out parseError))
                    {
                        throw new InvalidDataException(parseError);
                    }

                    ValidateConfig(parsed, true);
                    return parsed;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    _logger.Warn($"Falha ao baixar configuração (tentativa {attempt}/{LauncherDefaults.ConfigRetryCount}): {ex.Message}");

                    if (attempt == LauncherDefaults.ConfigRetryCount)
                    {
                        break;
                    }

                    // The delay observes the caller's token, so a cancelled caller makes this wait
                    // throw at once and leave the method instead of retrying.
                    await Task.Delay(TimeSpan.FromSeconds(LauncherDefaults.RetryBaseDelay.TotalSeconds * attempt), cancellationToken)
                        .ConfigureAwait(false);
                }
            }

            // The error of the final attempt becomes the inner exception.
            throw new InvalidOperationException("Falha ao baixar configuração remota após múltiplas tentativas.", lastException);
        }

        private async Task<string> DownloadStringAsync(Uri uri, int timeoutSeconds, CancellationToken cancellationToken)
        {
            // The linked source fires when either the caller's token is cancelled or the timeout
            // elapses. ResponseContentRead makes the timeout cover reading the body as well as the
            // headers.
            using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                try
                {
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
                    using (HttpResponseMessage response = await HttpClient.SendAsync(
                               request,
                               HttpCompletionOption.ResponseContentRead,
                               timeoutCts.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        return await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException("Tempo limite excedido ao baixar configuração remota.");
                }
            }
        }

        /// <summary>
        /// Normalizes first, then requires clientVersion, launcherVersion and clientExecutable.
        /// When update URLs are validated, newClientUrl must be valid, while newConfigUrl is
        /// checked only when present. Both URL checks use the config's own allowInsecureUrls.
        /// </summary>
        private void ValidateConfig(ClientConfig config, bool validateUpdateUrls)
        {
            if (config == null)
            {
                throw new InvalidDataException("Configuração remota inválida.");
            }

            config.NormalizeDefaults();

            if (string.IsNullOrWhiteSpace(config.ClientVersion))
            {
                throw new InvalidDataException("Campo obrigatório ausente: clientVersion.");
            }

            if (string.IsNullOrWhiteSpace(config.LauncherVersion))
            {
                throw new InvalidDataException("Campo obrigatório ausente: launcherVersion.");
            }

            if (string.IsNullOrWhiteSpace(config.ClientExecutable))
            {
                throw new InvalidDataException("Campo obrigatório ausente: clientExecutable.");
            }

            if (!validateUpdateUrls)
            {
                return;
            }

            Uri newClientUrl;
            string clientUrlError;
            if (!TryValidateRemoteUrl(config.NewClientUrl, config.AllowInsecureUrls, "pacote do cliente", out newClientUrl, out clientUrlError))
            {
                throw new InvalidDataException(clientUrlError);
            }

            Uri newConfigUrl;
            string configUrlError;
            if (!string.IsNullOrWhiteSpace(config.NewConfigUrl) &&
                !TryValidateRemoteUrl(config.NewConfigUrl, config.AllowInsecureUrls, "newConfigUrl", out newConfigUrl, out configUrlError))
            {
                throw new InvalidDataException(configUrlError);
            }
        }

        /// <summary>
        /// Any failure, including a missing required field, yields false with a message. Update
        /// URLs are not validated here, so a cached or local config without a client URL is still
        /// accepted offline.
        /// </summary>
        private bool TryReadConfigFromFile(string path, out ClientConfig config, out string error)
        {
            config = null;
            error = string.Empty;

            if (!File.Exists(path))
            {
                error = "Arquivo não encontrado: " + path;
                return false;
            }

            try
            {
                string json = File.ReadAllText(path);
                if (!ClientConfig.TryDeserialize(json, out config, out error))
                {
                    return false;
                }

                ValidateConfig(config, false);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        private void SaveConfigToFile(ClientConfig config, string path)
        {
            try
            {
                string json = JsonConvert.SerializeObject(config, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                _logger.Error("Falha ao salvar configuração local: " + path, ex);
            }
        }

        public static bool TryValidateRemoteUrl(string rawUrl, bool allowInsecureUrls, string targetName, out Uri uri, out string error)
        {
            uri = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(rawUrl))
            {
                error = "URL ausente para " + targetName + ".";
                return false;
            }

            if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out uri))
            {
                error = "URL inválida para " + targetName + ": " + rawUrl;
                return false;
            }

            if (!allowInsecureUrls && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                error = "URL insegura para " + targetName + ": " + rawUrl;
                uri = null;
                return false;
            }

            return true;
        }
    }
}
