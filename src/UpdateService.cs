/*
 * Downloads, verifies and installs a client package. InstallUpdateAsync checks the package URL and
 * downloads the ZIP with retries and an idle timeout, reporting progress along the way. It checks
 * the SHA-256, extracts the package into a staging directory with a path-escape check, deletes the
 * configured folders in the client directory, copies the staged tree over the client and marks
 * three cache files read-only. The temporary package file and staging directory are cleared before
 * and after each run. Failures become an UpdateResult carrying a user-facing message.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace VallaVik
{
    /// <summary>
    /// Immutable progress snapshot; TotalBytes is -1 when the response carried no Content-Length.
    /// </summary>
    internal sealed class DownloadProgressInfo
    {
        public DownloadProgressInfo(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        public long BytesReceived { get; }

        public long TotalBytes { get; }

        public int Percent
        {
            get
            {
                // An unknown or zero length yields 0 instead of dividing by zero.
                if (TotalBytes <= 0)
                {
                    return 0;
                }

                // Rounded and capped at 100: 512 of 1024 bytes gives 50, and 1100 of 1000 would
                // give 110, which is capped to 100.
                return (int)Math.Min(100, Math.Round((double)BytesReceived * 100 / TotalBytes));
            }
        }
    }

    /// <summary>
    /// Outcome of an update, created only through Ok, which has an empty message, or Fail.
    /// </summary>
    internal sealed class UpdateResult
    {
        private UpdateResult(bool success, string userMessage)
        {
            Success = success;
            UserMessage = userMessage;
        }

        public bool Success { get; }

        public string UserMessage { get; }

        public static UpdateResult Ok()
        {
            return new UpdateResult(true, string.Empty);
        }

        public static UpdateResult Fail(string userMessage)
        {
            return new UpdateResult(false, userMessage);
        }
    }

    internal sealed class UpdateService
    {
        // Reuso de HttpClient para evitar socket exhaustion em multiplos downloads no mesmo processo.
        private static readonly HttpClient HttpClient = new HttpClient();
        private readonly LauncherLogger _logger;
        private readonly PackageValidationService _packageValidationService;

        public UpdateService(LauncherLogger logger, PackageValidationService packageValidationService)
        {
            _logger = logger;
            _packageValidationService = packageValidationService;
        }

        /// <summary>
        /// Returns a result instead of throwing for every exception raised inside the try block.
        /// Cancellation by the caller also ends as a Fail result.
        /// </summary>
        public async Task<UpdateResult> InstallUpdateAsync(
            ClientConfig config,
            IProgress<DownloadProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            if (config == null)
            {
                return UpdateResult.Fail("Configuração do launcher indisponível para atualizar o cliente.");
            }

            // A rejected URL is logged and returned as the user message before any file is
            // touched.
            if (!ConfigService.TryValidateRemoteUrl(config.NewClientUrl, config.AllowInsecureUrls, "pacote do cliente", out Uri packageUri, out string urlError))
            {
                _logger.Warn(urlError);
                return UpdateResult.Fail(urlError);
            }

            string clientDirectory = LauncherPaths.GetClientDirectory(config);
            string packagePath = LauncherPaths.TempPackagePath;
            string stagingDirectory = LauncherPaths.TempExtractDirectory;

            // Leftovers from an earlier interrupted run are removed first, so download and
            // extraction start from empty paths.
            SafeDeleteFile(packagePath);
            SafeDeleteDirectory(stagingDirectory);

            try
            {
                // Created up front so a first install has a target directory to copy into.
                Directory.CreateDirectory(clientDirectory);

                await DownloadPackageWithRetryAsync(
                        packageUri,
                        packagePath,
                        config.GetRequestTimeoutSeconds(),
                        progress,
                        cancellationToken)
                    .ConfigureAwait(false);

                // Hash validation runs before extraction, and extraction before any client file
                // changes. If the download, the hash check or the archive fails, the installed
                // client is left as it was.
                _packageValidationService.ValidateSha256(packagePath, config.NewClientSha256);
                ExtractPackageToStaging(packagePath, stagingDirectory);

                // Configured folders are deleted before copying, so files in them that the new
                // package lacks do not survive. Files outside those folders are only overwritten,
                // never removed.
                ApplyReplaceFolders(config, clientDirectory);
                CopyDirectoryContents(stagingDirectory, clientDirectory);
                // Runs after the copy, so freshly copied versions of these cache files end up
                // read-only.
                SetKnownCacheFilesReadOnly(clientDirectory);

                _logger.Info("Atualização aplicada com sucesso.");
                return UpdateResult.Ok();
            }
            catch (InvalidDataException ex)
            {
                // Raised when the ZIP cannot be opened, when it has no entries, or when an entry
                // resolves outside staging.
                _logger.Error("Pacote ZIP inválido/corrompido.", ex);
                return UpdateResult.Fail("Falha ao extrair o pacote. O arquivo ZIP parece corrompido ou inválido.");
            }
            catch (UnauthorizedAccessException ex)
            {
                _logger.Error("Sem permissão para atualizar arquivos do cliente.", ex);
                return UpdateResult.Fail("Falha de permissão ao atualizar arquivos do cliente.");
            }
            catch (HttpRequestException ex)
            {
                _logger.Error("Falha de rede durante o download do cliente.", ex);
                return UpdateResult.Fail("Falha ao baixar o pacote do cliente. Verifique sua conexão e tente novamente.");
            }
            catch (TimeoutException ex)
            {
                _logger.Error("Timeout no download do cliente.", ex);
                return UpdateResult.Fail("Tempo limite excedido ao baixar o pacote do cliente.");
            }
            catch (Exception ex)
            {
                _logger.Error("Falha inesperada durante atualização do cliente.", ex);
                return UpdateResult.Fail("Não foi possível concluir a atualização do cliente.");
            }
            finally
            {
                // The temporary package and staging folder are removed on every outcome, including
                // success.
                SafeDeleteFile(packagePath);
                SafeDeleteDirectory(stagingDirectory);
            }
        }

        /// <summary>
        /// Tries up to PackageDownloadRetryCount times and deletes the partial file after each
        /// failure. The wait between attempts grows linearly: with a base of 2 seconds, attempt 1
        /// waits 2 s and attempt 2 waits 4 s. After the final failure it throws TimeoutException if
        /// that attempt timed out, otherwise HttpRequestException wrapping the last error. This
        /// lets the caller's catch blocks pick the matching message.
        /// </summary>
        private async Task DownloadPackageWithRetryAsync(
            Uri packageUri,
            string destinationPath,
            int timeoutSeconds,
            IProgress<DownloadProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            Exception lastException = null;

            // With a retry count of zero or less the loop body never runs and an
            // HttpRequestException with no inner exception is thrown.
            for (int attempt = 1; attempt <= LauncherDefaults.PackageDownloadRetryCount; attempt++)
            {
                try
                {
                    await DownloadPackageAsync(
                            packageUri,
                            destinationPath,
                            timeoutSeconds,
                            progress,
                            cancellationToken)
                        .ConfigureAwait(false);

                    return;
                }
                catch (Exception ex)
                {
                    lastException = ex;
                    SafeDeleteFile(destinationPath);

                    _logger.Warn($"Falha no download do cliente (tentativa {attempt}/{LauncherDefaults.PackageDownloadRetryCount}): {ex.Message}");
                    // No wait follows the final attempt.
                    if (attempt == LauncherDefaults.PackageDownloadRetryCount)
                    {
                        break;
                    }

                    // The wait honours the caller's token; a cancellation here throws out of the
                    // catch block, ending the retries without the wrapping below.
                    await Task.Delay(
                        TimeSpan.FromSeconds(LauncherDefaults.RetryBaseDelay.TotalSeconds * attempt),
                        cancellationToken).ConfigureAwait(false);
                }
            }

            if (lastException is TimeoutException)
            {
                throw new TimeoutException("Tempo limite excedido ao baixar pacote do cliente.", lastException);
            }

            throw new HttpRequestException("Falha ao baixar pacote do cliente após múltiplas tentativas.", lastException);
        }

        /// <summary>
        /// Streams the response body to disk in 81,920-byte chunks. The timeout is an idle limit:
        /// the linked token is armed for timeoutSeconds before the request and re-armed after each
        /// chunk is written. A slow but steady download is therefore never cut off, while a stall
        /// longer than the limit is.
        /// </summary>
        private static async Task DownloadPackageAsync(
            Uri packageUri,
            string destinationPath,
            int timeoutSeconds,
            IProgress<DownloadProgressInfo> progress,
            CancellationToken cancellationToken)
        {
            using (CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            {
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));

                try
                {
                    // ResponseHeadersRead returns as soon as headers arrive, so the body is
                    // streamed rather than buffered in memory.
                    using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, packageUri))
                    using (HttpResponseMessage response = await HttpClient.SendAsync(
                                request,
                                HttpCompletionOption.ResponseHeadersRead,
                                timeoutCts.Token)
                            .ConfigureAwait(false))
                    {
                        // Non-success status codes throw HttpRequestException, which the retry
                        // loop handles like any other failure.
                        response.EnsureSuccessStatusCode();

                        long contentLength = response.Content.Headers.ContentLength.GetValueOrDefault(-1L);
                        using (Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (FileStream output = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            byte[] buffer = new byte[81920];
                            long totalRead = 0;

                            while (true)
                            {
                                int read = await input.ReadAsync(buffer, 0, buffer.Length, timeoutCts.Token).ConfigureAwait(false);
                                if (read <= 0)
                                {
                                    break;
                                }

                                await output.WriteAsync(buffer, 0, read, timeoutCts.Token).ConfigureAwait(false);
                                timeoutCts.CancelAfter(TimeSpan.FromSeconds(timeoutSeconds));
                                totalRead += read;
                                // Reported after each chunk with the running total; with no
                                // Content-Length the total is -1 and Percent stays 0.
                                progress?.Report(new DownloadProgressInfo(totalRead, contentLength));
                            }
                        }
                    }
                }
                catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
                {
                    // A cancellation not requested through the caller's token can only come from
                    // the timer on the linked source, so it is reported as a timeout; caller
                    // cancellation passes through unchanged.
                    throw new TimeoutException("Tempo limite excedido ao baixar pacote do cliente.");
                }
            }
        }

        /// <summary>
        /// Extracts every entry under the staging directory and rejects the whole package if it is
        /// empty or if any entry resolves outside staging.
        /// </summary>
        private void ExtractPackageToStaging(string packagePath, string stagingDirectory)
        {
            SafeDeleteDirectory(stagingDirectory);
            Directory.CreateDirectory(stagingDirectory);

            string stagingFullPath = Path.GetFullPath(stagingDirectory);
            // The trailing separator makes the prefix check exact; without it, a sibling folder
            // such as stagingOld would pass a check against staging.
            if (!stagingFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                stagingFullPath += Path.DirectorySeparatorChar;
            }

            using (ZipArchive archive = ZipFile.OpenRead(packagePath))
            {
                if (archive.Entries.Count == 0)
                {
                    throw new InvalidDataException("ZIP sem conteúdo.");
                }

                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Example: an entry named ../evil.dll resolves to the parent of staging, fails
                    // the prefix check and aborts extraction with InvalidDataException.
                    string destinationPath = Path.GetFullPath(Path.Combine(stagingDirectory, entry.FullName));
                    if (!destinationPath.StartsWith(stagingFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidDataException("ZIP inválido: tentativa de path traversal detectada.");
                    }

                    // An empty Name marks a directory entry, whose FullName ends in a slash; only
                    // the folder is created.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(destinationPath);
                        continue;
                    }

                    string destinationDirectory = Path.GetDirectoryName(destinationPath);
                    if (!string.IsNullOrWhiteSpace(destinationDirectory))
                    {
                        Directory.CreateDirectory(destinationDirectory);
                    }

                    // Overwrite is enabled, so when two entries share a path, the later entry's
                    // content wins.
                    entry.ExtractToFile(destinationPath, true);
                }
            }
        }

        /// <summary>
        /// Deletes each folder in ReplaceFolderNames under the client directory, but only when
        /// ReplaceFolders is set; blank names and folders that do not exist are skipped.
        /// </summary>
        private void ApplyReplaceFolders(ClientConfig config, string clientDirectory)
        {
            if (config == null || !config.ReplaceFolders)
            {
                return;
            }

            string clientFullPath = Path.GetFullPath(clientDirectory);
            if (!clientFullPath.EndsWith(Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal))
            {
                clientFullPath += Path.DirectorySeparatorChar;
            }

            foreach (string replaceFolder in config.ReplaceFolderNames)
            {
                if (string.IsNullOrWhiteSpace(replaceFolder))
                {
                    continue;
                }

                // Forward slashes become the platform separator, so config entries written with /
                // resolve the same way on Windows.
                string normalizedPath = replaceFolder
                    .Replace('/', Path.DirectorySeparatorChar)
                    .Trim();

                string targetPath = Path.GetFullPath(Path.Combine(clientDirectory, normalizedPath));

                // Protege contra replaceFolderName inválido com "../../..." apontando para fora do cliente.
                if (!targetPath.StartsWith(clientFullPath, StringComparison.OrdinalIgnoreCase))
                {
                    // Example: "." resolves to the client directory itself without its trailing
                    // separator, so it fails the check as well and the whole client folder is
                    // never deleted.
                    _logger.Warn($"replaceFolderName ignorado por segurança: {replaceFolder}");
                    continue;
                }

                if (!Directory.Exists(targetPath))
                {
                    continue;
                }

                // Read-only files would make the recursive delete fail, so their flag is cleared
                // first.
                MakeDirectoryWritable(targetPath);
                Directory.Delete(targetPath, true);
            }
        }

        /// <summary>
        /// Mirrors the source tree into the destination by relative path. Every folder, including
        /// empty ones, is created before any file is copied. Existing files are overwritten, and
        /// destination files absent from the source are left alone.
        /// </summary>
        private void CopyDirectoryContents(string sourceDirectory, string destinationDirectory)
        {
            Directory.CreateDirectory(destinationDirectory);

            foreach (string sourceSubDirectory in Directory.GetDirectories(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                // The relative part is whatever follows the source prefix, e.g. staging/bin under
                // staging becomes bin once the leading separator is trimmed.
                string relativeDirectory = sourceSubDirectory.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar);
                Directory.CreateDirectory(Path.Combine(destinationDirectory, relativeDirectory));
            }

            foreach (string sourceFile in Directory.GetFiles(sourceDirectory, "*", SearchOption.AllDirectories))
            {
                string relativeFile = sourceFile.Substring(sourceDirectory.Length).TrimStart(Path.DirectorySeparatorChar);
                string destinationFile = Path.Combine(destinationDirectory, relativeFile);
                string destinationParent = Path.GetDirectoryName(destinationFile);
                if (!string.IsNullOrWhiteSpace(destinationParent))
                {
                    Directory.CreateDirectory(destinationParent);
                }

                if (File.Exists(destinationFile))
                {
                    // Clearing attributes lets File.Copy overwrite files that are read-only, such
                    // as the cache files this service marks below on each run.
                    File.SetAttributes(destinationFile, FileAttributes.Normal);
                }

                File.Copy(sourceFile, destinationFile, true);
            }
        }

        /// <summary>
        /// Sets each of the three cache files that exist to exactly ReadOnly, replacing their other
        /// attributes; missing files are skipped.
        /// </summary>
        private static void SetKnownCacheFilesReadOnly(string clientDirectory)
        {
            string cachePath = Path.Combine(clientDirectory, "cache");
            string[] knownFiles =
            {
                Path.Combine(cachePath, "eventschedule.json"),
                Path.Combine(cachePath, "boostedcreature.json"),
                Path.Combine(cachePath, "onlinenumbers.json")
            };

            foreach (string knownFile in knownFiles)
            {
                if (File.Exists(knownFile))
                {
                    File.SetAttributes(knownFile, FileAttributes.ReadOnly);
                }
            }
        }

        /// <summary>
        /// Clears the read-only flag on every file in the tree; the attributes of directories are
        /// not changed.
        /// </summary>
        private static void MakeDirectoryWritable(string directory)
        {
            DirectoryInfo info = new DirectoryInfo(directory);
            if (!info.Exists)
            {
                return;
            }

            foreach (FileInfo file in info.GetFiles("*", SearchOption.AllDirectories))
            {
                if (file.IsReadOnly)
                {
                    file.IsReadOnly = false;
                }
            }
        }

        /// <summary>
        /// Clears attributes so a read-only file can still be deleted; every exception is
        /// swallowed, so a locked file simply stays in place.
        /// </summary>
        private static void SafeDeleteFile(string filePath)
        {
            try
            {
                if (File.Exists(filePath))
                {
                    File.SetAttributes(filePath, FileAttributes.Normal);
                    File.Delete(filePath);
                }
            }
            catch
            {
                // Cleanup best-effort.
            }
        }

        /// <summary>
        /// Same swallowing behaviour for a directory tree, after its files have been made writable.
        /// </summary>
        private static void SafeDeleteDirectory(string directoryPath)
        {
            try
            {
                if (Directory.Exists(directoryPath))
                {
                    MakeDirectoryWritable(directoryPath);
                    Directory.Delete(directoryPath, true);
                }
            }
            catch
            {
                // Cleanup best-effort.
            }
        }
    }
}
