using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Newtonsoft.Json;
using VallaVik.Stubs;
using Xunit;

// The tests share the launcher's folder and the bootstrap variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VallaVik.Tests
{
    /// <summary>
    /// The config and install jobs against the stub server, each test serving the files it writes.
    /// </summary>
    public sealed class JobTests : IDisposable
    {
        /// <summary>
        /// A hash mismatch and an entry escaping the client folder are both expected to end with
        /// this message.
        /// </summary>
        private const string ExtractFailedMessage = "Falha ao extrair o pacote. O arquivo ZIP parece corrompido ou inválido.";

        private readonly LauncherLogger _logger = new LauncherLogger();
        private readonly string _siteFolder = Directory.CreateTempSubdirectory("vallavik-site").FullName;
        /// <summary>
        /// A fresh folder name per test, so no test sees files another one installed.
        /// </summary>
        private readonly string _clientFolder = "client-" + Guid.NewGuid().ToString("N");
        /// <summary>
        /// Snapshots of the launcher's real config files, restored in Dispose; null records that
        /// the file did not exist.
        /// </summary>
        private readonly byte[] _localConfig = ReadIfExists(LauncherPaths.LocalConfigPath);
        private readonly byte[] _cachedConfig = ReadIfExists(LauncherPaths.CachedConfigPath);
        private readonly int _port;
        private readonly WebApplication _server;

        public JobTests()
        {
            // Binding to port 0 lets the OS pick a free port, which is released for the stub
            // server to take.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            _port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            // xUnit builds a new instance per test, so each test gets its own server and site
            // folder.
            _server = UpdateServer.Start(_siteFolder, _port);
        }

        public void Dispose()
        {
            // The server is stopped before its site folder is deleted.
            _server.StopAsync().GetAwaiter().GetResult();
            ((IDisposable)_server).Dispose();
            // Cleared so the bootstrap URL of one test does not reach the next.
            Environment.SetEnvironmentVariable("VALLAVIK_BOOTSTRAP_CONFIG_URL", null);
            Restore(LauncherPaths.LocalConfigPath, _localConfig);
            Restore(LauncherPaths.CachedConfigPath, _cachedConfig);
            Directory.Delete(_siteFolder, true);
            string clientDirectory = Path.Combine(LauncherPaths.BaseDirectory, _clientFolder);
            if (Directory.Exists(clientDirectory))
            {
                Directory.Delete(clientDirectory, true);
            }
        }

        [Fact]
        public async Task LoadAsync_FollowsNewConfigUrlAndCachesTheResult()
        {
            // The bootstrap says 1.0 and points to second.json, so 2.0 proves NewConfigUrl was
            // followed.
            Serve("second.json", NewConfig("2.0"));
            ClientConfig bootstrap = NewConfig("1.0");
            bootstrap.NewConfigUrl = Url("second.json");
            Serve("bootstrap.json", bootstrap);
            UseBootstrap("bootstrap.json");

            ConfigLoadResult result = await new ConfigService(_logger).LoadAsync(CancellationToken.None);

            Assert.True(result.LoadedFromRemote);
            Assert.Equal("2.0", result.Config.ClientVersion);
            // The cache must hold the followed config, not the bootstrap.
            Assert.True(ClientConfig.TryReadClientVersion(LauncherPaths.CachedConfigPath, out string cachedVersion, out string error), error);
            Assert.Equal("2.0", cachedVersion);
        }

        [Fact]
        public async Task LoadAsync_FallsBackToCacheThenLocalThenDefault()
        {
            ConfigService configService = new ConfigService(_logger);
            // With the local file gone, only the cache can answer once the remote fails.
            File.Delete(LauncherPaths.LocalConfigPath);
            File.WriteAllText(LauncherPaths.CachedConfigPath, JsonConvert.SerializeObject(NewConfig("3.0")));
            // missing.json is not served, so the remote load fails.
            UseBootstrap("missing.json");

            ConfigLoadResult result = await configService.LoadAsync(CancellationToken.None);
            Assert.False(result.LoadedFromRemote);
            Assert.Equal("3.0", result.Config.ClientVersion);
            Assert.Equal("Rede indisponível. Usando configuração em cache.", result.UserMessage);

            File.Delete(LauncherPaths.CachedConfigPath);
            File.WriteAllText(LauncherPaths.LocalConfigPath, JsonConvert.SerializeObject(NewConfig("4.0")));
            // The remote is reachable but lacks ClientExecutable. It is still treated as
            // unavailable and falls through to the local file, since the cache was deleted.
            ClientConfig withoutExecutable = NewConfig("9.0");
            withoutExecutable.ClientExecutable = null;
            Serve("bootstrap.json", withoutExecutable);
            UseBootstrap("bootstrap.json");

            result = await configService.LoadAsync(CancellationToken.None);
            Assert.Equal("4.0", result.Config.ClientVersion);
            Assert.Equal("Rede indisponível. Usando configuração local.", result.UserMessage);

            File.Delete(LauncherPaths.LocalConfigPath);
            UseBootstrap("missing.json");

            // With no remote, cache or local file, the load fails.
            result = await configService.LoadAsync(CancellationToken.None);
            Assert.False(result.Success);
            Assert.Equal("Não foi possível carregar a configuração do launcher agora.", result.UserMessage);
        }

        [Fact]
        public async Task InstallUpdateAsync_ReplacesFoldersInstallsAndRecordsTheVersion()
        {
            string clientDirectory = Path.Combine(LauncherPaths.BaseDirectory, _clientFolder);
            // A stale file in a folder named in ReplaceFolderName must be gone after the install.
            Directory.CreateDirectory(Path.Combine(clientDirectory, "maps"));
            File.WriteAllText(Path.Combine(clientDirectory, "maps", "stale.dat"), "old");
            ClientConfig config = NewConfig("5.0");
            config.ReplaceFolders = true;
            config.ReplaceFolderName.Add(new ReplaceFolderName { Name = "maps" });
            config.NewClientSha256 = ServePackage("client.cmd", "cache/eventschedule.json", "maps/world.dat");
            // The whole download takes longer than the timeout; each read stays within it.
            config.RequestTimeoutSeconds = 1;
            SlowProgress progress = new SlowProgress();

            UpdateResult result = await new UpdateService(_logger, new PackageValidationService())
                .InstallUpdateAsync(config, progress, CancellationToken.None);

            Assert.True(result.Success, result.UserMessage);
            // 100 shows the final report arrived despite the slow reports.
            Assert.Equal(100, progress.LastPercent);
            Assert.False(File.Exists(Path.Combine(clientDirectory, "maps", "stale.dat")));
            Assert.Equal("maps/world.dat", File.ReadAllText(Path.Combine(clientDirectory, "maps", "world.dat")));
            // The executable's content is its entry name, proving it came from the package.
            Assert.Equal("client.cmd", File.ReadAllText(LauncherPaths.GetClientExecutablePath(config)));
            // eventschedule.json under cache is expected to be left read-only.
            Assert.True(File.GetAttributes(Path.Combine(clientDirectory, "cache", "eventschedule.json")).HasFlag(FileAttributes.ReadOnly));

            // This writes the real local config, which Dispose restores.
            new ConfigService(_logger).SaveInstalledConfig(config);
            Assert.True(ClientConfig.TryReadClientVersion(LauncherPaths.LocalConfigPath, out string installedVersion, out string error), error);
            Assert.Equal("5.0", installedVersion);
        }

        [Fact]
        public async Task InstallUpdateAsync_FailsWithItsMessageAndLeavesTheClientFolder()
        {
            string clientDirectory = Path.Combine(LauncherPaths.BaseDirectory, _clientFolder);
            Directory.CreateDirectory(clientDirectory);
            File.WriteAllText(Path.Combine(clientDirectory, "keep.txt"), "keep");
            UpdateService updateService = new UpdateService(_logger, new PackageValidationService());
            string goodSha256 = ServePackage("client.cmd");
            // Each case changes one field of an otherwise valid config. Zeros never match the
            // package hash. evil.zip has no hash, so it reaches extraction, where its "../" entry
            // must be refused.
            List<(Action<ClientConfig> Setup, string Message)> cases = new List<(Action<ClientConfig>, string)>
            {
                (config => config.NewClientSha256 = new string('0', 64), ExtractFailedMessage),
                (config => { config.NewClientUrl = Url("evil.zip"); config.NewClientSha256 = null; }, ExtractFailedMessage),
                (config => config.NewClientUrl = config.NewClientUrl.Replace("https:", "http:"), "URL insegura para pacote do cliente: " + Url("client.zip").Replace("https:", "http:")),
                (config => config.NewClientUrl = Url("missing.zip"), "Falha ao baixar o pacote do cliente. Verifique sua conexão e tente novamente.")
            };
            // Written after goodSha256 was taken; client.zip itself is unchanged.
            using (ZipArchive archive = ZipFile.Open(Path.Combine(_siteFolder, "evil.zip"), ZipArchiveMode.Create))
            {
                WriteEntry(archive, "../evil.txt");
            }

            foreach ((Action<ClientConfig> setup, string message) in cases)
            {
                ClientConfig config = NewConfig("6.0");
                config.NewClientSha256 = goodSha256;
                setup(config);

                UpdateResult result = await updateService.InstallUpdateAsync(config, null, CancellationToken.None);

                Assert.False(result.Success);
                Assert.Equal(message, result.UserMessage);
                // After every failure the folder holds only keep.txt: nothing removed, nothing
                // added.
                Assert.Equal(new[] { Path.Combine(clientDirectory, "keep.txt") }, Directory.GetFiles(clientDirectory, "*", SearchOption.AllDirectories));
                // Extracting "../evil.txt" would have landed in BaseDirectory.
                Assert.False(File.Exists(Path.Combine(LauncherPaths.BaseDirectory, "evil.txt")));
            }
        }

        private ClientConfig NewConfig(string clientVersion)
        {
            return new ClientConfig
            {
                ClientVersion = clientVersion,
                LauncherVersion = "1.0",
                ClientFolder = _clientFolder,
                ClientExecutable = "client.cmd",
                NewClientUrl = Url("client.zip")
            };
        }

        private string Url(string fileName)
        {
            return "https://localhost:" + _port + "/" + fileName;
        }

        private void UseBootstrap(string fileName)
        {
            Environment.SetEnvironmentVariable("VALLAVIK_BOOTSTRAP_CONFIG_URL", Url(fileName));
        }

        private void Serve(string fileName, ClientConfig config)
        {
            File.WriteAllText(Path.Combine(_siteFolder, fileName), JsonConvert.SerializeObject(config));
        }

        /// <summary>
        /// Serves client.zip holding the given entries, each with its own name as content, and
        /// padding.dat of random bytes so that the download takes several reads. Returns its
        /// SHA-256 in lower case.
        /// </summary>
        private string ServePackage(params string[] entryNames)
        {
            string packagePath = Path.Combine(_siteFolder, "client.zip");
            // Create mode needs client.zip not to exist yet, so this can run once per test.
            using (ZipArchive archive = ZipFile.Open(packagePath, ZipArchiveMode.Create))
            {
                // Random bytes do not compress, so the package stays about 500 KB.
                using (Stream stream = archive.CreateEntry("padding.dat").Open())
                {
                    stream.Write(RandomNumberGenerator.GetBytes(500000));
                }

                foreach (string entryName in entryNames)
                {
                    WriteEntry(archive, entryName);
                }
            }

            return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(packagePath))).ToLowerInvariant();
        }

        private static void WriteEntry(ZipArchive archive, string entryName)
        {
            using (Stream stream = archive.CreateEntry(entryName).Open())
            {
                byte[] content = Encoding.UTF8.GetBytes(entryName);
                stream.Write(content, 0, content.Length);
            }
        }

        /// <summary>
        /// Reports on the download's own thread and waits each time, as a slow link would.
        /// </summary>
        private sealed class SlowProgress : IProgress<DownloadProgressInfo>
        {
            public int LastPercent { get; private set; }

            /// <summary>
            /// Runs on the caller's thread, unlike Progress&lt;T&gt;, so each sleep holds up the
            /// download between reads.
            /// </summary>
            public void Report(DownloadProgressInfo value)
            {
                LastPercent = value.Percent;
                Thread.Sleep(250);
            }
        }

        private static byte[] ReadIfExists(string path)
        {
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private static void Restore(string path, byte[] content)
        {
            if (content == null)
            {
                // File.Delete does nothing when the file is already gone.
                File.Delete(path);
            }
            else
            {
                File.WriteAllBytes(path, content);
            }
        }
    }
}
