/*
 * Builds a stable licensing identity for a Windows machine from four markers: the registry machine
 * GUID, the system drive volume serial, and the motherboard and BIOS serials. It hashes them with
 * SHA-256 into a 64-character fingerprint and a short HW-XXXX-XXXX-XXXX ID. GetHardwareInfo
 * collects the markers once, using a fixed fallback text wherever a source fails, and caches the
 * record in a static field for the rest of the process. MatchesMachine checks a stored value
 * against that cached record. It also accepts per-MAC variant hashes that add hostname and MAC,
 * and finally any stored text that contains the machine GUID.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BravoLia.Licensing;

public static class HardwareFingerprintEngine
{
    public class MachineHardwareInfo
    {
        public string MachineId { get; set; } = string.Empty;
        public string MachineFingerprint { get; set; } = string.Empty;
        public string PrimaryMacAddress { get; set; } = string.Empty;
        public List<string> AllPhysicalMacAddresses { get; set; } = new();
        public string Hostname { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string SystemDriveSerial { get; set; } = string.Empty;
        public string WindowsMachineGuid { get; set; } = string.Empty;
        public string MotherboardSerial { get; set; } = string.Empty;
        public string BiosSerial { get; set; } = string.Empty;
        public string CpuInfo { get; set; } = string.Empty;
    }

    /// <summary>
    /// Set by the first GetHardwareInfo call and returned unchanged afterwards, so hardware or
    /// hostname changes made while the process runs are not picked up.
    /// </summary>
    private static MachineHardwareInfo? _cachedInfo;

    /// <summary>
    /// Used only to read the volume serial number; the name and file-system buffers are passed as
    /// null with size zero.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
    private static extern bool GetVolumeInformation(
        string rootPathName,
        StringBuilder? volumeNameBuffer,
        int volumeNameSize,
        out uint volumeSerialNumber,
        out uint maximumComponentLength,
        out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer,
        int fileSystemNameSize);

    public static MachineHardwareInfo GetHardwareInfo()
    {
        // Every call after the first returns the same instance, so callers share and can mutate
        // one object.
        if (_cachedInfo != null)
            return _cachedInfo;

        var hostname = Environment.MachineName;
        var osVersion = Environment.OSVersion.ToString();

        // 1. Collect ALL physical MAC addresses to support hardware swapping (network card replacement)
        var allPhysicalMacs = GetAllPhysicalMacs();
        // GetAllPhysicalMacs returns at least one entry, so this is normally its highest-ranked
        // adapter: up first, then fastest.
        var primaryMac = allPhysicalMacs.FirstOrDefault() ?? GetPrimaryPhysicalMac();

        // 2. Retrieve stable Windows machine UUID from Registry
        var machineGuid = GetWindowsMachineGuid();

        // 3. Retrieve direct System Drive Serial Number
        var driveSerial = GetSystemDriveSerialNumber();

        // 4. Retrieve direct Win32 WMI hardware markers
        var motherboardSerial = GetWmiProperty("Win32_BaseBoard", "SerialNumber") ?? "MB-STD";
        // A null WMI result becomes a fixed label, so the hash input always has a non-empty value
        // for these slots.
        var biosSerial = GetWmiProperty("Win32_BIOS", "SerialNumber") ?? "BIOS-STD";
        // Stored for display only and not hashed; for example, 8 processors gives "8 Cores #"
        // followed by the PROCESSOR_IDENTIFIER value.
        var cpuInfo = $"{Environment.ProcessorCount} Cores #{Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "CPU"}";

        // 5. Compile raw string for cryptographic hashing using primary axes:
        // WindowsMachineGUID + SystemDriveSerial + MotherboardSerial + BiosSerial
        // Hardware swapping (MAC change / VPN virtual adapter) will NOT break the fingerprint as it ignores MAC addresses!
        var rawFingerprint = $"GUID:{machineGuid}|DRIVE:{driveSerial}|MB:{motherboardSerial}|BIOS:{biosSerial}";

        // The MAC and hostname are left out here, so only the GUID, drive, motherboard or BIOS
        // values change this hash.
        var hash = ComputeSha256(rawFingerprint);

        // 6. Generate human-readable XXXX-XXXX-XXXX identifier from the hash
        var shortHash = hash.Substring(0, 12).ToUpperInvariant();
        // The first 12 hex characters form three groups of four; a hash starting "a1b2c3d4e5f6"
        // gives "HW-A1B2-C3D4-E5F6".
        var shortId = $"HW-{shortHash.Substring(0, 4)}-{shortHash.Substring(4, 4)}-{shortHash.Substring(8, 4)}";

        _cachedInfo = new MachineHardwareInfo
        {
            MachineId = shortId,
            MachineFingerprint = hash, // SHA256 Hash
            PrimaryMacAddress = primaryMac,
            AllPhysicalMacAddresses = allPhysicalMacs,
            Hostname = hostname,
            OsVersion = osVersion,
            SystemDriveSerial = driveSerial,
            WindowsMachineGuid = machineGuid,
            MotherboardSerial = motherboardSerial,
            BiosSerial = biosSerial,
            CpuInfo = cpuInfo
        };

        return _cachedInfo;
    }

    /// <summary>
    /// Verifies if a stored machine ID or fingerprint hash matches the current physical machine.
    /// Highly tolerant: supports hardware card replacement / swapping by checking if it matches ANY of our physical hardware markers.
    /// </summary>
    public static bool MatchesMachine(string storedIdOrHash)
    {
        // Null, empty or blank input never matches; trimming below tolerates stray whitespace
        // around a pasted key.
        if (string.IsNullOrWhiteSpace(storedIdOrHash)) return false;
        storedIdOrHash = storedIdOrHash.Trim();

        var info = GetHardwareInfo();

        // Case-insensitive, so an upper-cased fingerprint or a lower-cased short ID still matches.
        if (storedIdOrHash.Equals(info.MachineFingerprint, StringComparison.OrdinalIgnoreCase) ||
            storedIdOrHash.Equals(info.MachineId, StringComparison.OrdinalIgnoreCase))
            return true;

        // 2. Check against all individual physical MAC addresses
        foreach (var mac in info.AllPhysicalMacAddresses)
        {
            // This raw format adds HOST and MAC to the four main markers, unlike GetHardwareInfo.
            // Values produced in that format match on any listed adapter, but they stop matching
            // if the hostname changes.
            var rawHash = ComputeSha256($"GUID:{info.WindowsMachineGuid}|DRIVE:{info.SystemDriveSerial}|MB:{info.MotherboardSerial}|BIOS:{info.BiosSerial}|HOST:{info.Hostname}|MAC:{mac}");
            var ps = rawHash.Substring(0, 12).ToUpperInvariant();
            var macId = $"HW-{ps.Substring(0, 4)}-{ps.Substring(4, 4)}-{ps.Substring(8, 4)}";
            if (storedIdOrHash.Equals(rawHash, StringComparison.OrdinalIgnoreCase) ||
                storedIdOrHash.Equals(macId, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // 3. Final loose check against stored identifier (which contains the GUID)
        if (!string.IsNullOrWhiteSpace(info.WindowsMachineGuid) && 
            storedIdOrHash.IndexOf(info.WindowsMachineGuid, StringComparison.OrdinalIgnoreCase) >= 0)
            return true;

        return false;
    }

    public static List<string> GetAllPhysicalMacs()
    {
        var macs = new List<string>();
        try
        {
            // Keeps only Ethernet and Wi-Fi adapters whose description has none of the listed
            // virtual-adapter words, compared in lower case. Adapters that are up sort before
            // those that are down, and faster ones come first within each group.
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet || 
                               nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
                .Where(nic => !nic.Description.ToLower().Contains("virtual") && 
                               !nic.Description.ToLower().Contains("pseudo") &&
                               !nic.Description.ToLower().Contains("vpn") &&
                               !nic.Description.ToLower().Contains("hyper-v") &&
                               !nic.Description.ToLower().Contains("vmware"))
                .OrderByDescending(nic => nic.OperationalStatus == OperationalStatus.Up)
                .ThenByDescending(nic => nic.Speed);

            foreach (var nic in adapters)
            {
                // A per-adapter catch lets one failing adapter be skipped without losing the
                // others.
                try
                {
                    var bytes = nic.GetPhysicalAddress().GetAddressBytes();
                    if (bytes.Length > 0)
                    {
                        var macStr = string.Join(":", bytes.Select(b => b.ToString("X2")));
                        // Duplicates and the all-zero address are dropped, so each listed MAC is
                        // distinct and non-zero.
                        if (!macs.Contains(macStr, StringComparer.OrdinalIgnoreCase) && macStr != "00:00:00:00:00:00")
                        {
                            macs.Add(macStr);
                        }
                    }
                }
                catch { }
            }
        }
        catch { }

        // GetPrimaryPhysicalMac always returns a string, so the returned list is never empty.
        if (!macs.Any())
        {
            macs.Add(GetPrimaryPhysicalMac());
        }

        return macs;
    }

    public static string GetPrimaryPhysicalMac()
    {
        try
        {
            // Unlike GetAllPhysicalMacs, this requires the adapter to be up and orders only by
            // speed.
            var physicalPreferred = NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => nic.OperationalStatus == OperationalStatus.Up &&
                              (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet ||
                               nic.NetworkInterfaceType == NetworkInterfaceType.Wireless80211))
                .Where(nic => !nic.Description.ToLower().Contains("virtual") &&
                               !nic.Description.ToLower().Contains("pseudo") &&
                               !nic.Description.ToLower().Contains("vpn") &&
                               !nic.Description.ToLower().Contains("hyper-v") &&
                               !nic.Description.ToLower().Contains("vmware"))
                .OrderByDescending(nic => nic.Speed)
                .ToList();

            if (!physicalPreferred.Any())
            {
                // The fallback accepts any non-loopback adapter with an address, virtual ones
                // included, in enumeration order.
                physicalPreferred = NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.NetworkInterfaceType != NetworkInterfaceType.Loopback &&
                                  nic.GetPhysicalAddress().GetAddressBytes().Length > 0)
                    .ToList();
            }

            var firstNic = physicalPreferred.FirstOrDefault();
            if (firstNic != null)
            {
                var bytes = firstNic.GetPhysicalAddress().GetAddressBytes();
                if (bytes.Length > 0)
                {
                    return string.Join(":", bytes.Select(b => b.ToString("X2")));
                }
            }
        }
        catch { }

        // Returned when no adapter yields an address or enumeration throws, so the result is never
        // null or empty.
        return "00:11:22:33:44:55";
    }

    private static string GetWindowsMachineGuid()
    {
        try
        {
            // The 64-bit registry view is tried first, then the 32-bit view, so a 32-bit process
            // on 64-bit Windows still reaches the same key.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        catch { }

        try
        {
            using var key32 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            var value = key32?.GetValue("MachineGuid")?.ToString();
            if (!string.IsNullOrWhiteSpace(value)) return value;
        }
        catch { }

        // This fallback embeds the hostname, so renaming the machine changes the fingerprint in
        // that case.
        return $"GUID-FALLBACK-{Environment.MachineName}";
    }

    private static string GetSystemDriveSerialNumber()
    {
        try
        {
            uint serialNum, maxCompLen, fileSysFlags;
            var systemRoot = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
            if (GetVolumeInformation(systemRoot, null, 0, out serialNum, out maxCompLen, out fileSysFlags, null, 0))
            {
                // Formatted as eight upper-case hex digits, zero-padded; serial 0x1A2B3C4D gives
                // "1A2B3C4D".
                return serialNum.ToString("X8");
            }
        }
        catch { }

        return "DRIVE-STD-C";
    }

    private static string? GetWmiProperty(string table, string property)
    {
        try
        {
            // System.Management is looked up by name at run time and driven through dynamic. If
            // the type cannot be loaded, the method returns null instead of failing.
            var searcherType = Type.GetType("System.Management.ManagementObjectSearcher, System.Management");
            if (searcherType != null)
            {
                dynamic searcher = Activator.CreateInstance(searcherType, $"SELECT {property} FROM {table}")!;
                foreach (dynamic mo in searcher.Get())
                {
                    var val = mo[property]?.ToString();
                    // The first non-blank value across the returned rows wins, trimmed of
                    // whitespace.
                    if (!string.IsNullOrWhiteSpace(val)) return val.Trim();
                }
            }
        }
        catch { }

        return null;
    }

    private static string ComputeSha256(string input)
    {
        using var sha256 = SHA256.Create();
        var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(input));
        // 32 hash bytes become "AB-CD-…" from BitConverter; removing the dashes and lower-casing
        // gives 64 lowercase hex characters.
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }
}
