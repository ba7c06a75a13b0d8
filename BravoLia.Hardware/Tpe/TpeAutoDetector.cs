/*
 * Discovers payment terminals and their host software on the local machine and network, and turns
 * a chosen profile into a device record. ScanAllAsync runs up to four independent phases in a
 * fixed order (USB registry entries, serial ports, a ping and TCP sweep of one /24 range, then
 * install folders plus running processes), appends each phase's list to one TpeDetectionReport and
 * reports progress after each phase. Brand names are inferred in every phase through the keyword
 * matching in DetectBrandFromName. CreateDeviceFromTemplate starts from a built-in profile
 * template and lets non-empty values from a detected device override the template defaults.
 */
using BravoLia.Core.Models;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace BravoLia.Hardware.Tpe
{
    /// <summary>
    /// Rapport de scan complet des terminaux de paiement.
    /// </summary>
    public class TpeDetectionReport
    {
        /// <summary>
        /// Taken from the local clock when ScanAllAsync starts. ScanCompletedAt stays null until
        /// the last phase ends.
        /// </summary>
        public DateTime ScanStartedAt { get; set; }
        public DateTime? ScanCompletedAt { get; set; }
        public List<TpeDetectedDevice> UsbDevices { get; set; } = new();
        public List<TpeDetectedDevice> ComDevices { get; set; } = new();
        public List<TpeDetectedDevice> NetworkDevices { get; set; } = new();
        public List<TpeDriverInfo> InstalledDrivers { get; set; } = new();
        /// <summary>
        /// Counts the USB, COM and network entries only; installed drivers are not included. It is
        /// set once at the end of ScanAllAsync and does not follow later edits to the lists.
        /// </summary>
        public int TotalDetected { get; set; }
        /// <summary>
        /// Zero while the scan has no completion time. For example, a start at 10:00:00 and a
        /// completion at 10:00:42 give 42 seconds.
        /// </summary>
        public TimeSpan Duration => ScanCompletedAt.HasValue ? ScanCompletedAt.Value - ScanStartedAt : TimeSpan.Zero;
    }

    /// <summary>
    /// Représentation unifiée d'un périphérique TPE détecté.
    /// </summary>
    public class TpeDetectedDevice
    {
        /// <summary>
        /// Drives SourceIcon. Any value other than the three shown gets the question-mark icon.
        /// </summary>
        public string Source { get; set; } = ""; // "USB", "COM", "NETWORK"
        public string DeviceId { get; set; } = "";
        public string DeviceName { get; set; } = "";
        public string DetectedBrand { get; set; } = "";
        public string SerialNumber { get; set; } = "";
        public string ConnectionType { get; set; } = "";
        public string IpAddress { get; set; } = "";
        public int Port { get; set; }
        public string Hostname { get; set; } = "";
        public string ComPort { get; set; } = "";
        /// <summary>
        /// Defaults to 9600 for every device, including USB and network entries, which never set
        /// it.
        /// </summary>
        public int BaudRate { get; set; } = 9600;
        public string Status { get; set; } = "";
        public DateTime DetectedAt { get; set; }
        /// <summary>
        /// Defaults to true, and each scanner also sets it to true explicitly.
        /// </summary>
        public bool CanImport { get; set; } = true;
        /// <summary>
        /// Free-form diagnostic text. Its layout differs per scanner, for example "Port:COM3
        /// Accessible:True" for serial ports.
        /// </summary>
        public string RawInfo { get; set; } = "";

        public string SourceIcon => Source switch
        {
            "USB" => "🔌",
            "COM" => "🔗",
            "NETWORK" => "🌐",
            _ => "❓"
        };
        /// <summary>
        /// Groups the status strings written by the scanners. An empty or unknown status falls to
        /// the white icon.
        /// </summary>
        public string StatusIcon => Status switch
        {
            "CONNECTED" or "AVAILABLE" or "ONLINE" => "🟢",
            "IN_USE" => "🟠",
            "OFFLINE" or "DISCONNECTED" => "🔴",
            _ => "⚪"
        };
        public string DisplayName => SourceIcon + " " + DeviceName;
        public string DisplayStatus => StatusIcon + " " + Status;
        public string DisplayConnInfo => string.IsNullOrEmpty(IpAddress) ? (string.IsNullOrEmpty(ComPort) ? "—" : ComPort) : $"{IpAddress}:{Port}";
    }

    /// <summary>
    /// État d'un middleware éditeur TPE (PAX UNIPAY, Ingenico UNICAPT, PAYware Verifone, SGF Monétique, etc.).
    /// </summary>
    public class TpeDriverInfo
    {
        public string Brand { get; set; } = "";
        public string MiddlewareName { get; set; } = "";
        public string InstallPath { get; set; } = "";
        public string Version { get; set; } = "";
        public string MainExecutable { get; set; } = "";
        public bool IsInstalled { get; set; }
        public bool IsServiceRunning { get; set; }
        public int? ProcessId { get; set; }
        public string Status { get; set; } = "";
        /// <summary>
        /// Only entries created from running processes set this field. Entries found from install
        /// folders leave it empty.
        /// </summary>
        public string Source { get; set; } = "";

        /// <summary>
        /// A running service shows green whatever IsInstalled says. Installed but stopped shows
        /// orange, and anything else shows red.
        /// </summary>
        public string StatusIcon => !IsServiceRunning ? (!IsInstalled ? "🔴" : "🟠") : "🟢";
        public string StatusDisplay => !IsServiceRunning ? (!IsInstalled ? "🔴 Non installé" : "🟠 Installé / Service Arrêté") : "🟢 En cours d'exécution";
    }

    /// <summary>
    /// Auto-découvreur multi-couches des terminaux de paiement (USB, Série, Réseau, Logiciels).
    /// </summary>
    public class TpeAutoDetector
    {
        /// <summary>
        /// Each responding host is tried on these ports in array order, and the first port that
        /// accepts a connection ends the probe. The order therefore decides which port gets
        /// reported.
        /// </summary>
        private static readonly int[] KnownTpeTcpPorts = new[] { 4000, 4001, 8080, 8081, 8443, 9000, 10000, 11000, 20000 };

        /// <summary>
        /// Keys are four-hex-digit USB vendor IDs. DetectBrandFromUsbId matches them against
        /// registry folder names of the form "VID_xxxx&amp;PID_yyyy". Each value is a label that is
        /// itself passed through DetectBrandFromName when the device name gives no brand.
        /// </summary>
        private static readonly Dictionary<string, string> KnownUsbVidPid = new(StringComparer.OrdinalIgnoreCase)
        {
            ["067B"] = "Prolific USB-Serial (Ingenico/Verifone)",
            ["0403"] = "FTDI USB-Serial (TPE Série)",
            ["10C4"] = "Silicon Labs CP210x (PAX / Sunmi)",
            ["1A86"] = "CH340/CH341 USB-Serial",
            ["04B3"] = "IBM / Ingenico POS",
            ["08E6"] = "Gemalto / Ingenico Group",
            ["2AF3"] = "PAX Technology Terminal",
            ["0B00"] = "Ingenico Group Terminal",
            ["1F28"] = "Verifone Systems Terminal",
            ["0911"] = "Castles Technology Terminal"
        };

        /// <summary>
        /// For each brand the folders are checked in listed order, and only the first one that
        /// exists is recorded.
        /// </summary>
        private static readonly Dictionary<string, string[]> KnownMiddlewarePaths = new(StringComparer.OrdinalIgnoreCase)
        {
            ["Ingenico"] = new[] { @"C:\Program Files\Ingenico\UNICAPT", @"C:\Program Files (x86)\Ingenico\UNICAPT", @"C:\Program Files\Ingenico\uniPAY", @"C:\Program Files\Ingenico\TPE Manager", @"C:\UNICAPT" },
            ["Verifone"] = new[] { @"C:\Program Files\VeriFone\PAYware", @"C:\Program Files (x86)\VeriFone\PAYware", @"C:\Program Files\VeriFone\PCCharge", @"C:\Verifone" },
            ["PAX"] = new[] { @"C:\Program Files\PAX\PAXSTORE", @"C:\Program Files (x86)\PAX", @"C:\PAX", @"C:\Program Files\SmartPOS" },
            ["Castles"] = new[] { @"C:\Program Files\Castles Technology", @"C:\Program Files (x86)\Castles", @"C:\Castles" },
            ["Monétique"] = new[] { @"C:\Program Files\Monetique", @"C:\Program Files\SAGEM\TPE", @"C:\Program Files\SGF", @"C:\MONETIQUE", @"C:\TPEMiddleware" },
            ["Générique"] = new[] { @"C:\Program Files\TPE", @"C:\TPE", @"C:\POS\TPE" }
        };

        /// <summary>
        /// Runs only the enabled phases and skips the remaining ones once cancellation is seen
        /// between phases. Progress is computed with integer arithmetic as finished phases times
        /// 100 divided by enabled phases. With three phases enabled, the values reported are 0, 33,
        /// 66 and then a final 100.
        /// </summary>
        public async Task<TpeDetectionReport> ScanAllAsync(string? networkRange = null, bool scanUsb = true, bool scanCom = true, bool scanNetwork = true, bool scanDrivers = true, IProgress<TpeDetectionProgress>? progress = null, CancellationToken ct = default)
        {
            var report = new TpeDetectionReport { ScanStartedAt = DateTime.Now };
            int step = 0;
            int totalSteps = (scanUsb ? 1 : 0) + (scanCom ? 1 : 0) + (scanNetwork ? 1 : 0) + (scanDrivers ? 1 : 0);
            // With every phase disabled, this avoids a division by zero. The result is an empty
            // report with a final 100% message.
            if (totalSteps == 0) totalSteps = 1;

            if (scanUsb && !ct.IsCancellationRequested)
            {
                ReportProgress("🔌 Scan USB — Recherche des terminaux connectés par USB...", step * 100 / totalSteps);
                var usbDevs = await ScanUsbDevicesAsync(ct);
                report.UsbDevices.AddRange(usbDevs);
                step++;
                ReportProgress($"🔌 USB : {usbDevs.Count} terminal(aux) USB détecté(s)", step * 100 / totalSteps);
            }

            if (scanCom && !ct.IsCancellationRequested)
            {
                ReportProgress("🔗 Scan COM — Analyse des ports série / RS232...", step * 100 / totalSteps);
                var comDevs = await ScanComPortsAsync(ct);
                report.ComDevices.AddRange(comDevs);
                step++;
                ReportProgress($"🔗 COM : {comDevs.Count} port(s) série détecté(s)", step * 100 / totalSteps);
            }

            if (scanNetwork && !ct.IsCancellationRequested)
            {
                // The range is the first three octets, such as "192.168.0". A supplied value is
                // used as given, without validation.
                string netBase = networkRange ?? GetLocalNetworkRange();
                ReportProgress("🌐 Scan Réseau IP — Détection TPE sur " + netBase + ".0/24...", step * 100 / totalSteps);
                var netDevs = await ScanNetworkAsync(netBase, ct);
                report.NetworkDevices.AddRange(netDevs);
                step++;
                ReportProgress($"🌐 Réseau : {netDevs.Count} TPE IP détecté(s)", step * 100 / totalSteps);
            }

            if (scanDrivers && !ct.IsCancellationRequested)
            {
                ReportProgress("🛠️ Scan Pilotes — Vérification des middlewares SDK...", step * 100 / totalSteps);
                var drivers = await ScanInstalledDriversAsync(ct);
                report.InstalledDrivers.AddRange(drivers);
                step++;
                ReportProgress($"🛠️ Pilotes : {drivers.Count} middleware(s) détecté(s)", step * 100 / totalSteps);
            }

            // Set after all phases, so Duration covers only the phases that actually ran.
            report.ScanCompletedAt = DateTime.Now;
            report.TotalDetected = report.UsbDevices.Count + report.ComDevices.Count + report.NetworkDevices.Count;
            ReportProgress($"✅ Scan terminé avec succès — {report.TotalDetected} TPE et {report.InstalledDrivers.Count} pilote(s) trouvés.", 100);

            return report;

            // A local function that captures the caller's progress sink. A null sink makes every
            // report a no-op.
            void ReportProgress(string msg, int pct) => progress?.Report(new TpeDetectionProgress { Message = msg, PercentComplete = pct, Timestamp = DateTime.Now });
        }

        /// <summary>
        /// Returns an empty list on platforms other than Windows. Otherwise it walks every VID/PID
        /// folder and every device instance under the USB enumeration key on a pool thread. It
        /// keeps instances whose brand can be inferred or whose name contains a terminal- or
        /// serial-related keyword. The result list is only written inside the lambda and is read
        /// after the await.
        /// </summary>
        public async Task<List<TpeDetectedDevice>> ScanUsbDevicesAsync(CancellationToken ct = default)
        {
            var result = new List<TpeDetectedDevice>();
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return result;

            await Task.Run(() =>
            {
                try
                {
                    // If the key is missing, the scan returns an empty list.
                    using var rootKey = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\USB");
                    if (rootKey == null) return;

                    foreach (var vidPidFolder in rootKey.GetSubKeyNames())
                    {
                        // Cancellation is checked once per vendor folder, and the instances
                        // collected so far are still returned.
                        if (ct.IsCancellationRequested) break;
                        // A failure inside one vendor folder skips only that folder.
                        try
                        {
                            using var vidKey = rootKey.OpenSubKey(vidPidFolder);
                            if (vidKey == null) continue;

                            foreach (var deviceInstance in vidKey.GetSubKeyNames())
                            {
                                using var devKey = vidKey.OpenSubKey(deviceInstance);
                                if (devKey == null) continue;

                                string deviceDesc = devKey.GetValue("DeviceDesc")?.ToString() ?? "";
                                string manufacturer = devKey.GetValue("Mfg")?.ToString() ?? "";
                                // FriendlyName is preferred, then DeviceDesc, then an empty
                                // string.
                                string friendlyName = devKey.GetValue("FriendlyName")?.ToString() ?? deviceDesc;

                                // Values starting with "@" are indirect resource strings of the
                                // form "@file,%key%;Text". The text after the first semicolon is
                                // kept, so "@oem.inf,%desc%;USB Serial Port" becomes "USB Serial
                                // Port". A value with no semicolon, or a semicolon as its last
                                // character, is left unchanged.
                                if (friendlyName.StartsWith("@"))
                                {
                                    int sep = friendlyName.IndexOf(';');
                                    if (sep >= 0 && sep < friendlyName.Length - 1)
                                        friendlyName = friendlyName.Substring(sep + 1);
                                }

                                // The vendor ID and device name are tried first, then the
                                // manufacturer string.
                                string? detBrand = DetectBrandFromUsbId(vidPidFolder, friendlyName) ?? DetectBrandFromName(manufacturer);
                                // The filter is broad. Substrings are matched without regard to
                                // case, so "COM" also matches names such as "Composite".
                                bool isPotentialTpe = detBrand != null
                                    || friendlyName.Contains("Serial", StringComparison.OrdinalIgnoreCase)
                                    || friendlyName.Contains("COM", StringComparison.OrdinalIgnoreCase)
                                    || friendlyName.Contains("TPE", StringComparison.OrdinalIgnoreCase)
                                    || friendlyName.Contains("Terminal", StringComparison.OrdinalIgnoreCase)
                                    || friendlyName.Contains("PAX", StringComparison.OrdinalIgnoreCase)
                                    || friendlyName.Contains("Ingenico", StringComparison.OrdinalIgnoreCase)
                                    || friendlyName.Contains("Verifone", StringComparison.OrdinalIgnoreCase);

                                if (!isPotentialTpe) continue;

                                // Serial-class devices store their COM name under "Device
                                // Parameters\PortName". Whether that value is found decides
                                // between USB and USB_SERIAL.
                                string comPort = "";
                                using var devParams = devKey.OpenSubKey("Device Parameters");
                                if (devParams != null)
                                    comPort = devParams.GetValue("PortName")?.ToString() ?? "";

                                // DeviceId joins the vendor folder and the instance name with a
                                // backslash. Status is set to CONNECTED without checking whether
                                // the device is currently attached.
                                result.Add(new TpeDetectedDevice
                                {
                                    Source = "USB",
                                    DeviceId = vidPidFolder + "\\" + deviceInstance,
                                    DeviceName = string.IsNullOrEmpty(friendlyName) ? vidPidFolder : friendlyName,
                                    DetectedBrand = detBrand ?? "Générique",
                                    ConnectionType = string.IsNullOrEmpty(comPort) ? "USB" : "USB_SERIAL",
                                    ComPort = comPort,
                                    Status = "CONNECTED",
                                    DetectedAt = DateTime.Now,
                                    CanImport = true,
                                    RawInfo = $"USB:{vidPidFolder} COM:{comPort} Mfg:{manufacturer}"
                                });
                            }
                        }
                        catch { }
                    }
                }
                catch (Exception) { }
            }, ct);

            return result;
        }

        /// <summary>
        /// Reports every serial port name the system lists, with no filtering. The registry lookup
        /// for a descriptive label runs only on Windows, and each port is test-opened to tell
        /// AVAILABLE from IN_USE.
        /// </summary>
        public async Task<List<TpeDetectedDevice>> ScanComPortsAsync(CancellationToken ct = default)
        {
            var result = new List<TpeDetectedDevice>();
            await Task.Run(() =>
            {
                try
                {
                    var portNames = SerialPort.GetPortNames();
                    foreach (var pName in portNames)
                    {
                        if (ct.IsCancellationRequested) break;

                        string portLabel = "";
                        string portDesc = "";

                        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                        {
                            try
                            {
                                // SERIALCOMM maps driver device names (value names) to port names
                                // (value data). The lookup runs in reverse, scanning for data
                                // equal to the port name. The key is reopened for each port.
                                using var serialKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DEVICEMAP\SERIALCOMM");
                                if (serialKey != null)
                                {
                                    foreach (var valName in serialKey.GetValueNames())
                                    {
                                        if (serialKey.GetValue(valName)?.ToString()?.Equals(pName, StringComparison.OrdinalIgnoreCase) == true)
                                        {
                                            portLabel = valName;
                                            // The brand comes from the driver device name. It
                                            // stays empty when no keyword matches, which selects
                                            // the "Série RS232" label below.
                                            portDesc = DetectBrandFromName(valName) ?? "";
                                            break;
                                        }
                                    }
                                }
                            }
                            catch { }
                        }

                        // Any failure to open the port, whether it is held by another program or
                        // access is denied, is reported as IN_USE.
                        bool isAccessible = TryOpenComPort(pName);

                        // With a registry label the name reads like "COM3 — \Device\Serial0".
                        // Without one it reads "Port Série COM3".
                        result.Add(new TpeDetectedDevice
                        {
                            Source = "COM",
                            DeviceId = pName,
                            DeviceName = string.IsNullOrEmpty(portLabel) ? "Port Série " + pName : pName + " — " + portLabel,
                            DetectedBrand = string.IsNullOrEmpty(portDesc) ? "Série RS232" : portDesc,
                            ConnectionType = "USB_SERIAL",
                            ComPort = pName,
                            BaudRate = 9600,
                            Status = isAccessible ? "AVAILABLE" : "IN_USE",
                            DetectedAt = DateTime.Now,
                            CanImport = true,
                            RawInfo = $"Port:{pName} Accessible:{isAccessible}"
                        });
                    }
                }
                catch (Exception) { }
            }, ct);

            return result;
        }

        /// <summary>
        /// Creates one probe task for each host address .1 through .254 right away. The shared
        /// semaphore lets at most 25 of them run at once. WhenAll keeps the task order, so found
        /// devices come back in ascending address order, and hosts that gave no result are dropped.
        /// </summary>
        public async Task<List<TpeDetectedDevice>> ScanNetworkAsync(string networkBase, CancellationToken ct = default)
        {
            var result = new List<TpeDetectedDevice>();
            var semaphore = new SemaphoreSlim(25);
            var tasks = new List<Task<TpeDetectedDevice?>>();

            for (int i = 1; i <= 254; i++)
            {
                // Cancellation only stops new probes from being created. Probes already created
                // still run, and each one checks the token itself.
                if (ct.IsCancellationRequested) break;
                string ip = $"{networkBase}.{i}";
                tasks.Add(ProbeNetworkHostAsync(ip, semaphore, ct));
            }

            var probeResults = await Task.WhenAll(tasks);
            result.AddRange(probeResults.Where(d => d != null).Select(d => d!));

            return result;
        }

        /// <summary>
        /// Holds one semaphore slot for the whole probe: a 250 ms ping, then up to 300 ms per port.
        /// A host that answers ping but has no open port keeps its slot for about 9 × 300 = 2700
        /// ms. WaitAsync sits before the try, so a cancelled wait never reaches the finally and
        /// never releases a slot it did not take.
        /// </summary>
        private async Task<TpeDetectedDevice?> ProbeNetworkHostAsync(string ip, SemaphoreSlim sem, CancellationToken ct)
        {
            await sem.WaitAsync(ct);
            try
            {
                using var ping = new Ping();
                PingReply reply = await ping.SendPingAsync(ip, 250);
                // A host that does not answer ICMP is skipped, even if its TCP ports are open.
                if (reply.Status != IPStatus.Success) return null;

                int? openPort = null;
                foreach (int port in KnownTpeTcpPorts)
                {
                    if (ct.IsCancellationRequested) return null;
                    using var client = new TcpClient();
                    try
                    {
                        var connectTask = client.ConnectAsync(ip, port);
                        // The connect attempt races a 300 ms delay. When the delay wins, the using
                        // disposes the client and ends the attempt. Because the delay is tied to
                        // the token, cancellation ends the race early, and the check at the top of
                        // the loop then returns null.
                        var completedTask = await Task.WhenAny(connectTask, Task.Delay(300, ct));
                        if (completedTask == connectTask && client.Connected)
                        {
                            openPort = port;
                            break;
                        }
                    }
                    catch { continue; }
                }

                // A host that answers ping but has none of the listed ports open gives no device.
                if (openPort == null) return null;

                string hostname = ip;
                // Reverse DNS supplies the hostname. On failure the hostname stays the IP string,
                // which contains no brand keyword, so the brand falls back to "TPE Ethernet".
                try { hostname = (await Dns.GetHostEntryAsync(ip)).HostName; } catch { }

                string detectedBrand = DetectBrandFromName(hostname) ?? "TPE Ethernet";

                return new TpeDetectedDevice
                {
                    Source = "NETWORK",
                    DeviceId = $"{ip}:{openPort}",
                    DeviceName = $"{detectedBrand} IP ({ip}:{openPort})",
                    DetectedBrand = detectedBrand,
                    ConnectionType = "ETHERNET_IP",
                    IpAddress = ip,
                    Port = openPort.Value,
                    Hostname = hostname,
                    Status = "CONNECTED",
                    DetectedAt = DateTime.Now,
                    CanImport = true,
                    RawInfo = $"IP:{ip} Port:{openPort} Latence:{reply.RoundtripTime}ms"
                };
            }
            catch { return null; }
            finally { sem.Release(); }
        }

        /// <summary>
        /// For each brand, records the first existing install folder as installed but stopped. It
        /// then scans running processes, which can mark those entries as running or add new
        /// process-only entries. Both steps run on a pool thread.
        /// </summary>
        public async Task<List<TpeDriverInfo>> ScanInstalledDriversAsync(CancellationToken ct = default)
        {
            var result = new List<TpeDriverInfo>();
            await Task.Run(() =>
            {
                foreach (var (brand, paths) in KnownMiddlewarePaths)
                {
                    if (ct.IsCancellationRequested) break;
                    foreach (var path in paths)
                    {
                        if (Directory.Exists(path))
                        {
                            string[] exes = Array.Empty<string>();
                            // Searches recursively and keeps at most three executables, but only
                            // the first is used. The file system does not guarantee enumeration
                            // order, so which file gets chosen can vary. An access error leaves
                            // the array empty.
                            try { exes = Directory.GetFiles(path, "*.exe", SearchOption.AllDirectories).Take(3).ToArray(); }
                            catch { }
                            // Stays "1.0.0" when no executable is found or its version data cannot
                            // be read.
                            string ver = "1.0.0";
                            string mainExe = exes.FirstOrDefault() ?? "";
                            if (!string.IsNullOrEmpty(mainExe))
                            {
                                try
                                {
                                    var vi = FileVersionInfo.GetVersionInfo(mainExe);
                                    // FileVersion is preferred, then ProductVersion, then the
                                    // default.
                                    ver = vi.FileVersion ?? vi.ProductVersion ?? "1.0.0";
                                }
                                catch { }
                            }

                            result.Add(new TpeDriverInfo
                            {
                                Brand = brand,
                                MiddlewareName = System.IO.Path.GetFileName(path),
                                InstallPath = path,
                                Version = ver,
                                MainExecutable = mainExe,
                                IsInstalled = true,
                                IsServiceRunning = false,
                                Status = "STOPPED"
                            });
                            // Stops after the first existing folder, so each brand yields at most
                            // one folder-based entry.
                            break;
                        }
                    }
                }
                // Runs after the folder scan so that running processes can update entries already
                // in the list instead of duplicating them.
                CheckRunningTpeProcesses(result);
            }, ct);
            return result;
        }

        /// <summary>
        /// A process is relevant when its lower-cased name contains any keyword. An entry counts as
        /// matching when its lower-cased MiddlewareName contains the whole process name: folder
        /// "TPE" matches process "tpe", but process "tpeservice" does not match it and is added as
        /// a new entry. Each unmatched relevant process adds its own entry, so several instances
        /// give several entries.
        /// </summary>
        private void CheckRunningTpeProcesses(List<TpeDriverInfo> result)
        {
            var kwords = new[] { "unicapt", "payware", "paxstore", "tpe", "monetique", "ecr", "verifone", "ingenico" };
            try
            {
                foreach (var p in Process.GetProcesses())
                {
                    // A process that exits or denies access while being read is skipped.
                    try
                    {
                        string procName = p.ProcessName.ToLowerInvariant();
                        if (!kwords.Any(kw => procName.Contains(kw))) continue;

                        // Takes the first matching entry. A later process that matches the same
                        // entry overwrites its ProcessId.
                        var existing = result.FirstOrDefault(r => r.MiddlewareName?.ToLowerInvariant().Contains(procName) == true);
                        if (existing != null)
                        {
                            existing.IsServiceRunning = true;
                            existing.Status = "RUNNING";
                            existing.ProcessId = p.Id;
                        }
                        else
                        {
                            result.Add(new TpeDriverInfo
                            {
                                Brand = DetectBrandFromName(procName) ?? "Générique",
                                MiddlewareName = p.ProcessName,
                                IsInstalled = true,
                                IsServiceRunning = true,
                                Status = "RUNNING",
                                ProcessId = p.Id,
                                Source = "Processus Actif"
                            });
                        }
                    }
                    catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Upper-cases the device ID and searches it for "VID_" plus each known vendor key. On a
        /// hit, the device name is tried first, then the vendor label, then "USB-Serial". For
        /// example, "VID_0403&amp;PID_6001" named "USB Serial Port" gets nothing from the name, and
        /// the 0403 label contains "TPE", so the result is "Générique". With no vendor hit, only
        /// the name is used, and it may return null.
        /// </summary>
        private static string? DetectBrandFromUsbId(string deviceId, string name)
        {
            string devUpper = deviceId.ToUpperInvariant();
            foreach (var (vid, brand) in KnownUsbVidPid)
            {
                if (devUpper.Contains("VID_" + vid))
                    return DetectBrandFromName(name) ?? DetectBrandFromName(brand) ?? "USB-Serial";
            }
            return DetectBrandFromName(name);
        }

        /// <summary>
        /// Returns null for a null or empty name. The checks run in a fixed order and the first hit
        /// wins, so a name with two brand keywords gets the earlier one. The generic TPE/TERMINAL
        /// check comes last and catches names without a brand keyword.
        /// </summary>
        public static string? DetectBrandFromName(string? name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            // Upper-casing with invariant rules turns "é" into "É", so the accented check below
            // also matches lower-case accented input.
            string n = name.ToUpperInvariant();
            if (n.Contains("INGENICO")) return "Ingenico";
            if (n.Contains("VERIFONE") || n.Contains("VERIPHONE")) return "Verifone";
            if (n.Contains("PAX")) return "PAX";
            if (n.Contains("CASTLES")) return "Castles";
            if (n.Contains("SUNMI")) return "Sunmi";
            if (n.Contains("MONETIQUE") || n.Contains("MONÉTIQUE")) return "Monétique";
            if (n.Contains("SAGEM")) return "Sagem";
            if (n.Contains("TPE") || n.Contains("TERMINAL")) return "Générique";
            return null;
        }

        /// <summary>
        /// Opens the port with default settings and closes it immediately. Any exception counts as
        /// not accessible.
        /// </summary>
        private static bool TryOpenComPort(string portName)
        {
            try
            {
                using var port = new SerialPort(portName);
                port.Open();
                port.Close();
                return true;
            }
            catch { return false; }
        }

        private static string GetLocalNetworkRange()
        {
            try
            {
                foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    {
                        foreach (var addr in ni.GetIPProperties().UnicastAddresses)
                        {
                            if (addr.Address.AddressFamily == AddressFamily.InterNetwork)
                            {
                                string ip = addr.Address.ToString();
                                var parts = ip.Split('.');
                                if (parts.Length == 4 && ip != "127.0.0.1")
                                    return $"{parts[0]}.{parts[1]}.{parts[2]}";
                            }
                        }
                    }
                }
            }
            catch { }
            // Used when no interface qualifies or when enumerating the interfaces throws.
            return "192.168.1";
        }

        /// <summary>
        /// Builds a new list on each call, so callers can change it freely. IP profiles set
        /// DefaultPort, the serial profile sets DefaultComPort and BaudRate, and the simulator
        /// profile sets neither.
        /// </summary>
        public static List<TpeProfileTemplate> GetDefaultProfileTemplates()
        {
            return new List<TpeProfileTemplate>
            {
                new TpeProfileTemplate
                {
                    // The Id values are distinct across the six templates.
                    Id = "PROFILE_CAISSE_01",
                    Name = "TPE Caisse Principale",
                    Description = "Terminal principal Ethernet IP (PAX A920 / Ingenico Move 5000)",
                    Brand = "PAX",
                    Model = "A920",
                    ConnectionType = "ETHERNET_IP",
                    ProtocolType = "GENERIC_IP_JSON",
                    DefaultPort = 8080,
                    TimeoutSeconds = 60,
                    Icon = "💳",
                    Color = "#2563EB"
                },
                new TpeProfileTemplate
                {
                    Id = "PROFILE_CAISSE_02",
                    Name = "TPE Caisse 02",
                    Description = "Terminal secondaire de caisse (Ethernet IP)",
                    Brand = "PAX",
                    Model = "A920",
                    ConnectionType = "ETHERNET_IP",
                    ProtocolType = "GENERIC_IP_JSON",
                    DefaultPort = 8080,
                    TimeoutSeconds = 60,
                    Icon = "💳",
                    Color = "#0284C7"
                },
                new TpeProfileTemplate
                {
                    Id = "PROFILE_CAISSE_03",
                    Name = "TPE Caisse 03 (Série/USB)",
                    Description = "Terminal USB/RS232 Concert CB52 (Ingenico iWL220 / Desk 5000)",
                    Brand = "Ingenico",
                    Model = "iWL220",
                    ConnectionType = "USB_SERIAL",
                    ProtocolType = "CONCERT_CB52_SERIAL",
                    DefaultComPort = "COM3",
                    BaudRate = 9600,
                    TimeoutSeconds = 45,
                    Icon = "💳",
                    Color = "#7C3AED"
                },
                new TpeProfileTemplate
                {
                    Id = "PROFILE_RESTAURANT",
                    Name = "TPE Restaurant / Table",
                    Description = "Terminal mobile WiFi pour encaissement à table (PAX D220)",
                    Brand = "PAX",
                    Model = "D220",
                    ConnectionType = "WIFI_IP",
                    ProtocolType = "GENERIC_IP_JSON",
                    DefaultPort = 9000,
                    TimeoutSeconds = 90,
                    Icon = "🍽️",
                    Color = "#D97706"
                },
                new TpeProfileTemplate
                {
                    Id = "PROFILE_LIVRAISON",
                    Name = "TPE Livraison Mobile",
                    Description = "Terminal portable 4G/WiFi chauffeurs et livreurs",
                    Brand = "PAX",
                    Model = "A920",
                    ConnectionType = "WIFI_IP",
                    ProtocolType = "GENERIC_IP_JSON",
                    DefaultPort = 8080,
                    TimeoutSeconds = 120,
                    Icon = "🚚",
                    Color = "#059669"
                },
                new TpeProfileTemplate
                {
                    Id = "PROFILE_SIMULATEUR",
                    Name = "TPE Simulateur Intégré",
                    Description = "Mode simulation pour tests et formation caissiers sans matériel",
                    Brand = "Simulateur",
                    Model = "TPE-SIM",
                    ConnectionType = "SIMULATOR",
                    ProtocolType = "SIMULATOR",
                    TimeoutSeconds = 10,
                    Icon = "🧪",
                    Color = "#64748B"
                }
            };
        }

        /// <summary>
        /// Creates a device with a new Guid, copying the template values first. Tenant and store
        /// default to Guid.Empty when not passed. The InternalCode has one-second resolution from
        /// local time, so two calls within the same second produce the same code.
        /// </summary>
        public static TpeDevice CreateDeviceFromTemplate(TpeProfileTemplate template, TpeDetectedDevice? detected = null, Guid tenantId = default, Guid storeId = default)
        {
            var dev = new TpeDevice
            {
                Id = Guid.NewGuid(),
                TenantId = tenantId,
                StoreId = storeId,
                InternalCode = $"TPE-{DateTime.Now:yyyyMMddHHmmss}",
                Name = template.Name,
                Brand = template.Brand,
                Model = template.Model,
                ConnectionType = template.ConnectionType,
                ProtocolType = template.ProtocolType,
                Port = template.DefaultPort,
                ComPort = template.DefaultComPort ?? "COM1",
                BaudRate = template.BaudRate > 0 ? template.BaudRate : 9600,
                TimeoutSeconds = template.TimeoutSeconds,
                Status = "DISCONNECTED",
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            if (detected != null)
            {
                // Detected values override the template only when they are non-empty, and the port
                // only when it is above zero. A detected network device with port 4000 therefore
                // replaces a template's 8080.
                if (!string.IsNullOrEmpty(detected.IpAddress)) dev.IpAddress = detected.IpAddress;
                if (detected.Port > 0) dev.Port = detected.Port;
                if (!string.IsNullOrEmpty(detected.ComPort)) dev.ComPort = detected.ComPort;
                if (!string.IsNullOrEmpty(detected.DetectedBrand)) dev.Brand = detected.DetectedBrand;
                if (!string.IsNullOrEmpty(detected.SerialNumber)) dev.SerialNumber = detected.SerialNumber;
                // Overwritten unconditionally. A detected device with an empty ConnectionType
                // leaves the device with an empty one as well.
                dev.ConnectionType = detected.ConnectionType;
            }

            return dev;
        }
    }
}
