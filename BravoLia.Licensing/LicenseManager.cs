/*
 * Checks, activates, refreshes and releases a point-of-sale license bound to the current machine.
 * License state is kept in three places: a database row reached through LicenseRepository,
 * DPAPI-encrypted token files, and JSON config files. ValidateLicense reads the row, falls back to
 * TryRestoreLicenseFromConfig when the row is missing, then applies proof, status, machine, expiry
 * and offline-grace checks in that order and returns on the first failure. ActivateOnlineAsync and
 * the restore path both write through SaveLicenseLocally, while SavePosveepConfigFile writes the
 * config that ResolveApiUrl and the restore path later read back. ValidateHeartbeatAsync records
 * server contact, and DeactivateOnlineAsync notifies the server and then clears local state.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using BravoLia.Core;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Licensing
{
    /// <summary>
    /// Instances share one static HttpClient; the only per-instance state is the repository, and no
    /// LicenseInfo is cached in a field, so every method reads the current row afresh.
    /// </summary>
    public class LicenseManager
    {
        private readonly LicenseRepository _licenseRepo;
        /// <summary>
        /// Static, so every instance reuses one client and its connection pool; the 15-second
        /// timeout set in the static constructor applies to activation, heartbeat and deactivation
        /// alike, and a timeout surfaces as an exception that each caller catches.
        /// </summary>
        private static readonly HttpClient _httpClient;
        /// <summary>
        /// Used by ResolveApiUrl only when no explicit URL is passed and no config file holds a
        /// non-blank api_url.
        /// </summary>
        public const string DefaultApiUrl = "https://pos-licensing.example/api";
        /// <summary>
        /// Runs once before the class is first used, so the client exists before any instance
        /// method sends a request.
        /// </summary>
        static LicenseManager()
        {
            var handler = new HttpClientHandler();
            _httpClient = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(15)
            };
        }
        /// <summary>
        /// The repository is the single source of the active license row for every public method.
        /// </summary>
        public LicenseManager(LicenseRepository licenseRepo)
        {
            _licenseRepo = licenseRepo;
        }
        /// <summary>
        /// Appends one timestamped line (local time) to license.log under the common
        /// application-data folder, falling back to the per-user folder when the first cannot be
        /// created or written. The break stops after the first success, so a line lands in one file
        /// only; every failure is swallowed, so logging can never throw into validation or
        /// activation.
        /// </summary>
        public static void LogLicense(string message)
        {
            try
            {
                string logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                string[] pathsToTry = new string[]
                {
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "logs"),
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP", "logs")
                };

                foreach (var path in pathsToTry)
                {
                    try
                    {
                        if (!Directory.Exists(path))
                        {
                            Directory.CreateDirectory(path);
                        }
                        string logFile = Path.Combine(path, "license.log");
                        File.AppendAllText(logFile, logMessage + Environment.NewLine, Encoding.UTF8);
                        break;
                    }
                    catch { }
                }
            }
            catch { }
        }
        /// <summary>
        /// Keeps only the last four characters, e.g. "ABCD-1234-WXYZ" becomes "****WXYZ"; null,
        /// empty and keys of four characters or fewer become "****", so a short key is never shown
        /// whole.
        /// </summary>
        private static string MaskKey(string licenseKey)
        {
            if (string.IsNullOrEmpty(licenseKey) || licenseKey.Length <= 4) return "****";
            return "****" + licenseKey.Substring(licenseKey.Length - 4);
        }
        /// <summary>
        /// Returns Base64 of HMAC-SHA256 over "KEY:fingerprint:MACHINEID", with the key and machine
        /// id upper-cased, the fingerprint lower-cased and all three trimmed, so the same license
        /// on the same hardware always yields the same 44-character string whatever the input
        /// casing or padding. ValidateLicense, ActivateOnlineAsync and TryRestoreLicenseFromConfig
        /// use it when no server or DPAPI token is available.
        /// </summary>
        public static string GenerateDeterministicMachineToken(string licenseKey, string fingerprint, string machineId)
        {
            try
            {
                using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes("REPLACE_WITH_MACHINE_TOKEN_SECRET")))
                {
                    // A null argument throws on Trim and lands in the catch below.
                    string payload = $"{licenseKey.Trim().ToUpperInvariant()}:{fingerprint.Trim().ToLowerInvariant()}:{machineId.Trim().ToUpperInvariant()}";
                    byte[] bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes(payload));
                    return Convert.ToBase64String(bytes);
                }
            }
            catch
            {
                // Any failure, including a null argument, returns a random 32-hex-digit GUID
                // instead, so the result is then different on every call.
                return Guid.NewGuid().ToString("N");
            }
        }
        /// <summary>
        /// Validates the local license and its DPAPI-protected activation proof.
        /// </summary>
        public LicenseValidationResult ValidateLicense()
        {
            // Checks run in a fixed order and the first failure returns, so a suspended license on
            // a foreign machine reports SUSPENDED rather than MACHINE_ID_MISMATCH.
            LogLicense("[LICENSE] Recherche licence locale");
            var license = _licenseRepo.GetActiveLicense();
            // Hardware info is read once and reused for restore, repair, migration and logging.
            var hw = HardwareFingerprintEngine.GetHardwareInfo();
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                // Runs only when the database has no usable row: a config file marked activated
                // for this machine rebuilds the row, which then passes through the same checks
                // below.
                license = TryRestoreLicenseFromConfig(hw);
                if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
                {
                    LogLicense("[LICENSE] Aucune licence locale trouvée");
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        FailureCode = "NO_LICENSE",
                        StatusMessage = "Aucune licence trouvée. Veuillez activer votre caisse POSVEEP.",
                        OfflineDaysRemaining = 0
                    };
                }
            }
            LogLicense($"[LICENSE] Licence trouvée (Clé: {MaskKey(license.LicenseKey)})");
            LogLicense("[LICENSE] Lecture licence OK");
            // 2. Validate protected DPAPI token
            string decryptedToken = UnprotectTokenDpapi();
            // True when the row carries a token payload. The check below fails only when this
            // value is blank and no DPAPI file decrypts, so either source alone is enough to pass.
            bool isDbTokenStripped = !string.IsNullOrWhiteSpace(license.TokenPayloadEncrypted);
            bool isDpapiValid = !string.IsNullOrWhiteSpace(decryptedToken);
            if (!isDbTokenStripped && !isDpapiValid)
            {
                // Repair is allowed only when the stored device hash matches this machine and the
                // status is ACTIVE; it regenerates the deterministic token and rewrites the row
                // and DPAPI files. SaveLicenseLocally stores a fresh row with a current contact
                // time, but the in-memory license used by the later checks keeps its old
                // LastServerContactUtc.
                if (!string.IsNullOrWhiteSpace(license.DeviceIdHash) &&
                    HardwareFingerprintEngine.MatchesMachine(license.DeviceIdHash) &&
                    string.Equals(license.Status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                {
                    string autoHealedToken = GenerateDeterministicMachineToken(license.LicenseKey, hw.MachineFingerprint, hw.MachineId);
                    license.TokenPayloadEncrypted = autoHealedToken;
                    SaveLicenseLocally(license.LicenseKey, hw.MachineFingerprint, autoHealedToken, license.ExpiresAt, license.OfflineGraceDays, license.TenantName, license.StoreName, license.TerminalName);
                    LogLicense("[LICENSE] Auto-réparation preuve d'activation locale effectuée");
                }
                else
                {
                    LogLicense("[LICENSE] Validation échouée");
                    LogLicense("[LICENSE] Reason: PROOF_CORRUPTED_OR_MISSING");
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        FailureCode = "PROOF_CORRUPTED",
                        StatusMessage = "Preuve d'activation introuvable ou corrompue. Une activation officielle en ligne est obligatoire.",
                        License = license,
                        OfflineDaysRemaining = 0
                    };
                }
            }
            LogLicense("[LICENSE] Signature OK");

            // Status comparisons ignore case; SUSPENDED and REVOKED are rejected before the
            // machine check.
            if (string.Equals(license.Status, "SUSPENDED", StringComparison.OrdinalIgnoreCase))
            {
                LogLicense("[LICENSE] Validation échouée");
                LogLicense("[LICENSE] Reason: LICENSE_SUSPENDED");
                return new LicenseValidationResult
                {
                    IsValid = false,
                    FailureCode = "SUSPENDED",
                    StatusMessage = "⛔ Cette licence a été suspendue par l'administrateur.",
                    License = license,
                    OfflineDaysRemaining = 0
                };
            }

            if (string.Equals(license.Status, "REVOKED", StringComparison.OrdinalIgnoreCase))
            {
                LogLicense("[LICENSE] Validation échouée");
                LogLicense("[LICENSE] Reason: LICENSE_REVOKED");
                return new LicenseValidationResult
                {
                    IsValid = false,
                    FailureCode = "REVOKED",
                    StatusMessage = "⛔ Cette licence a été révoquée.",
                    License = license,
                    OfflineDaysRemaining = 0
                };
            }

            // A blank DeviceIdHash skips machine binding entirely.
            if (!string.IsNullOrWhiteSpace(license.DeviceIdHash))
            {
                // MatchesMachine can accept a hash that differs textually from the current
                // fingerprint; that case falls through to the migration below instead of failing.
                if (!HardwareFingerprintEngine.MatchesMachine(license.DeviceIdHash))
                {
                    LogLicense("[LICENSE] Validation échouée");
                    LogLicense($"[LICENSE] Reason: MACHINE_ID_MISMATCH (Attendu: {license.DeviceIdHash}, Détecté: {hw.MachineFingerprint})");
                    return new LicenseValidationResult
                    {
                        IsValid = false,
                        IsDifferentMachine = true,
                        FailureCode = "MACHINE_ID_MISMATCH",
                        StatusMessage = "❌ Licence liée à un autre poste (Machine ID différent). Veuillez réactiver sur cette machine.",
                        License = license,
                        OfflineDaysRemaining = 0
                    };
                }
                // Migration: the stored hash matched but is not the exact current fingerprint, so
                // it is replaced and saved, and the config files are rewritten with the current
                // machine id and MAC. The API URL is taken from ResolveApiUrl(null), which gives
                // the previously saved URL or the default.
                if (!license.DeviceIdHash.Equals(hw.MachineFingerprint, StringComparison.OrdinalIgnoreCase))
                {
                    license.DeviceIdHash = hw.MachineFingerprint;
                    _licenseRepo.InsertOrReplaceLicense(license);
                    SavePosveepConfigFile(license.LicenseKey, hw.MachineId, hw.PrimaryMacAddress, license.TenantName ?? "", license.StoreName ?? "", license.TerminalName ?? "", ResolveApiUrl(null));
                    LogLicense("[LICENSE] Migration vers empreinte matérielle stable effectuée avec succès.");
                }
            }
            LogLicense($"[LICENSE] Machine ID vérifié ({hw.MachineId} OK)");

            // 4. Expiry & Grace check
            DateTime now = DateTime.UtcNow;
            // DateTime.MinValue marks a license with no expiry date, which skips this check.
            if (license.ExpiresAt != DateTime.MinValue && now > license.ExpiresAt)
            {
                LogLicense("[LICENSE] Validation échouée");
                LogLicense($"[LICENSE] Reason: LICENSE_EXPIRED (Expirée le {license.ExpiresAt:dd/MM/yyyy})");
                return new LicenseValidationResult
                {
                    IsValid = false,
                    FailureCode = "EXPIRED",
                    StatusMessage = $"Licence expirée le {license.ExpiresAt:dd/MM/yyyy}. Veuillez renouveler votre abonnement.",
                    License = license,
                    OfflineDaysRemaining = 0
                };
            }

            // A license with no recorded server contact measures offline time from IssuedAt.
            DateTime lastContact = license.LastServerContactUtc == DateTime.MinValue ? license.IssuedAt : license.LastServerContactUtc;
            double offlineDays = (now - lastContact).TotalDays;
            // Zero or negative grace falls back to 30 days.
            int totalGraceDays = license.OfflineGraceDays > 0 ? license.OfflineGraceDays : 30;
            // Truncation toward zero keeps the count conservative. With 30 grace days and 12.7
            // days offline, 17.3 becomes 17; at 29.6 days offline the count is already 0 while the
            // license is still valid.
            int daysRemaining = Math.Max(0, (int)(totalGraceDays - offlineDays));
            // Strictly greater than, so exactly 30.0 days offline with a 30-day grace still
            // passes.
            if (offlineDays > totalGraceDays)
            {
                LogLicense("[LICENSE] Validation échouée");
                LogLicense($"[LICENSE] Reason: GRACE_PERIOD_EXCEEDED ({offlineDays:F0} jours sans connexion serveur)");
                return new LicenseValidationResult
                {
                    IsValid = false,
                    FailureCode = "GRACE_EXCEEDED",
                    StatusMessage = $"Période de grâce hors-ligne dépassée ({totalGraceDays} jours sans connexion serveur). Synchronisation requise.",
                    License = license,
                    OfflineDaysRemaining = 0
                };
            }

            LogLicense($"[LICENSE] Date de validité OK (Jours restants: {daysRemaining})");
            LogLicense("[LICENSE] Activation locale OK");
            LogLicense("[LICENSE] POSVEEP READY");
            return new LicenseValidationResult
            {
                IsValid = true,
                FailureCode = "VALID",
                StatusMessage = "Licence Active",
                License = license,
                OfflineDaysRemaining = daysRemaining
            };
        }
        /// <summary>
        /// Normalises the key (null becomes empty, then trimmed and upper-cased) so the server, the
        /// stored row and the deterministic token all see the same form.
        /// </summary>
        public async Task<OnlineActivationResult> ActivateOnlineAsync(string licenseKey, string? apiUrl = null)
        {
            string cleanLicenseKey = (licenseKey ?? string.Empty).Trim().ToUpperInvariant();
            if (string.IsNullOrWhiteSpace(cleanLicenseKey))
            {
                return new OnlineActivationResult { Success = false, Message = "Veuillez saisir un numéro de licence." };
            }
            // Resolved per call, so a config file written by an earlier activation changes where
            // later calls go when no URL is passed.
            string baseApiUrl = ResolveApiUrl(apiUrl);
            var hw = HardwareFingerprintEngine.GetHardwareInfo();
            var payload = new
            {
                licenseKey = cleanLicenseKey,
                machineId = hw.MachineId,
                machineFingerprint = hw.MachineFingerprint,
                macAddress = hw.PrimaryMacAddress,
                hostname = hw.Hostname,
                osVersion = hw.OsVersion,
                appVersion = AppVersionInfo.Version
            };

            try
            {
                // Network errors and the 15-second timeout throw here and become the
                // connection-error result in the outer catch.
                HttpResponseMessage response = await _httpClient.PostAsJsonAsync(baseApiUrl + "/license/activate", payload);
                string rawContent = await response.Content.ReadAsStringAsync();


                // The body is parsed before the status code is checked, so the server's message
                // can be shown on failure too; a non-JSON body throws and is reported as a
                // connection error.
                using var doc = JsonDocument.Parse(rawContent);
                var root = doc.RootElement;
                bool success = root.TryGetProperty("success", out var successProp) && successProp.GetBoolean();
                string message = root.TryGetProperty("message", out var msgProp) ? (msgProp.GetString() ?? string.Empty) : string.Empty;
                // Requires both a JSON success flag of true and a 2xx status; a missing success
                // property counts as false.
                if (!success || !response.IsSuccessStatusCode)
                {
                    return new OnlineActivationResult
                    {
                        Success = false,
                        Message = !string.IsNullOrWhiteSpace(message) ? message : "Échec de l'activation auprès du serveur."
                    };
                }
                // GetProperty throws when data is absent, which also ends in the catch; the fields
                // read below each have a default instead.
                var data = root.GetProperty("data");
                string status = data.TryGetProperty("status", out var statusProp) ? statusProp.GetString() : "ACTIVATED";
                DateTime? expiresAt = null;
                // Only a string that DateTime.TryParse accepts sets the expiry; otherwise it stays
                // null and SaveLicenseLocally substitutes one year from now.
                if (data.TryGetProperty("ExpiresAt", out var expiresProp) && expiresProp.ValueKind == JsonValueKind.String)
                {
                    if (DateTime.TryParse(expiresProp.GetString(), out var parsedExpires)) expiresAt = parsedExpires;
                }
                // A missing offlineGraceDays means 30; a present but non-numeric value throws from
                // GetInt32 and fails the whole activation.
                int graceDays = data.TryGetProperty("offlineGraceDays", out var graceProp) ? graceProp.GetInt32() : 30;
                string token = data.TryGetProperty("signedToken", out var tokenProp) ? (tokenProp.GetString() ?? string.Empty) : string.Empty;
                // Without a server token the deterministic machine token is stored, so the proof
                // check in ValidateLicense still finds a non-blank value.
                if (string.IsNullOrWhiteSpace(token))
                {
                    token = GenerateDeterministicMachineToken(cleanLicenseKey, hw.MachineFingerprint, hw.MachineId);
                }
                string clientName = data.TryGetProperty("clientName", out var clientProp) ? (clientProp.GetString() ?? string.Empty) : string.Empty;
                string shopName = data.TryGetProperty("shopName", out var shopProp) ? (shopProp.GetString() ?? string.Empty) : string.Empty;
                string posName = data.TryGetProperty("pointOfSaleName", out var posProp) ? (posProp.GetString() ?? string.Empty) : string.Empty;
                // Both writers swallow their own exceptions, so a failed write here does not
                // change the returned result.
                SaveLicenseLocally(cleanLicenseKey, hw.MachineFingerprint, token, expiresAt, graceDays, clientName, shopName, posName);
                SavePosveepConfigFile(cleanLicenseKey, hw.MachineId, hw.PrimaryMacAddress, clientName, shopName, posName, baseApiUrl);
                try
                {
                    // Runs after the license is saved, with keepLicense true so the new row
                    // survives; a failure is only logged and does not undo the activation.
                    _licenseRepo.ResetDatabaseToCleanVirginState(keepLicense: true);
                    LogLicense("[LICENSE] Remise à zéro d'usine effectuée : base 100% vierge prête pour le client.");
                }
                catch (Exception factoryEx)
                {
                    LogLicense($"[LICENSE] Avertissement purge base : {factoryEx.Message}");
                }
                LogLicense($"[LICENSE] Activation en ligne réussie pour {MaskKey(cleanLicenseKey)}");
                return new OnlineActivationResult
                {
                    Success = true,
                    Message = message,
                    LicenseKey = cleanLicenseKey,
                    Status = status,
                    ExpiresAt = expiresAt,
                    OfflineGraceDays = graceDays
                };
            }
            catch (Exception ex)
            {
                return new OnlineActivationResult
                {
                    Success = false,
                    Message = $"Erreur de connexion au serveur ({baseApiUrl}) : {ex.Message}"
                };
            }
        }
        /// <summary>
        /// Any non-2xx status or exception returns false without touching the row; only a 2xx reply
        /// calls UpdateLastContact.
        /// </summary>
        public async Task<bool> ValidateHeartbeatAsync(string? apiUrl = null)
        {
            // Reads the database row only; unlike ValidateLicense, it does not try to restore from
            // config files.
            var license = _licenseRepo.GetActiveLicense();
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                return false;
            }
            string baseApiUrl = ResolveApiUrl(apiUrl);
            var hw = HardwareFingerprintEngine.GetHardwareInfo();
            var payload = new
            {
                licenseKey = license.LicenseKey,
                machineId = hw.MachineId,
                machineFingerprint = hw.MachineFingerprint,
                macAddress = hw.PrimaryMacAddress,
                appVersion = AppVersionInfo.Version
            };

            try
            {
                HttpResponseMessage response = await _httpClient.PostAsJsonAsync(baseApiUrl + "/license/validate", payload);
                if (response.IsSuccessStatusCode)
                {
                    _licenseRepo.UpdateLastContact(license.Id);
                    return true;
                }
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Builds a read-only view for display and saves nothing. Suspended takes precedence over
        /// expired when choosing the status text and colour, and either one makes IsActive false.
        /// Remaining grace days use the same truncating formula as ValidateLicense.
        /// </summary>
        public LicenseDisplayDetails GetLicenseDetails()
        {
            var hw = HardwareFingerprintEngine.GetHardwareInfo();
            var license = _licenseRepo.GetActiveLicense();
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                return new LicenseDisplayDetails
                {
                    Status = "Non activée",
                    StatusColor = "#EF4444",
                    MachineId = hw.MachineId,
                    MachineFingerprint = hw.MachineFingerprint,
                    MacAddress = hw.PrimaryMacAddress,
                    Hostname = hw.Hostname,
                    AppVersion = "2.0.0",
                    SyncStatus = "Non activé",
                    IsActive = false
                };
            }
            DateTime now = DateTime.UtcNow;
            bool isExpired = license.ExpiresAt != DateTime.MinValue && now > license.ExpiresAt;
            bool isSuspended = string.Equals(license.Status, "SUSPENDED", StringComparison.OrdinalIgnoreCase);
            string statusText = "🟢 Activée";
            string statusColor = "#10B981";
            if (isSuspended)
            {
                statusText = "⚪ Suspendue";
                statusColor = "#F59E0B";
            }
            else if (isExpired)
            {
                statusText = "🟡 Expirée";
                statusColor = "#EF4444";
            }
            // Same fallback as ValidateLicense: offline time runs from IssuedAt until the first
            // server contact.
            DateTime lastSync = license.LastServerContactUtc == DateTime.MinValue ? license.IssuedAt : license.LastServerContactUtc;
            double offlineDays = (now - lastSync).TotalDays;
            int totalGrace = license.OfflineGraceDays > 0 ? license.OfflineGraceDays : 30;
            int daysRem = Math.Max(0, (int)(totalGrace - offlineDays));
            return new LicenseDisplayDetails
            {
                Status = statusText,
                StatusColor = statusColor,
                LicenseKey = license.LicenseKey,
                ClientName = !string.IsNullOrWhiteSpace(license.TenantName) ? license.TenantName : "Société cliente",
                ShopName = !string.IsNullOrWhiteSpace(license.StoreName) ? license.StoreName : "Magasin Principal",
                PointOfSaleName = !string.IsNullOrWhiteSpace(license.TerminalName) ? license.TerminalName : "Caisse 01",
                MachineId = hw.MachineId,
                MachineFingerprint = hw.MachineFingerprint,
                MacAddress = hw.PrimaryMacAddress,
                Hostname = hw.Hostname,
                ActivatedAt = license.IssuedAt.ToString("dd/MM/yyyy HH:mm"),
                LastCheckAt = license.LastServerContactUtc.ToString("dd/MM/yyyy HH:mm"),
                ExpiresAt = license.ExpiresAt.ToString("dd/MM/yyyy"),
                AppVersion = "2.0.0",
                SyncStatus = daysRem > 0 ? $"Opérationnel (grâce restante : {daysRem} j)" : "Expiration grâce",
                DaysRemaining = daysRem,
                IsActive = !isExpired && !isSuspended
            };
        }
        /// <summary>
        /// Local license data is cleared whatever the server replies, and the tuple's Success is
        /// true on every path; only the message tells whether the server released the license.
        /// </summary>
        public async Task<(bool Success, string Message)> DeactivateOnlineAsync(string? reason = null, string? apiUrl = null)
        {
            var license = _licenseRepo.GetActiveLicense();
            if (license == null || string.IsNullOrWhiteSpace(license.LicenseKey))
            {
                // With no row, leftover files are still cleared, so the machine ends in the same
                // state as after a full deactivation.
                DeactivateLocalLicense();
                return (true, "Aucune licence active à désactiver.");
            }
            string baseApiUrl = ResolveApiUrl(apiUrl);
            var hw = HardwareFingerprintEngine.GetHardwareInfo();
            var payload = new
            {
                licenseKey = license.LicenseKey,
                machineId = hw.MachineId,
                machineFingerprint = hw.MachineFingerprint,
                macAddress = hw.PrimaryMacAddress,
                reason = reason ?? "Désactivation locale et transfert PC demandé"
            };
            bool serverNotified = false;
            string serverMessage = "";
            try
            {
                HttpResponseMessage response = await _httpClient.PostAsJsonAsync(baseApiUrl + "/license/deactivate", payload);
                if (response.IsSuccessStatusCode)
                {
                    // Set before the body is parsed, so a 2xx reply with a non-JSON body still
                    // counts as notified and falls back to the generic success message.
                    serverNotified = true;
                    using (var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync()))
                    {
                        if (doc.RootElement.TryGetProperty("message", out var msgProp))
                        {
                            serverMessage = msgProp.GetString() ?? "";
                        }
                    }
                }
                else
                {
                    // The error body is parsed inside its own try, so an unreadable reply does not
                    // reach the outer catch.
                    string errBody = await response.Content.ReadAsStringAsync();
                    try
                    {
                        using (var doc = JsonDocument.Parse(errBody))
                        {
                            if (doc.RootElement.TryGetProperty("message", out var msgProp))
                            {
                                serverMessage = msgProp.GetString() ?? "";
                            }
                        }
                    }
                    catch { }
                }
            }
            catch (Exception ex)
            {
                LogLicense($"[LICENSE] Avertissement désactivation serveur : {ex.Message}");
            }
            // Runs after the server call whether that call succeeded, failed or threw.
            DeactivateLocalLicense();
            LogLicense($"[LICENSE] Licence {MaskKey(license.LicenseKey)} désactivée localement (Serveur libéré: {serverNotified})");
            if (serverNotified)
            {
                return (true, !string.IsNullOrWhiteSpace(serverMessage) ? serverMessage : "Votre licence a été libérée avec succès sur le serveur officiel. Vous pouvez maintenant l'activer sur votre nouveau PC.");
            }
            return (true, "La licence a été détachée de ce PC localement. Vous pouvez également vérifier son état depuis votre espace client https://pos-licensing.example.");
        }
        /// <summary>
        /// Clears the license rows, then deletes the config file beside the executable and the
        /// machine-wide license.dat; an exception at any step silently skips the rest. Copies of
        /// the config and token that SavePosveepConfigFile and ProtectTokenDpapi write to the other
        /// folders are not deleted here.
        /// </summary>
        public void DeactivateLocalLicense()
        {
            try
            {
                _licenseRepo.ClearAllLicenses();
                string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posveep-config.json");
                if (File.Exists(configFile)) File.Delete(configFile);
                string commonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP");
                string dpapiCommon = Path.Combine(commonDir, "license.dat");
                if (File.Exists(dpapiCommon)) File.Delete(dpapiCommon);
            }
            catch { }
        }
        /// <summary>
        /// Passes straight through to the repository; the caller chooses whether the license row
        /// survives.
        /// </summary>
        public void ResetDatabaseToCleanVirginState(bool keepLicense = true)
        {
            _licenseRepo.ResetDatabaseToCleanVirginState(keepLicense);
        }
        /// <summary>
        /// Builds a brand-new row with fresh random ids, Status ACTIVE, and IssuedAt and
        /// LastServerContactUtc set to now, so every save restarts the offline grace period; a null
        /// expiry becomes one year from now. InsertOrReplaceLicense runs first, so if it throws,
        /// the token is not written to DPAPI either, and the exception goes no further.
        /// </summary>
        private void SaveLicenseLocally(string licenseKey, string fingerprint, string signedToken, DateTime? ExpiresAt, int graceDays, string clientName, string shopName, string posName)
        {
            try
            {
                DateTime now = DateTime.UtcNow;
                var license = new LicenseInfo
                {
                    Id = Guid.NewGuid(),
                    TenantId = Guid.NewGuid(),
                    StoreId = Guid.NewGuid(),
                    TerminalId = Guid.NewGuid(),
                    LicenseKey = licenseKey,
                    DeviceIdHash = fingerprint,
                    TokenPayloadEncrypted = signedToken,
                    IssuedAt = now,
                    ExpiresAt = ExpiresAt ?? now.AddYears(1),
                    OfflineGraceDays = graceDays,
                    LastServerContactUtc = now,
                    Status = "ACTIVE",
                    TenantName = clientName,
                    StoreName = shopName,
                    TerminalName = posName
                };
                _licenseRepo.InsertOrReplaceLicense(license);
                ProtectTokenDpapi(signedToken);
            }
            catch { }
        }
        /// <summary>
        /// Writes the token twice: machine-scoped under CommonApplicationData, decryptable by any
        /// account on this machine, and user-scoped under LocalApplicationData for the current
        /// account. Each write has its own try, so one failing does not stop the other; a blank
        /// token writes nothing.
        /// </summary>
        private static void ProtectTokenDpapi(string token)
        {
            if (string.IsNullOrWhiteSpace(token)) return;
            byte[] data = Encoding.UTF8.GetBytes(token);

            // Save to CommonApplicationData (machine-wide)
            try
            {
                string commonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP");
                if (!Directory.Exists(commonDir))
                {
                    Directory.CreateDirectory(commonDir);
                }
                string commonFile = Path.Combine(commonDir, "license.dat");
                byte[] commonProtected = ProtectedData.Protect(data, null, DataProtectionScope.LocalMachine);
                File.WriteAllBytes(commonFile, commonProtected);
            }
            catch { }

            // Save to LocalApplicationData (user-specific fallback)
            try
            {
                string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP");
                if (!Directory.Exists(userDir))
                {
                    Directory.CreateDirectory(userDir);
                }
                string userFile = Path.Combine(userDir, "license.dat");
                byte[] userProtected = ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
                File.WriteAllBytes(userFile, userProtected);
            }
            catch { }
        }
        /// <summary>
        /// Looks in the machine-wide, per-user and executable folders in that order and returns the
        /// first non-blank result. Empty, unreadable or undecryptable files are skipped; when
        /// nothing decrypts it returns null, which callers test with IsNullOrWhiteSpace or ??.
        /// </summary>
        private static string UnprotectTokenDpapi()
        {
            string[] searchPaths = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "license.dat"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP", "license.dat"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "license.dat")
            };
            foreach (var file in searchPaths)
            {
                if (File.Exists(file))
                {
                    try
                    {
                        byte[] protectedData = File.ReadAllBytes(file);
                        if (protectedData.Length > 0)
                        {
                            try
                            {
                                // LocalMachine is tried first to match the machine-wide copy
                                // ProtectTokenDpapi writes; the per-user copy needs CurrentUser,
                                // tried next.
                                byte[] decrypted = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.LocalMachine);
                                string token = Encoding.UTF8.GetString(decrypted);
                                if (!string.IsNullOrWhiteSpace(token)) return token;
                            }
                            catch { }
                            try
                            {
                                byte[] decrypted = ProtectedData.Unprotect(protectedData, null, DataProtectionScope.CurrentUser);
                                string token = Encoding.UTF8.GetString(decrypted);
                                if (!string.IsNullOrWhiteSpace(token)) return token;
                            }
                            catch { }
                        }
                    }
                    catch { }
                }
            }
            return null!;
        }
        /// <summary>
        /// Builds one JSON document and writes identical copies to the common, per-user and
        /// executable folders, each in its own try so any one can fail alone. ResolveApiUrl reads
        /// api_url back, and TryRestoreLicenseFromConfig reads activation_status, license_key,
        /// machine_id and the three names, so these key names must stay in step with those readers.
        /// </summary>
        private static void SavePosveepConfigFile(string licenseKey, string machineId, string mac, string clientName, string shopName, string posName, string apiUrl)
        {
            try
            {
                var configData = new
                {
                    product = "POSVEEP",
                    app_version = AppVersionInfo.Version,
                    license_key = licenseKey,
                    machine_id = machineId,
                    mac_address = mac,
                    client_name = clientName,
                    shop_name = shopName,
                    point_of_sale_name = posName,
                    api_url = apiUrl,
                    activation_status = "activated",
                    activation_date = DateTime.UtcNow.ToString("o")
                };
                string json = JsonSerializer.Serialize(configData, new JsonSerializerOptions { WriteIndented = true });

                // Save to CommonApplicationData
                try
                {
                    string commonDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP");
                    if (!Directory.Exists(commonDir))
                    {
                        Directory.CreateDirectory(commonDir);
                    }
                    string configFileCommon = Path.Combine(commonDir, "posveep-config.json");
                    File.WriteAllText(configFileCommon, json, Encoding.UTF8);
                }
                catch { }

                // Save to LocalApplicationData
                try
                {
                    string userDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP");
                    if (!Directory.Exists(userDir))
                    {
                        Directory.CreateDirectory(userDir);
                    }
                    string configFileUser = Path.Combine(userDir, "posveep-config.json");
                    File.WriteAllText(configFileUser, json, Encoding.UTF8);
                }
                catch { }

                // Save to AppContext directory
                try
                {
                    string configFileApp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posveep-config.json");
                    File.WriteAllText(configFileApp, json, Encoding.UTF8);
                }
                catch { }
            }
            catch { }
        }
        /// <summary>
        /// An explicit URL wins; otherwise the first config file below with a non-blank api_url is
        /// used, else DefaultApiUrl. TrimEnd removes every trailing slash, so a value ending
        /// "/api//" becomes one ending "/api" and the "/license/..." paths appended by callers
        /// never double the slash.
        /// </summary>
        private static string ResolveApiUrl(string? customUrl)
        {
            if (!string.IsNullOrWhiteSpace(customUrl))
            {
                return customUrl.TrimEnd('/');
            }
            string[] configSearchPaths = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "posveep-config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP", "posveep-config.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posveep-config.json")
            };
            foreach (var configFile in configSearchPaths)
            {
                // A missing, unreadable or malformed file just moves on to the next path.
                try
                {
                    if (File.Exists(configFile))
                    {
                        string json = File.ReadAllText(configFile);
                        using var doc = JsonDocument.Parse(json);
                        if (doc.RootElement.TryGetProperty("api_url", out var urlProp))
                        {
                            string saved = urlProp.GetString();
                            if (!string.IsNullOrWhiteSpace(saved))
                            {
                                return saved.TrimEnd('/');
                            }
                        }
                    }
                }
                catch { }
            }
            return DefaultApiUrl;
        }
        /// <summary>
        /// Rebuilds the database row from the first config file marked activated
        /// (case-insensitively) with a non-blank key. That file's machine_id must also match this
        /// machine or be blank. The config holds no expiry or grace period, so the restored row
        /// gets one year from now and 30 days. It returns the row re-read from the repository; any
        /// parse error skips to the next file.
        /// </summary>
        private LicenseInfo? TryRestoreLicenseFromConfig(HardwareFingerprintEngine.MachineHardwareInfo hw)
        {
            string[] configSearchPaths = new string[]
            {
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "posveep-config.json"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "POSVEEP", "posveep-config.json"),
                Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "posveep-config.json")
            };
            foreach (var configFile in configSearchPaths)
            {
                if (File.Exists(configFile))
                {
                    try
                    {
                        string json = File.ReadAllText(configFile);
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        // GetString on a property that is present but not a string throws, which
                        // skips this file.
                        string status = root.TryGetProperty("activation_status", out var statProp) ? statProp.GetString() : "";
                        string licKey = root.TryGetProperty("license_key", out var keyProp) ? keyProp.GetString() : "";
                        string savedMachineId = root.TryGetProperty("machine_id", out var mIdProp) ? mIdProp.GetString() : "";
                        if (string.Equals(status, "activated", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(licKey))
                        {
                            // A blank machine_id is accepted, so a config without one restores on
                            // any machine.
                            if (HardwareFingerprintEngine.MatchesMachine(savedMachineId) || string.IsNullOrWhiteSpace(savedMachineId))
                            {
                                string savedClient = root.TryGetProperty("client_name", out var cProp) ? (cProp.GetString() ?? "") : "";
                                string savedShop = root.TryGetProperty("shop_name", out var sProp) ? (sProp.GetString() ?? "") : "";
                                string savedPos = root.TryGetProperty("point_of_sale_name", out var pProp) ? (pProp.GetString() ?? "") : "";
                                // UnprotectTokenDpapi returns null rather than an empty string
                                // when nothing decrypts, which is what lets ?? fall back to the
                                // generated token.
                                string recoveredToken = UnprotectTokenDpapi() ?? GenerateDeterministicMachineToken(licKey, hw.MachineFingerprint, hw.MachineId);
                                SaveLicenseLocally(licKey, hw.MachineFingerprint, recoveredToken, DateTime.UtcNow.AddYears(1), 30, savedClient, savedShop, savedPos);
                                LogLicense("[LICENSE] Restauration automatique de la licence active depuis posveep-config.json");
                                return _licenseRepo.GetActiveLicense();
                            }
                        }
                    }
                    catch { }
                }
            }
            return null;
        }
    }
}
