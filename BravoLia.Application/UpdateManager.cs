/*
 * Asks a remote update service whether a newer application version exists, downloads the installer
 * and starts it before ending the current process. CheckForUpdateAsync resolves the base URL in
 * order: explicit argument, then api_url from a local JSON config, then the built-in default. It
 * reads the JSON answer into an UpdateCheckResult. Callers pass its DownloadUrl to
 * DownloadUpdateAsync, then pass the returned path to LaunchInstallerAndExit. Every HTTP call goes
 * through one static HttpClient shared by all callers.
 */
using BravoLia.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Application
{
    /// <summary>
    /// The defaults describe a failed check with no update, with CurrentVersion filled from
    /// AppVersionInfo.
    /// </summary>
    public class UpdateCheckResult
    {
        public bool Success { get; set; } = false;
        public bool UpdateAvailable { get; set; } = false;
        public string CurrentVersion { get; set; } = AppVersionInfo.Version;
        public string LatestVersion { get; set; } = string.Empty;
        public string DownloadUrl { get; set; } = string.Empty;
        public string ReleaseNotes { get; set; } = string.Empty;
        public bool IsMandatory { get; set; } = false;
        public string Sha256Checksum { get; set; } = string.Empty;
        public string ErrorMessage { get; set; } = string.Empty;
    }

    public class UpdateManager
    {
        private static readonly HttpClient _httpClient;
        public const string DefaultApiUrl = "https://pos-updates.example/api";

        static UpdateManager()
        {
            var handler = new HttpClientHandler();
            // The 15-second timeout bounds the check request, which takes no cancellation token.
            // Exceeding it throws, and the check method catches that and reports it as an error.
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }

        /// <summary>
        /// Vérifie si une nouvelle version de POSVEEP est disponible.
        /// </summary>
        public static async Task<UpdateCheckResult> CheckForUpdateAsync(string apiUrl = null)
        {
            string currentVer = AppVersionInfo.Version;
            var result = new UpdateCheckResult { CurrentVersion = currentVer };

            // The resolved URL has no trailing slash, so appending "/update/check" yields a single
            // separator.
            string endpoint = ResolveApiUrl(apiUrl);

            try
            {
                string url = $"{endpoint}/update/check?currentVersion={Uri.EscapeDataString(currentVer)}";
                var response = await _httpClient.GetAsync(url);

                // A non-2xx answer returns Success false with the status code, and UpdateAvailable
                // stays false.
                if (!response.IsSuccessStatusCode)
                {
                    result.Success = false;
                    result.ErrorMessage = $"Le serveur de mise à jour a répondu avec le code {response.StatusCode}.";
                    return result;
                }

                string jsonString = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(jsonString);
                var root = doc.RootElement;

                // Adapte aux retours formatés "data" du serveur ou général
                var dataNode = root.TryGetProperty("data", out var d) ? d : root;

                // Fields are read from a "data" envelope when present, otherwise from the root. A
                // missing field or a JSON null becomes an empty string. A value of the wrong JSON
                // type makes GetString or GetBoolean throw, which the catch below reports.
                string latestVer = dataNode.TryGetProperty("latestVersion", out var lv) ? (lv.GetString() ?? "") : "";
                string downloadUrl = dataNode.TryGetProperty("downloadUrl", out var durl) ? (durl.GetString() ?? "") : "";
                string notes = dataNode.TryGetProperty("releaseNotes", out var rn) ? (rn.GetString() ?? "") : "";
                // Absent means not mandatory.
                bool mandatory = dataNode.TryGetProperty("mandatory", out var m) && m.GetBoolean();
                string sha256 = dataNode.TryGetProperty("sha256", out var s) ? (s.GetString() ?? "") : "";

                // A blank latest version never counts as an update. Otherwise the comparison is
                // left to AppVersionInfo.IsNewerThan.
                bool isNewer = !string.IsNullOrWhiteSpace(latestVer) && AppVersionInfo.IsNewerThan(latestVer, currentVer);

                result.Success = true;
                result.UpdateAvailable = isNewer;
                // A blank latest version is reported as the current version.
                result.LatestVersion = string.IsNullOrWhiteSpace(latestVer) ? currentVer : latestVer;
                result.DownloadUrl = downloadUrl;
                result.ReleaseNotes = notes;
                result.IsMandatory = mandatory;
                result.Sha256Checksum = sha256;

                return result;
            }
            catch (Exception ex)
            {
                // Parse errors, timeouts and network failures all end here, with the exception
                // text appended to the message.
                result.Success = false;
                result.ErrorMessage = "Impossible de joindre le service de mise à jour (" + ex.Message + ").";
                return result;
            }
        }

        /// <summary>
        /// Télécharge le fichier d'installation de mise à jour dans le dossier temporaire local.
        /// </summary>
        public static async Task<string> DownloadUpdateAsync(string downloadUrl, string destinationPath = null, IProgress<double> progress = null, CancellationToken ct = default)
        {
            // Unlike the check, this method reports problems by throwing instead of returning a
            // result object.
            if (string.IsNullOrWhiteSpace(downloadUrl))
                throw new ArgumentException("L'URL de téléchargement est invalide.", nameof(downloadUrl));

            // Définir le dossier cible
            if (string.IsNullOrWhiteSpace(destinationPath))
            {
                // The default target is a fixed name in a temp subfolder. FileMode.Create below
                // truncates it, so each download replaces the previous file.
                string updateDir = Path.Combine(Path.GetTempPath(), "POSVEEP_Updates");
                if (!Directory.Exists(updateDir))
                    Directory.CreateDirectory(updateDir);

                destinationPath = Path.Combine(updateDir, "POSVEEP-Setup-Update.exe");
            }

            // ResponseHeadersRead lets copying start before the body is fully received. A non-2xx
            // status throws before the destination file is opened.
            using var response = await _httpClient.GetAsync(downloadUrl, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();

            // Without a Content-Length header this is -1, and no progress is reported.
            long totalBytes = response.Content.Headers.ContentLength ?? -1L;

            await using var contentStream = await response.Content.ReadAsStreamAsync(ct);
            await using var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true);

            var buffer = new byte[81920];
            long totalRead = 0;
            int read;

            // The loop ends when ReadAsync returns 0. Cancelling through ct throws out of the
            // loop.
            while ((read = await contentStream.ReadAsync(buffer.AsMemory(0, buffer.Length), ct)) > 0)
            {
                await fileStream.WriteAsync(buffer.AsMemory(0, read), ct);
                totalRead += read;

                if (totalBytes > 0 && progress != null)
                {
                    // Percent of the declared length received so far. For example, 40,960 of
                    // 163,840 bytes reports 25.0.
                    double percent = (double)totalRead / totalBytes * 100.0;
                    progress.Report(percent);
                }
            }

            return destinationPath;
        }

        /// <summary>
        /// Lance l'exécutable d'installation et coupe l'application actuelle pour permettre au fichier de se remplacer.
        /// </summary>
        public static void LaunchInstallerAndExit(string installerPath, bool silent = false)
        {
            // A missing installer throws before any process is started.
            if (!File.Exists(installerPath))
                throw new FileNotFoundException("Le fichier d'installation spécifié est introuvable.", installerPath);

            // /SILENT is added only in silent mode, and /CLOSEAPPLICATIONS is always passed.
            // UseShellExecute starts the file through the shell.
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = installerPath,
                Arguments = silent ? "/SILENT /CLOSEAPPLICATIONS /RESTARTAPPLICATIONS" : "/CLOSEAPPLICATIONS",
                UseShellExecute = true
            };

            // The installer is not awaited: the process exits with code 0 right after starting it,
            // so nothing after a call to this method runs.
            Process.Start(startInfo);

            // Arrêt propre de l'application
            Environment.Exit(0);
        }

        /// <summary>
        /// Résout dynamiquement l'URL de base de l'API cloud (lit posveep-config.json).
        /// </summary>
        private static string ResolveApiUrl(string customUrl)
        {
            // An explicit URL wins over any config file, with trailing slashes removed.
            if (!string.IsNullOrWhiteSpace(customUrl))
                return customUrl.TrimEnd('/');

            // Recherche dans les fichiers de configuration locaux
            string[] searchPaths = new[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "posveep-config.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posveep-config.json")
            };

            // The machine-wide CommonApplicationData config is checked before the one beside the
            // executable, and the first non-blank api_url wins.
            foreach (var path in searchPaths)
            {
                try
                {
                    if (File.Exists(path))
                    {
                        var content = File.ReadAllText(path);
                        using var doc = JsonDocument.Parse(content);
                        if (doc.RootElement.TryGetProperty("api_url", out var apiUrlNode))
                        {
                            // A non-string api_url makes GetString throw. That, or an unreadable
                            // or malformed file, moves the search on to the next path.
                            string parsed = apiUrlNode.GetString();
                            if (!string.IsNullOrWhiteSpace(parsed))
                                return parsed.TrimEnd('/');
                        }
                    }
                }
                catch
                {
                    continue;
                }
            }

            // Valeur de secours (Default) pointant sur le serveur de production
            return DefaultApiUrl;
        }
    }
}
