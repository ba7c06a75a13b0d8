/*
 * Keeps an in-memory registry of devices on the local network and a set of short-lived pairing
 * codes, both in concurrent dictionaries so one shared instance can serve many request threads. A
 * device enters the registry in two ways: the constructor adds the master register, and a mobile
 * client is added after it presents a code from GeneratePairingCode. ValidatePairingCode consumes
 * each valid code, so a code pairs at most one device. Pings refresh a device's last-seen time and
 * address, and revoking only clears its active flag, so the entry stays listed.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;

namespace BravoLia.Application.LocalServer
{
    public class LocalDeviceInfo
    {
        public string DeviceId { get; set; } = string.Empty;
        public string DeviceName { get; set; } = string.Empty;
        public string DeviceType { get; set; } = "WAITER";
        public string IpAddress { get; set; } = string.Empty;
        public string AssignedUser { get; set; } = "Serveur";
        public DateTime PairedAt { get; set; } = DateTime.UtcNow;
        public DateTime LastPing { get; set; } = DateTime.UtcNow;
        public bool IsActive { get; set; } = true;
        public string StationFilter { get; set; } = "ALL";
    }

    public class PairingCodeInfo
    {
        public string Code { get; set; } = string.Empty;
        public DateTime ExpiresAt { get; set; }
        public string AllowedDeviceType { get; set; } = "WAITER";
        public string Station { get; set; } = "CUISINE";
    }

    public class DeviceManager
    {
        /// <summary>
        /// Keyed by device id. Nothing in this class removes an entry, so the registry only grows
        /// while the process runs.
        /// </summary>
        private readonly ConcurrentDictionary<string, LocalDeviceInfo> _devices = new ConcurrentDictionary<string, LocalDeviceInfo>();
        /// <summary>
        /// Keyed by the code text. An entry leaves only when ValidatePairingCode looks it up, so a
        /// code that is never presented stays here after it expires.
        /// </summary>
        private readonly ConcurrentDictionary<string, PairingCodeInfo> _activePairingCodes = new ConcurrentDictionary<string, PairingCodeInfo>();

        public DeviceManager()
        {
            // Register default Master Desktop POS as Local Device
            RegisterOrUpdateDevice("POS-MASTER", "Caisse Principale (Maître)", "POS_MASTER", "127.0.0.1", "Administrateur", "ALL");
        }

        public IEnumerable<LocalDeviceInfo> GetAllDevices()
        {
            return _devices.Values.OrderBy(d => d.DeviceType);
        }

        public LocalDeviceInfo RegisterOrUpdateDevice(string deviceId, string deviceName, string deviceType, string ip, string user, string station = "ALL")
        {
            // GetOrAdd runs the factory only for a new id. For an existing id, name and type keep
            // their first values, while the lines below refresh ping time, active flag and IP on
            // every call.
            var device = _devices.GetOrAdd(deviceId, id => new LocalDeviceInfo
            {
                DeviceId = id,
                DeviceName = deviceName,
                DeviceType = deviceType,
                IpAddress = ip,
                AssignedUser = user,
                StationFilter = station,
                PairedAt = DateTime.UtcNow
            });

            device.LastPing = DateTime.UtcNow;
            device.IsActive = true;
            device.IpAddress = ip; // auto update IP address
            
            // A null or empty user or station keeps the stored value, so re-registering without
            // them does not wipe the assignment.
            if (!string.IsNullOrEmpty(user)) device.AssignedUser = user;
            if (!string.IsNullOrEmpty(station)) device.StationFilter = station;

            return device;
        }

        public void UpdateDevicePing(string deviceId, string ip)
        {
            if (_devices.TryGetValue(deviceId, out var device))
            {
                device.LastPing = DateTime.UtcNow;
                device.IsActive = true;
                device.IpAddress = ip;
            }
        }

        public void RevokeDevice(string deviceId)
        {
            // Revocation only sets IsActive to false. A later ping or registration for the same id
            // sets it back to true.
            if (_devices.TryGetValue(deviceId, out var device))
            {
                device.IsActive = false;
            }
        }

        // --- Third Party Mobile Devices Pairing ---
        public string GeneratePairingCode(string deviceType = "WAITER", string station = "CUISINE")
        {
            // Each half comes from a cryptographic generator whose upper bound is exclusive, so it
            // ranges from 100 to 998 and a code looks like 482-117. If an active code is drawn
            // again, its entry is overwritten with the new type, station and expiry.
            string code = $"{RandomNumberGenerator.GetInt32(100, 999)}-{RandomNumberGenerator.GetInt32(100, 999)}";

            var info = new PairingCodeInfo
            {
                Code = code,
                ExpiresAt = DateTime.UtcNow.AddMinutes(5),
                AllowedDeviceType = deviceType,
                Station = station
            };

            _activePairingCodes[code] = info;
            return code;
        }

        public bool ValidatePairingCode(string code, out string deviceType, out string station)
        {
            deviceType = "WAITER";
            station = "CUISINE";

            // The lookup trims the code, so surrounding spaces still match, and a null code throws
            // here. On a hit within the five-minute window, the defaults above are replaced and
            // the code is removed, which makes it single-use. An expired hit is also removed, and
            // the call returns false with the defaults.
            if (_activePairingCodes.TryGetValue(code.Trim(), out var info))
            {
                if (DateTime.UtcNow <= info.ExpiresAt)
                {
                    deviceType = info.AllowedDeviceType;
                    station = info.Station;
                    _activePairingCodes.TryRemove(code.Trim(), out _);
                    return true;
                }
                else
                {
                    _activePairingCodes.TryRemove(code.Trim(), out _);
                }
            }
            return false;
        }
    }
}
