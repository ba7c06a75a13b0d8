/*
 * Holds the latest GPS reading for one vehicle: position, speed, engine state, battery and last
 * ping, plus a Google Maps link built from the coordinates.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetVehicleGpsTelemetry
    {
        public Guid VehicleId { get; set; }
        public string RegistrationNumber { get; set; } = string.Empty;
        public string InternalCode { get; set; } = string.Empty;
        public string DriverName { get; set; } = string.Empty;

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public decimal SpeedKmh { get; set; }
        public string EngineStatus { get; set; } = "ARRÊT"; // EN_MARCHE | ARRÊT | IDLE

        public string CurrentLocationAddress { get; set; } = string.Empty;
        public int BatteryPercent { get; set; } = 100;
        public DateTime LastPingTime { get; set; } = DateTime.UtcNow;
        public string StatusColor { get; set; } = "#10B981";

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator, so 36.8 and 10.18 give
        /// q=36.8,10.18 even under a culture that uses commas.
        /// </summary>
        public string GoogleMapsPinUrl => $"https://www.google.com/maps?q={Latitude.ToString(System.Globalization.CultureInfo.InvariantCulture)},{Longitude.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
    }
}
