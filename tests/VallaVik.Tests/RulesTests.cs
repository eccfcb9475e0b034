using System;
using System.IO;
using Xunit;

namespace VallaVik.Tests
{
    public class RulesTests
    {
        [Fact]
        public void TryDeserialize_RejectsEmptyAndBadJson()
        {
            // Whitespace counts as empty, and config is null on failure.
            Assert.False(ClientConfig.TryDeserialize("  ", out ClientConfig config, out string error));
            Assert.Null(config);
            Assert.Equal("Arquivo de configuração vazio.", error);

            // Truncated JSON gives the prefix followed by the parser's own message.
            Assert.False(ClientConfig.TryDeserialize("{ \"clientVersion\": ", out config, out error));
            Assert.StartsWith("JSON de configuração inválido: ", error);
        }

        [Fact]
        public void TryReadClientVersion_FailsOnMissingFileBadJsonAndMissingVersion()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".json");
            try
            {
                Assert.False(ClientConfig.TryReadClientVersion(path, out string version, out string error));
                Assert.Equal("Arquivo de versão local não encontrado.", error);

                File.WriteAllText(path, "{ nope");
                Assert.False(ClientConfig.TryReadClientVersion(path, out version, out error));
                Assert.StartsWith("Falha ao ler versão local: ", error);

                // A whitespace-only version counts as missing.
                File.WriteAllText(path, "{ \"clientVersion\": \" \" }");
                Assert.False(ClientConfig.TryReadClientVersion(path, out version, out error));
                Assert.Equal("Campo clientVersion ausente na configuração local.", error);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GetClientExecutablePath_ResolvesRootedSubFolderAndBareNames()
        {
            string rooted = Path.Combine(Path.GetTempPath(), "client.exe");
            string clientDirectory = Path.Combine(LauncherPaths.BaseDirectory, "Client");

            // A rooted executable is returned as is, and ClientFolder is ignored.
            Assert.Equal(rooted, LauncherPaths.GetClientExecutablePath(new ClientConfig { ClientFolder = "Client", ClientExecutable = rooted }));
            // The folder and executable are trimmed, and "bin/client.exe" resolves under the
            // client folder.
            Assert.Equal(
                Path.Combine(clientDirectory, "bin", "client.exe"),
                LauncherPaths.GetClientExecutablePath(new ClientConfig { ClientFolder = " Client ", ClientExecutable = "bin/client.exe" }));
            Assert.Equal(
                Path.Combine(clientDirectory, "client.exe"),
                LauncherPaths.GetClientExecutablePath(new ClientConfig { ClientFolder = "Client", ClientExecutable = " client.exe " }));
            // An empty config gives an empty string rather than an exception.
            Assert.Equal(string.Empty, LauncherPaths.GetClientExecutablePath(new ClientConfig()));
        }

        [Fact]
        public void Percent_IsZeroForUnknownTotalRoundedAndCapped()
        {
            // A negative total means unknown size and gives 0.
            Assert.Equal(0, new DownloadProgressInfo(10, -1).Percent);
            // 2 of 3 is 66.67, which rounds up to 67 rather than truncating to 66.
            Assert.Equal(67, new DownloadProgressInfo(2, 3).Percent);
            // 300 of 200 would be 150, capped at 100.
            Assert.Equal(100, new DownloadProgressInfo(300, 200).Percent);
        }

        [Fact]
        public void TryValidateRemoteUrl_RefusesHttpUnlessAllowedAndBadUrls()
        {
            Assert.False(ConfigService.TryValidateRemoteUrl("http://localhost/a.zip", false, "pacote do cliente", out Uri uri, out string error));
            // uri is null whenever validation fails.
            Assert.Null(uri);
            Assert.Equal("URL insegura para pacote do cliente: http://localhost/a.zip", error);

            Assert.True(ConfigService.TryValidateRemoteUrl("http://localhost/a.zip", true, "pacote do cliente", out uri, out error));
            Assert.Equal("localhost", uri.Host);

            Assert.False(ConfigService.TryValidateRemoteUrl("not a url", true, "pacote do cliente", out uri, out error));
            Assert.Equal("URL inválida para pacote do cliente: not a url", error);

            // Blank input reports a missing URL, not an invalid one.
            Assert.False(ConfigService.TryValidateRemoteUrl(" ", true, "pacote do cliente", out uri, out error));
            Assert.Equal("URL ausente para pacote do cliente.", error);
        }
    }
}
