/*
 * Keeps this terminal's network settings in a JSON file under the machine-wide application data
 * folder, and copies the IP and status into the `terminals` table of the SQLite database opened
 * through the shared context. `GetConfig` returns the stored file when it parses; otherwise it
 * builds a server profile whose IP comes from `DetectLocalIp`. `GetConnectedTerminals` and
 * `DetectAndResolveWorkspaceByIp` read the same `terminals` table. Both turn `terminal_type` into
 * a workspace with the same switch when `workspace_type` is blank. Apart from the constructor,
 * each method catches its own exceptions and returns a fallback value, false, or a failure message
 * instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Dapper;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.Application
{
    public class NetworkConfigService
    {
        private readonly SqliteDatabaseContext _context;
        /// <summary>
        /// Set once in the constructor, so every read and write of the configuration uses this
        /// single file for the life of the service.
        /// </summary>
        private readonly string _configFilePath;

        public NetworkConfigService(SqliteDatabaseContext context)
        {
            _context = context;
            
            // Sauvegarde locale dans ProgramData
            var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "POSVEEP", "data");
            // The folder must exist before `SaveConfig` runs, because `File.WriteAllText` does not
            // create directories. Unlike the other members, the constructor lets a failure to
            // create it propagate.
            if (!Directory.Exists(directory))
            {
                Directory.CreateDirectory(directory);
            }
            _configFilePath = Path.Combine(directory, "network_config.json");
        }

        public NetworkConfig GetConfig()
        {
            // A read error, a JSON error, or a file that deserializes to null (for example the
            // literal `null`) all fall through to the defaults below. The bad file is neither
            // reported nor overwritten.
            try
            {
                if (File.Exists(_configFilePath))
                {
                    var json = File.ReadAllText(_configFilePath);
                    var config = JsonSerializer.Deserialize<NetworkConfig>(json);
                    if (config != null) return config;
                }
            }
            catch (Exception) { }

            // Valeurs par défaut : détection automatique de l'IP locale si non configuré
            string detectedIp = DetectLocalIp();
            // The defaults are built fresh on each call and are not written to disk. Detection
            // therefore runs every time, and the IP can change between calls until `SaveConfig`
            // creates the file.
            return new NetworkConfig
            {
                IsNetworkEnabled = true,
                Role = "SERVER",
                ServerIp = detectedIp,
                Port = 5432,
                DatabaseName = "posveep_db",
                TerminalId = "POS-CAISSE-01",
                TerminalName = "Caisse Principale",
                AssignedUserName = "Karim",
                AssignedRole = "CAISSIER",
                Status = "CONNECTED",
                LastCheckedAt = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Writes the file first and the database row second. If the UPDATE throws, the method
        /// returns false even though the file was already replaced.
        /// </summary>
        public bool SaveConfig(NetworkConfig config)
        {
            try
            {
                // Stamps the caller's own object, so the new timestamp stays visible to the caller
                // even when saving fails later.
                config.LastCheckedAt = DateTime.UtcNow;
                var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_configFilePath, json);

                // Enregistrer aussi l'IP dans la base de données SQLite locale pour le serveur central
                using var connection = _context.CreateConnection();
                // Rows are matched on `code = TerminalId`, and `ServerIp` is stored as that
                // terminal's `ip_address`. When no row matches, nothing changes and the method
                // still returns true, because the affected-row count is ignored.
                connection.Execute(@"
                    UPDATE terminals 
                    SET ip_address = @ip, status = @status, last_seen_at = @now
                    WHERE code = @termCode;", 
                    new { ip = config.ServerIp, status = config.Status, now = DateTime.UtcNow.ToString("o"), termCode = config.TerminalId });

                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Detecte l'adresse IPv4 locale connectee (Ethernet ou Wi-Fi en priorite)
        /// </summary>
        public string DetectLocalIp()
        {
            try
            {
                // Only interfaces that are up and are not loopback adapters are considered.
                var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                                 nic.NetworkInterfaceType != NetworkInterfaceType.Loopback);
                
                // Ordering by a boolean descending puts Ethernet and Wi-Fi interfaces first,
                // because true sorts after false. LINQ ordering is stable, so the enumeration
                // order is kept within each group.
                var preferredInterfaces = networkInterfaces
                    .OrderByDescending(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                                 nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211);

                foreach (var nic in preferredInterfaces)
                {
                    // Only the first non-loopback IPv4 unicast address of each interface is
                    // examined. If that address is link-local, the whole interface is passed over,
                    // even when it has another IPv4 address.
                    var addr = nic.GetIPProperties().UnicastAddresses
                        .FirstOrDefault(addr => addr.Address.AddressFamily == AddressFamily.InterNetwork &&
                                               !IPAddress.IsLoopback(addr.Address));
                    if (addr != null)
                    {
                        var ipStr = addr.Address.ToString();
                        if (!ipStr.StartsWith("169.254.")) // exclure les adresses de secours auto-assignées
                            return ipStr;
                    }
                }
            }
            catch { }

            // Fixed fallback, used when no interface qualifies or when enumeration throws.
            return "192.168.1.100";
        }

        /// <summary>
        /// Renvoie l'état en direct des terminaux du restaurant depuis la base SQLite partagée.
        /// </summary>
        public List<ConnectedTerminalInfo> GetConnectedTerminals()
        {
            // The list is created outside the try block, so the catch below returns whatever was
            // added before the failure. It is empty if the query itself fails, and in that case no
            // sample terminals are added.
            var list = new List<ConnectedTerminalInfo>();
            try
            {
                using var connection = _context.CreateConnection();
                // Only active terminals are returned. The LEFT JOIN matches `assigned_user_id`
                // against either a user's id or username, so a terminal that matches several users
                // produces several rows with the same code.
                var rows = connection.Query(@"
                    SELECT t.code, t.name, t.terminal_type, t.ip_address, t.status, t.last_seen_at,
                           COALESCE(t.workspace_type, 'RESTAURANT') AS workspace_type,
                           COALESCE(t.location, 'Comptoir') AS location,
                           COALESCE(u.full_name, u.username, 'Non assigné') AS user_name
                    FROM terminals t
                    LEFT JOIN users u ON t.assigned_user_id = u.id OR t.assigned_user_id = u.username
                    WHERE t.is_active = 1
                    ORDER BY t.code ASC;").ToList();

                foreach (var row in rows)
                {
                    // Dapper's non-generic `Query` returns dynamic rows that can be cast to a
                    // string-keyed dictionary. Every key read below is a selected column, and
                    // database NULLs arrive as null.
                    var term = (IDictionary<string, object>)row;
                    string tType = term["terminal_type"]?.ToString() ?? "POSTE";
                    // `workspace_type` is already COALESCEd in the SQL, so the mapping below only
                    // runs for empty or whitespace values. For example, a `SERVEUR` terminal with
                    // `''` becomes RESTAURANT, and the default type POSTE falls to CAFE.
                    string wType = term.ContainsKey("workspace_type") && term["workspace_type"] != null ? term["workspace_type"].ToString() : "";
                    if (string.IsNullOrWhiteSpace(wType))
                    {
                        wType = tType switch
                        {
                            "CUISINE" => "CUISINE",
                            "SERVEUR" => "RESTAURANT",
                            "KIOSK" => "KIOSK",
                            "FLEET" => "FLEET",
                            "ADMIN" => "ADMIN",
                            _ => "CAFE"
                        };
                    }

                    // `IsOnline` is true only when status is exactly ONLINE or CONNECTED; the
                    // comparison is case-sensitive.
                    list.Add(new ConnectedTerminalInfo
                    {
                        Code = term["code"]?.ToString() ?? "",
                        Name = term["name"]?.ToString() ?? "",
                        Role = tType,
                        WorkspaceType = wType,
                        AssignedUser = term["user_name"]?.ToString() ?? "Utilisateur",
                        IpAddress = term["ip_address"]?.ToString() ?? "127.0.0.1",
                        Location = term.ContainsKey("location") && term["location"] != null ? term["location"].ToString() : "Comptoir",
                        IsOnline = term["status"]?.ToString() is "ONLINE" or "CONNECTED",
                        LastSeen = "À l'instant"
                    });
                }
            }
            catch (Exception)
            {
                return list;
            }

            // Fournir une liste par défaut représentative si la base ne contient aucun terminal
            if (!list.Any())
            {
                // These sample terminals are returned only when the query succeeds with no rows.
                list.Add(new ConnectedTerminalInfo { Code = "POS-CAISSE-01", Name = "Caisse Comptoir / Café", Role = "CAISSE", WorkspaceType = "CAFE", AssignedUser = "Karim (Caissier)", IpAddress = "192.168.1.101", Location = "Comptoir", IsOnline = true, LastSeen = "En direct" });
                list.Add(new ConnectedTerminalInfo { Code = "POS-RESTO-01", Name = "Caisse & Tables Restaurant", Role = "RESTAURANT", WorkspaceType = "RESTAURANT", AssignedUser = "Karim (Caissier)", IpAddress = "192.168.1.108", Location = "Salle Restaurant", IsOnline = true, LastSeen = "En direct" });
                list.Add(new ConnectedTerminalInfo { Code = "POS-CUISINE-01", Name = "Écran Cuisine KDS Tactile", Role = "CUISINE", WorkspaceType = "CUISINE", AssignedUser = "Nabil (Cuisinier)", IpAddress = "192.168.1.102", Location = "Cuisine", IsOnline = true, LastSeen = "En direct" });
                list.Add(new ConnectedTerminalInfo { Code = "POS-SERVEUR-01", Name = "Terminal Serveur Salle", Role = "SERVEUR", WorkspaceType = "RESTAURANT", AssignedUser = "Omar (Serveur)", IpAddress = "192.168.1.103", Location = "Salle principale", IsOnline = true, LastSeen = "En direct" });
                list.Add(new ConnectedTerminalInfo { Code = "POS-KIOSK-01", Name = "Borne Libre-Service Totem", Role = "KIOSK", WorkspaceType = "KIOSK", AssignedUser = "Client Borne", IpAddress = "192.168.1.104", Location = "Entrée / Hall", IsOnline = true, LastSeen = "En direct" });
                list.Add(new ConnectedTerminalInfo { Code = "POS-FLEET-01", Name = "Poste Gestion Flotte & Parc", Role = "FLEET", WorkspaceType = "FLEET", AssignedUser = "Admin Logistique", IpAddress = "192.168.1.107", Location = "Bureau Flotte", IsOnline = true, LastSeen = "En direct" });
                list.Add(new ConnectedTerminalInfo { Code = "POS-ADMIN-01", Name = "Poste Back-Office Admin", Role = "ADMIN", WorkspaceType = "ADMIN", AssignedUser = "Walid (Admin)", IpAddress = "192.168.1.105", Location = "Administration", IsOnline = true, LastSeen = "En direct" });
            }

            return list;
        }

        /// <summary>
        /// Resout dynamiquement l'espace de travail (WorkspaceType, StoreCode, StoreName) en fonction de l'adresse IP physique du poste.
        /// Utilise l'auto-detection IP locale si localIp est nul.
        /// </summary>
        public (string WorkspaceType, string StoreCode, string StoreName) DetectAndResolveWorkspaceByIp(string? localIp = null)
        {
            // A supplied IP is trimmed before lookup. A null, empty or whitespace argument
            // triggers local interface detection instead.
            string ipToResolve = string.IsNullOrWhiteSpace(localIp) ? DetectLocalIp() : localIp.Trim();

            try
            {
                using var connection = _context.CreateConnection();
                // The match is an exact string comparison on `ip_address`. If several active
                // terminals share an IP, the first row returned wins, and the query has no ORDER
                // BY to fix which one that is.
                var result = connection.QueryFirstOrDefault(@"
                    SELECT code, name, terminal_type, workspace_type, ip_address 
                    FROM terminals 
                    WHERE ip_address = @ip AND is_active = 1;", new { ip = ipToResolve });

                if (result != null)
                {
                    var row = (IDictionary<string, object>)result;
                    // `workspace_type` is not COALESCEd in this query, so both NULL and blank
                    // values fall back to the type mapping. For example, NULL with type CUISINE
                    // resolves to CUISINE.
                    string ws = row.ContainsKey("workspace_type") && row["workspace_type"] != null ? row["workspace_type"].ToString() : "";
                    if (string.IsNullOrWhiteSpace(ws))
                    {
                        string type = row["terminal_type"]?.ToString() ?? "";
                        ws = type switch
                        {
                            "CUISINE" => "CUISINE",
                            "SERVEUR" => "RESTAURANT",
                            "KIOSK" => "KIOSK",
                            "FLEET" => "FLEET",
                            "ADMIN" => "ADMIN",
                            _ => "CAFE"
                        };
                    }

                    // The terminal's code and name are returned in the `StoreCode` and `StoreName`
                    // slots of the tuple.
                    return (ws, row["code"]?.ToString() ?? "POS-01", row["name"]?.ToString() ?? "Poste Local");
                }
            }
            catch { }

            // Returned both when no active terminal has this IP and when the query throws.
            return ("CAFE", "POS-CAISSE-01", "Caisse Comptoir");
        }

        /// <summary>
        /// Overwrites IP, workspace, location and name as given, including null or empty values,
        /// and refreshes `last_seen_at`. It returns true even when no row has this code.
        /// </summary>
        public bool UpdateTerminalMapping(string code, string ipAddress, string workspaceType, string location, string name)
        {
            try
            {
                using var connection = _context.CreateConnection();
                connection.Execute(@"
                    UPDATE terminals 
                    SET ip_address = @ipAddress, workspace_type = @workspaceType, location = @location, name = @name, last_seen_at = @now
                    WHERE code = @code;", 
                    new { 
                        code = code, 
                        ipAddress = ipAddress, 
                        workspaceType = workspaceType, 
                        location = location, 
                        name = name,
                        now = DateTime.UtcNow.ToString("o") 
                    });
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Always counts `orders` in the local database first. If that fails, the exception message
        /// is returned whatever the target, and for local targets the port is ignored.
        /// </summary>
        public (bool Success, string Message) TestConnection(string ip, int port)
        {
            try
            {
                // Ouverture locale directe dans le mode primaire/serveur: test de la base SQLite centrale
                using var connection = _context.CreateConnection();
                var count = connection.ExecuteScalar<int>("SELECT COUNT(*) FROM orders;");
                
                // Si la cible IP/Port n'est pas locale, on tente une connexion TCP auxiliaire de diagnostic
                if (!string.IsNullOrWhiteSpace(ip) && ip != "127.0.0.1" && ip != "localhost" && ip != DetectLocalIp())
                {
                    try
                    {
                        using var client = new TcpClient();
                        var result = client.BeginConnect(ip, port, null, null);
                        // Waits at most two seconds for the connect; a timeout or a refused
                        // connection is reported as a failure below.
                        var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(2.0));
                        if (success)
                        {
                            // `EndConnect` throws when the connection was refused, and the catch
                            // then falls through to the failure message.
                            client.EndConnect(result);
                            return (true, $"🟢 Connexion au Serveur POSVEEP réussie ({ip}:{port}). Base accessible.");
                        }
                    }
                    catch { }
                    return (false, $"🔴 Serveur injoignable ({ip}:{port}).");
                }

                // Only reached for local targets, where success means the `orders` query worked;
                // the count is shown as a sanity check.
                return (true, $"🟢 Connexion réussie ! Base de données centrale opérationnelle ({count} commandes enregistrées).");
            }
            catch (Exception ex)
            {
                return (false, "🔴 Erreur de connexion : " + ex.Message);
            }
        }
    }
}
