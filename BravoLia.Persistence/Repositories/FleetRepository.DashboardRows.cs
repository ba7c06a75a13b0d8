/*
 * Builds the tenant's strategic dashboard: one row per active vehicle, ordered by internal code,
 * with maintenance, tire, technical-inspection and insurance badges and a colour for each.
 * Vehicles, open maintenances and in-service tires are loaded once for the whole tenant and then
 * filtered in memory per vehicle, while mileage history is fetched separately for each vehicle.
 * Each section writes a badge text and a hex colour, and the final global alert is worked out by
 * comparing those hex strings, so the colour literals act as shared status codes that must stay
 * identical across sections.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class FleetRepository
    {
        // 📊 TABLEAU DE BORD STRATÉGIQUE : Matrice d'exploitation croisée (CDC Section 2)
        public List<FleetVehicleDashboardRow> GetVehicleDashboardRows(Guid tenantId)
        {
            var rows = new List<FleetVehicleDashboardRow>();
            var vehicles = GetAllVehicles(tenantId, null, null).Where(v => v.IsActive).OrderBy(v => v.InternalCode).ToList();
            // A maintenance counts as open unless its status is TERMINEE or ANNULEE; only these
            // can override the vehicle's own next-maintenance plan.
            var openMaintenances = GetMaintenances(tenantId, null, null).Where(m => m.Status != "TERMINEE" && m.Status != "ANNULEE").ToList();
            // Passes "EN_SERVICE" as the third filter; the resulting list is split per vehicle
            // inside the loop rather than queried again.
            var allTires = GetTires(tenantId, null, "EN_SERVICE", null);
            // Every day count below is measured from this UTC date, while expiry and due dates
            // only have their time part dropped.
            var today = DateTime.UtcNow.Date;

            foreach (var v in vehicles)
            {
                var row = new FleetVehicleDashboardRow
                {
                    VehicleId = v.Id,
                    InternalCode = v.InternalCode,
                    RegistrationNumber = v.RegistrationNumber,
                    BrandModel = (v.Brand + " " + v.Model).Trim(),
                    DriverName = !string.IsNullOrWhiteSpace(v.AssignedDriverName) ? v.AssignedDriverName : "Non assigné",
                    CurrentMileage = v.CurrentMileage,
                    TechnicalInspectionDate = v.TechnicalInspectionExpiryDate,
                    InsuranceDate = v.InsuranceExpiryDate
                };

                // 1. Autonomie Maintenance : Calcul réel dynamique d'intensité (CDC 4.2)
                var histories = GetVehicleMileageHistory(v.Id);
                // Mileage history is queried once per vehicle, so cost grows with fleet size.
                decimal daily_average_km = 0m;
                if (histories != null && histories.Count >= 2)
                {
                    var sorted = histories.OrderBy(h => h.RecordedAt).ToList();
                    var firstEntry = sorted.First();
                    var lastEntry = sorted.Last();
                    var spanDays = (lastEntry.RecordedAt - firstEntry.RecordedAt).TotalDays;
                    var spanKm = lastEntry.NewMileage - firstEntry.NewMileage;
                    // Needs at least one day between the first and last reading and a mileage
                    // increase. Example: 10,000 km then 13,000 km sixty days later gives 50.0 km
                    // per day.
                    if (spanDays >= 1.0 && spanKm > 0)
                    {
                        daily_average_km = Math.Round(spanKm / (decimal)spanDays, 1);
                    }
                }
                // Fewer than two readings, a span under a day or no mileage increase all fall back
                // to 40 km per day, so the average used below is always positive.
                if (daily_average_km <= 0) daily_average_km = 40; // Par défaut urbain
                row.DailyAverageKm = daily_average_km;

                // Without a planned mileage the target is current mileage plus 10,000; without a
                // planned date it is six months from today.
                decimal nextMntKm = v.NextScheduledMaintenanceMileage ?? (v.CurrentMileage + 10000);
                DateTime? nextMntDate = v.NextScheduledMaintenanceDate ?? today.AddMonths(6);

                // The open maintenance with the fewest remaining km, then fewest remaining days,
                // replaces both planned values.
                var mnt = openMaintenances.Where(m => m.VehicleId == v.Id).OrderBy(m => m.RemainingKm).ThenBy(m => m.RemainingDays).FirstOrDefault();
                if (mnt != null)
                {
                    nextMntKm = mnt.TargetDueMileage ?? mnt.ScheduledMileage ?? (v.CurrentMileage + 10000);
                    // Can set the date to null when the maintenance has neither a target nor a
                    // scheduled date.
                    nextMntDate = mnt.TargetDueDate ?? mnt.ScheduledDate;
                }

                row.TargetMaintenanceMileage = nextMntKm;
                row.RemainingMaintenanceKm = nextMntKm - v.CurrentMileage;

                if (row.RemainingMaintenanceKm > 0 && daily_average_km > 0)
                {
                    // Projects the km left into days at the daily average, truncated. Example:
                    // 2,000 km at 50 km per day gives 40 days, and today plus 40 replaces the
                    // planned date only if it comes sooner.
                    var daysBasedOnKm = (int)(row.RemainingMaintenanceKm / daily_average_km);
                    var dateBasedOnKm = today.AddDays(daysBasedOnKm);
                    if (nextMntDate == null || dateBasedOnKm < nextMntDate.Value)
                    {
                        nextMntDate = dateBasedOnKm;
                    }
                }
                row.TargetMaintenanceDate = nextMntDate;
                // 999 only occurs when the date is null, which happens only if remaining km is
                // zero or less, so such a row is already overdue by mileage.
                row.RemainingMaintenanceDays = nextMntDate == null ? 999 : (int)(nextMntDate.Value.Date - today).TotalDays;

                // Overdue on either axis wins. The badge shows the km overrun when mileage is
                // overdue, otherwise the days overrun; for example -300 km shows "300 km".
                if (row.RemainingMaintenanceKm <= 0 || row.RemainingMaintenanceDays <= 0)
                {
                    row.MaintenanceStatusBadge = "🔴 ÉCHU (" + (row.RemainingMaintenanceKm <= 0 ? $"{Math.Abs(row.RemainingMaintenanceKm):N0} km" : $"{Math.Abs(row.RemainingMaintenanceDays)} j") + ")";
                    row.MaintenanceStatusColor = "#EF4444";
                }
                else if (row.RemainingMaintenanceKm <= 500 || row.RemainingMaintenanceDays <= 15)
                {
                    row.MaintenanceStatusBadge = $"🟠 Urgent ({row.RemainingMaintenanceKm:N0} km / {row.RemainingMaintenanceDays}j)";
                    row.MaintenanceStatusColor = "#F97316";
                }
                else if (row.RemainingMaintenanceKm <= 1500 || row.RemainingMaintenanceDays <= 30)
                {
                    // The yellow colour is used only by this section, and the global alert checks
                    // for it explicitly.
                    row.MaintenanceStatusBadge = $"🟡 À prévoir ({row.RemainingMaintenanceKm:N0} km / {row.RemainingMaintenanceDays}j)";
                    row.MaintenanceStatusColor = "#F59E0B";
                }
                else
                {
                    row.MaintenanceStatusBadge = $"🟢 À jour ({row.RemainingMaintenanceKm:N0} km)";
                    row.MaintenanceStatusColor = "#10B981";
                }

                // 2. Autonomie Pneumatiques (Usure géométrique, CDC 9.1)
                var vehicleTires = allTires.Where(t => t.VehicleId == v.Id).ToList();
                if (vehicleTires.Any())
                {
                    // Each tire gets the vehicle's current mileage as its odometer before
                    // WearPercentage is read for the ranking.
                    foreach (var t in vehicleTires) t.CurrentOdometer = v.CurrentMileage; // Sync réactif
                    // The most worn tire alone decides the tire badge and the usage figure.
                    var worstTire = vehicleTires.OrderByDescending(t => t.WearPercentage).First();
                    row.TiresMaxUsageKm = worstTire.CurrentUsageKm;
                    
                    // Red at 90% wear or once usage reaches the expected lifespan, orange from
                    // 75%.
                    if (worstTire.WearPercentage >= 90 || worstTire.CurrentUsageKm >= worstTire.ExpectedLifespanKm)
                    {
                        row.TiresStatusBadge = $"🔴 Remplacer ({worstTire.CurrentUsageKm:N0} km)";
                        row.TiresStatusColor = "#EF4444";
                    }
                    else if (worstTire.WearPercentage >= 75)
                    {
                        row.TiresStatusBadge = $"🟠 À surveiller ({worstTire.CurrentUsageKm:N0} km)";
                        row.TiresStatusColor = "#F97316";
                    }
                    else
                    {
                        row.TiresStatusBadge = $"🟢 Bon ({worstTire.CurrentUsageKm:N0} km)";
                        row.TiresStatusColor = "#10B981";
                    }
                }
                else
                {
                    // A vehicle with no in-service tire is shown as good.
                    row.TiresStatusBadge = "🟢 Bon (Neuf)";
                    row.TiresStatusColor = "#10B981";
                }

                // 3. Autonomie Visite Technique & Assurance (Calendrier dynamique, CDC 4.3)
                if (v.TechnicalInspectionExpiryDate.HasValue)
                {
                    var deltaTech = (int)(v.TechnicalInspectionExpiryDate.Value.Date - today).TotalDays;
                    // An expiry falling on today already counts as expired; 1 to 15 days left
                    // gives a countdown badge such as J-7.
                    if (deltaTech <= 0)
                    {
                        row.TechnicalInspectionBadge = "🔴 Expiré";
                        row.TechnicalInspectionColor = "#EF4444";
                    }
                    else if (deltaTech <= 15)
                    {
                        row.TechnicalInspectionBadge = $"🟠 J-{deltaTech}";
                        row.TechnicalInspectionColor = "#F97316";
                    }
                    else
                    {
                        row.TechnicalInspectionBadge = $"🟢 {v.TechnicalInspectionExpiryDate.Value:dd/MM/yyyy}";
                        row.TechnicalInspectionColor = "#10B981";
                    }
                }
                else
                {
                    // A missing date gets grey, which the global alert ignores, so it never lowers
                    // the global status.
                    row.TechnicalInspectionBadge = "⚪ Non renseigné";
                    row.TechnicalInspectionColor = "#94A3B8";
                }

                // Same thresholds and grey fallback as the technical inspection.
                if (v.InsuranceExpiryDate.HasValue)
                {
                    var deltaIns = (int)(v.InsuranceExpiryDate.Value.Date - today).TotalDays;
                    if (deltaIns <= 0)
                    {
                        row.InsuranceBadge = "🔴 Expirée";
                        row.InsuranceColor = "#EF4444";
                    }
                    else if (deltaIns <= 15)
                    {
                        row.InsuranceBadge = $"🟠 J-{deltaIns}";
                        row.InsuranceColor = "#F97316";
                    }
                    else
                    {
                        row.InsuranceBadge = $"🟢 {v.InsuranceExpiryDate.Value:dd/MM/yyyy}";
                        row.InsuranceColor = "#10B981";
                    }
                }
                else
                {
                    row.InsuranceBadge = "⚪ Non renseignée";
                    row.InsuranceColor = "#94A3B8";
                }

                // Global Health Score
                if (row.MaintenanceStatusColor == "#EF4444" || row.TiresStatusColor == "#EF4444" || 
                    row.TechnicalInspectionColor == "#EF4444" || row.InsuranceColor == "#EF4444")
                {
                    // Any red section makes the whole vehicle critical.
                    row.GlobalAlertBadge = "🔴 Critique / Échu";
                    row.GlobalAlertColor = "#EF4444";
                }
                else if (row.MaintenanceStatusColor == "#F97316" || row.TiresStatusColor == "#F97316" || 
                         row.TechnicalInspectionColor == "#F97316" || row.InsuranceColor == "#F97316" || 
                         row.MaintenanceStatusColor == "#F59E0B")
                {
                    // Any orange section, or a yellow maintenance badge, lowers the vehicle to
                    // this level.
                    row.GlobalAlertBadge = "🟠 À prévoir";
                    row.GlobalAlertColor = "#F97316";
                }
                else
                {
                    // Reached when every section is green or grey.
                    row.GlobalAlertBadge = "🟢 Conforme";
                    row.GlobalAlertColor = "#10B981";
                }

                rows.Add(row);
            }

            return rows;
        }

        // Cache en mémoire pour les configurations GPS
        private static readonly Dictionary<Guid, FleetGpsApiConfig> _memoryGpsConfigs = new();
    }
}
