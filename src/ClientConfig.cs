/*
 * Describes the launcher configuration as JSON-bound properties, with helpers that turn raw JSON
 * or a file on disk into usable values. TryDeserialize binds a whole document and then calls
 * NormalizeDefaults, so callers get a non-null folder list and a positive request timeout.
 * TryReadClientVersion reads only the clientVersion field from a file without binding the rest.
 * Both Try methods catch the exception types they expect and report failure through a false return
 * and a message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace VallaVik
{
    public sealed class ClientConfig
    {
        [JsonProperty("clientVersion")]
        public string ClientVersion { get; set; }

        [JsonProperty("launcherVersion")]
        public string LauncherVersion { get; set; }

        [JsonProperty("replaceFolders")]
        public bool ReplaceFolders { get; set; }

        [JsonProperty("replaceFolderName")]
        public List<ReplaceFolderName> ReplaceFolderName { get; set; } = new List<ReplaceFolderName>();

        [JsonProperty("clientFolder")]
        public string ClientFolder { get; set; }

        [JsonProperty("newClientUrl")]
        public string NewClientUrl { get; set; }

        [JsonProperty("newClientSha256")]
        public string NewClientSha256 { get; set; }

        [JsonProperty("newConfigUrl")]
        public string NewConfigUrl { get; set; }

        [JsonProperty("clientExecutable")]
        public string ClientExecutable { get; set; }

        [JsonProperty("createDesktopShortcut")]
        public bool CreateDesktopShortcut { get; set; }

        [JsonProperty("requestTimeoutSeconds")]
        public int RequestTimeoutSeconds { get; set; } = LauncherDefaults.DefaultRequestTimeoutSeconds;

        [JsonProperty("allowInsecureUrls")]
        public bool AllowInsecureUrls { get; set; }

        /// <summary>
        /// Not serialized. Yields the trimmed names of entries that are non-null and not blank, so
        /// [{"name":" Data "}, null, {"name":""}] produces only "Data". The query is evaluated
        /// again on each enumeration.
        /// </summary>
        [JsonIgnore]
        public IEnumerable<string> ReplaceFolderNames
        {
            get
            {
                if (ReplaceFolderName == null)
                {
                    return Enumerable.Empty<string>();
                }

                return ReplaceFolderName
                    .Where(folder => folder != null && !string.IsNullOrWhiteSpace(folder.Name))
                    .Select(folder => folder.Name.Trim());
            }
        }

        public void NormalizeDefaults()
        {
            if (ReplaceFolderName == null)
            {
                ReplaceFolderName = new List<ReplaceFolderName>();
            }

            if (RequestTimeoutSeconds <= 0)
            {
                RequestTimeoutSeconds = LauncherDefaults.DefaultRequestTimeoutSeconds;
            }
        }

        /// <summary>
        /// Returns the value NormalizeDefaults would store, without changing the object, so it also
        /// works on a config that was never normalized.
        /// </summary>
        public int GetRequestTimeoutSeconds()
        {
            if (RequestTimeoutSeconds <= 0)
            {
                return LauncherDefaults.DefaultRequestTimeoutSeconds;
            }

            return RequestTimeoutSeconds;
        }

        public static bool TryDeserialize(string json, out ClientConfig config, out string error)
        {
            config = null;
            error = string.Empty;

            // Whitespace-only input fails before parsing. Only JsonException is caught below, so
            // any other exception reaches the caller.
            if (string.IsNullOrWhiteSpace(json))
            {
                error = "Arquivo de configuração vazio.";
                return false;
            }

            try
            {
                config = JsonConvert.DeserializeObject<ClientConfig>(json);
                // Deserializing input such as the literal null yields no object, and that is
                // reported as invalid rather than passed on.
                if (config == null)
                {
                    error = "Configuração inválida.";
                    return false;
                }

                config.NormalizeDefaults();
                return true;
            }
            catch (JsonException ex)
            {
                error = "JSON de configuração inválido: " + ex.Message;
                return false;
            }
        }

        public static bool TryReadClientVersion(string localConfigPath, out string clientVersion, out string error)
        {
            clientVersion = string.Empty;
            error = string.Empty;

            if (!File.Exists(localConfigPath))
            {
                error = "Arquivo de versão local não encontrado.";
                return false;
            }

            try
            {
                // Parses into a generic JSON object, so other fields are ignored and only a
                // non-blank clientVersion is required. The value returned is trimmed.
                JObject parsed = JObject.Parse(File.ReadAllText(localConfigPath));
                string value = parsed.Value<string>("clientVersion");

                if (string.IsNullOrWhiteSpace(value))
                {
                    error = "Campo clientVersion ausente na configuração local.";
                    return false;
                }

                clientVersion = value.Trim();
                return true;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is JsonException)
            {
                error = "Falha ao ler versão local: " + ex.Message;
                return false;
            }
        }
    }

    /// <summary>
    /// One entry of the replaceFolderName array, whose elements are objects holding a name.
    /// </summary>
    public sealed class ReplaceFolderName
    {
        [JsonProperty("name")]
        public string Name { get; set; }
    }
}
