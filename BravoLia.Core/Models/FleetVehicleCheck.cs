/*
 * Records a driver's inspection of a vehicle at departure, return or a control: odometer, fuel
 * level and a set of pass/fail checks. Badge texts and hex colors for display are derived from
 * these checks.
 */
using System;

namespace BravoLia.Core.Models
{
    public class FleetVehicleCheck
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;

        public Guid DriverId { get; set; }
        public string DriverName { get; set; } = string.Empty;

        public Guid? MissionId { get; set; }

        public DateTime CheckDate { get; set; } = DateTime.UtcNow;
        public string CheckType { get; set; } = "Départ"; // Départ, Retour, Contrôle

        public decimal OdometerReading { get; set; } = 0m;
        /// <summary>
        /// No range is enforced, so values outside 0 to 100 are stored as given.
        /// </summary>
        public int FuelLevelPercent { get; set; } = 100;

        public bool OilLevelOk { get; set; } = true;
        public bool CoolantLevelOk { get; set; } = true;
        public bool TiresOk { get; set; } = true;
        public bool BrakesOk { get; set; } = true;
        public bool LightsOk { get; set; } = true;
        public bool CleanlinessOk { get; set; } = true;
        public bool DocumentsPresent { get; set; } = true;

        /// <summary>
        /// Set on its own: nothing in this class derives it from the individual checks, so a record
        /// can show passed while a check is false.
        /// </summary>
        public bool Passed { get; set; } = true;
        public string? Notes { get; set; }

        /// <summary>
        /// Either fluid failing is enough for the red warning; both must be OK for green.
        /// </summary>
        public string OilStatusBadge => (!OilLevelOk || !CoolantLevelOk) ? "⚠️ Niveau Bas" : "✅ Niveaux OK";
        public string OilStatusColor => (!OilLevelOk || !CoolantLevelOk) ? "#EF4444" : "#10B981";

        public string TiresStatusBadge => (!TiresOk || !BrakesOk) ? "⚠️ À Contrôler" : "✅ Pneus/Freins OK";
        public string TiresStatusColor => (!TiresOk || !BrakesOk) ? "#F59E0B" : "#10B981";

        public string PassedStatusBadge => Passed ? "✅ APTE AU DÉPART" : "❌ NON CONFORME";
        public string PassedStatusColor => Passed ? "#10B981" : "#EF4444";

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }
}
