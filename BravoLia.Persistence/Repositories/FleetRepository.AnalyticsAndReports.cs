/*
 * Serves the fleet module's searches, analytics, audit log and CSV exports, using CreateConnection
 * and lookup methods such as GetVehicleById, GetTires and GetAllVehicles from the rest of the
 * partial class. The document search and audit-log reads start from a tenant-scoped base query and
 * append optional filters; Dapper maps the aliased columns onto model properties. The scoring and
 * dashboard methods each open one connection, run a series of scalar aggregate queries, and then
 * derive ratios and text findings in C#. LogAudit writes through a connection the caller supplies
 * and swallows its own errors. The CSV generator turns one of four entity lists into
 * semicolon-separated text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class FleetRepository
    {
        // ==========================================
        // RECHERCHE INTELLIGENTE (DOCUMENTS)
        // ==========================================
        public List<FleetDocument> SearchDocumentsSmart(Guid tenantId, string query, string? docType = null, bool? expiringSoon = null)
        {
            // Each optional filter below adds one AND clause to the base query. The parameter
            // object always carries every value, even when the clause that uses it was not added.
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, document_type as DocumentType,
                    document_number as DocumentNumber, issue_date as IssueDate, expiry_date as ExpiryDate,
                    attachment_path as AttachmentPath, status as Status, reminder_days_before as ReminderDaysBefore,
                    supplier_id as SupplierId, supplier_name as SupplierName, expense_id as ExpenseId, invoice_id as InvoiceId,
                    is_archived as IsArchived, detected_type as DetectedType, detected_supplier as DetectedSupplier,
                    detected_plate as DetectedPlate, detected_amount as DetectedAmount, detected_date as DetectedDate,
                    detected_due_date as DetectedDueDate, detected_doc_number as DetectedDocNumber, confidence_score as ConfidenceScore,
                    notes as Notes, created_at as CreatedAt
                FROM fleet_documents
                WHERE tenant_id = @T";

            if (!string.IsNullOrWhiteSpace(docType))
            {
                // A row matches if either its recorded document_type or its detected_type equals
                // the filter, so a document whose type was only detected is still found.
                sql += " AND (document_type = @DocType OR detected_type = @DocType)";
            }

            if (expiringSoon == true)
            {
                // The window runs from today to 30 days ahead. Both bounds are bound as yyyy-MM-dd
                // text, so this is a string comparison that follows date order only when
                // expiry_date is stored in that ISO form. A false or null expiringSoon adds no
                // date filter at all.
                sql += " AND expiry_date <= @In30Days AND expiry_date >= @Now";
            }

            // A null or whitespace-only query skips the text filter. Otherwise the trimmed text is
            // wrapped in % for a substring LIKE across eight columns; for example, "AB 12" becomes
            // "%AB 12%".
            if (!string.IsNullOrWhiteSpace(query))
            {
                sql += @" AND (
                    document_number LIKE @Q OR 
                    vehicle_registration LIKE @Q OR 
                    driver_name LIKE @Q OR 
                    supplier_name LIKE @Q OR 
                    detected_plate LIKE @Q OR 
                    detected_supplier LIKE @Q OR 
                    detected_doc_number LIKE @Q OR
                    notes LIKE @Q
                )";
            }

            // Documents that expire soonest come first, and documents with the same expiry are
            // listed newest first.
            sql += " ORDER BY expiry_date ASC, created_at DESC;";

            return conn.Query<FleetDocument>(sql, new { 
                T = tenantId.ToString(), 
                DocType = docType,
                Now = DateTime.UtcNow.ToString("yyyy-MM-dd"),
                In30Days = DateTime.UtcNow.AddDays(30).ToString("yyyy-MM-dd"),
                Q = $"%{query?.Trim()}%" 
            }).ToList();
        }

        // ==========================================
        // SCORING COMPARATIF ET TCO DU VEHICULE
        // ==========================================
        public FleetScoringAnalysis CalculateVehicleScoringAnalysis(Guid vehicleId)
        {
            // If the vehicle is not found, this object is returned with only VehicleId set.
            var analysis = new FleetScoringAnalysis { VehicleId = vehicleId };
            using var conn = CreateConnection();

            string vIdStr = vehicleId.ToString();
            var vehicle = GetVehicleById(vehicleId);
            if (vehicle == null) return analysis;

            analysis.VehicleRegistration = vehicle.RegistrationNumber;
            analysis.GlobalScore = vehicle.HealthScore;
            analysis.ScoreCategory = vehicle.ScoreCategory;

            // 1. Coût Réel du Véhicule (Total Cost of Ownership)
            // Carburant
            decimal fuelCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(total_amount), 0) FROM fleet_fuel_transactions WHERE vehicle_id = @V;", new { V = vIdStr });
            // Maintenance
            decimal mainCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(parts_cost + labor_cost), 0) FROM fleet_maintenances WHERE vehicle_id = @V;", new { V = vIdStr });
            // Autres dépenses
            decimal otherCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(amount), 0) FROM fleet_expenses WHERE vehicle_id = @V AND category NOT IN ('Carburant', 'Maintenance');", new { V = vIdStr });
            // Km total
            decimal totalKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(actual_distance_km), 0) FROM fleet_missions WHERE vehicle_id = @V;", new { V = vIdStr });
            // When no mission records any distance, the odometer reading stands in for kilometres
            // driven.
            if (totalKm <= 0) totalKm = vehicle.CurrentMileage;

            // TCO adds purchase price and all running costs, then subtracts the current estimated
            // value. Example: 60000 + 12000 fuel + 3000 maintenance + 1000 other − 30000 value =
            // 46000.
            analysis.TotalCostOfOwnership = vehicle.PurchasePrice + fuelCost + mainCost + otherCost - vehicle.CurrentEstimatedValue;
            // Cost per km counts only running costs, not purchase price or resale value. Example:
            // 16000 / 80000 km = 0.200, rounded to three decimals. With zero km the result is 0,
            // which avoids a division by zero.
            analysis.VehicleCostPerKm = totalKm > 0 ? Math.Round((fuelCost + mainCost + otherCost) / totalKm, 3) : 0;

            // 2. Moyenne de la Flotte (Benchmark)
            // Coût global flotte
            decimal fleetTotalCost = conn.ExecuteScalar<decimal>(@"
                SELECT (SELECT COALESCE(SUM(total_amount),0) FROM fleet_fuel_transactions WHERE tenant_id = @T)
                     + (SELECT COALESCE(SUM(parts_cost+labor_cost),0) FROM fleet_maintenances WHERE tenant_id = @T)
                     + (SELECT COALESCE(SUM(amount),0) FROM fleet_expenses WHERE tenant_id = @T AND category NOT IN ('Carburant','Maintenance'));", new { T = vehicle.TenantId.ToString() });

            // The fleet benchmark uses the same three cost sources and the same
            // Carburant/Maintenance exclusion as the vehicle figures above, but sums them over the
            // whole tenant.
            decimal fleetTotalKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(actual_distance_km),0) FROM fleet_missions WHERE tenant_id = @T;", new { T = vehicle.TenantId.ToString() });
            if (fleetTotalKm <= 0)
            {
                // This mirrors the per-vehicle fallback: the summed odometers of all tenant
                // vehicles are used when no mission has any distance.
                fleetTotalKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(current_mileage),0) FROM fleet_vehicles WHERE tenant_id = @T;", new { T = vehicle.TenantId.ToString() });
            }

            // If the fleet has no kilometres anywhere, the vehicle's own cost per km is used. The
            // comparison below then yields 0% whenever that figure is positive.
            analysis.FleetAverageCostPerKm = fleetTotalKm > 0 ? Math.Round(fleetTotalCost / fleetTotalKm, 3) : analysis.VehicleCostPerKm;

            if (analysis.FleetAverageCostPerKm > 0)
            {
                // This gives the relative gap in percent. Example: vehicle 0.200, fleet 0.160
                // gives (0.040 / 0.160) × 100 = 25.0.
                analysis.PercentageVsAverage = Math.Round(((analysis.VehicleCostPerKm - analysis.FleetAverageCostPerKm) / analysis.FleetAverageCostPerKm) * 100, 1);
            }

            // 3. Détection Tendance Coûts Maintenance
            if (analysis.PercentageVsAverage > 20m)
            {
                // Findings appear only above +20% or below −15%; values in between add nothing.
                // The +0.0 format prints an explicit sign, for example "+25.0%".
                analysis.KeyFindings.Add($"⚠️ Ce véhicule coûte {analysis.PercentageVsAverage:+0.0}% plus cher au km que la moyenne de la flotte.");
            }
            else if (analysis.PercentageVsAverage < -15m)
            {
                analysis.KeyFindings.Add($"🟢 Véhicule très économique ({Math.Abs(analysis.PercentageVsAverage):0.0}% en dessous du coût moyen flotte).");
            }

            // Analyse tendances des 6 derniers mois
            string sqlTrend = @"
                SELECT COALESCE(SUM(parts_cost + labor_cost), 0) FROM fleet_maintenances 
                WHERE vehicle_id = @V AND created_at >= @D6;";
            // The six-month cutoff is an ISO 8601 round-trip string, compared as text against
            // created_at.
            var m6ago = DateTime.UtcNow.AddMonths(-6).ToString("o");
            decimal recentMainCost = conn.ExecuteScalar<decimal>(sqlTrend, new { V = vIdStr, D6 = m6ago });

            // The trend is flagged when more than 60% of all-time maintenance cost falls in the
            // last six months, and only above 500 total. Example: 2000 recent of 3000 total is
            // more than 1800, so the trend is HAUSSE.
            if (recentMainCost > mainCost * 0.6m && mainCost > 500m)
            {
                analysis.MaintenanceCostTrend = "HAUSSE";
                analysis.KeyFindings.Add("⚠️ Le coût de maintenance de ce véhicule augmente fortement depuis 6 mois.");
            }

            if (vehicle.CurrentMileage > 180000m)
            {
                // This finding depends only on the odometer reading, not on the mission distance
                // used above.
                analysis.KeyFindings.Add("ℹ️ Kilométrage élevé (> 180 000 km) : prévoir révision majeure ou renouvellement.");
            }

            return analysis;
        }

        // ==========================================
        // ANALYTIQUE GLOBALE (DASHBOARD FLOTTE)
        // ==========================================
        public FleetGlobalReport GetFleetGlobalAnalytics(Guid tenantId, DateTime? fromDate = null, DateTime? toDate = null)
        {
            var report = new FleetGlobalReport();
            using var conn = CreateConnection();

            // The tenant id is bound as its string form because the tables store ids as text.
            string tIdStr = tenantId.ToString();
            // The optional period bounds the money, distance and revenue sums below (the end day
            // included); the counters describe the fleet as it stands.
            var period = new { T = tIdStr, From = fromDate?.Date.ToString("yyyy-MM-dd"), To = toDate?.Date.AddDays(1).ToString("yyyy-MM-dd") };

            // Compteurs
            report.TotalVehiclesCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_vehicles WHERE tenant_id = @T AND status != 'ARCHIVE';", new { T = tIdStr });
            // The vehicle, mission, maintenance and document counters filter only by status or
            // expiry, never by the optional period.
            report.ActiveMissionsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_missions WHERE tenant_id = @T AND status IN ('EN_COURS', 'AFFECTEE', 'PLANIFIEE');", new { T = tIdStr });
            report.PendingMaintenancesCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_maintenances WHERE tenant_id = @T AND status IN ('PLANIFIEE', 'EN_COURS');", new { T = tIdStr });
            
            string expThreshold = DateTime.UtcNow.AddDays(30).ToString("o");
            // The threshold has no lower bound, so documents that have already expired are counted
            // too.
            report.ExpiringDocsCount = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM fleet_documents WHERE tenant_id = @T AND expiry_date <= @Exp;", new { T = tIdStr, Exp = expThreshold });

            // Financiers
            report.TotalFuelCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(total_amount), 0) FROM fleet_fuel_transactions WHERE tenant_id = @T AND (@From IS NULL OR transaction_date >= @From) AND (@To IS NULL OR transaction_date < @To);", period);
            // Litres feed only the consumption ratio and are not stored on the report.
            decimal fuelVol = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(quantity_liters), 0) FROM fleet_fuel_transactions WHERE tenant_id = @T AND (@From IS NULL OR transaction_date >= @From) AND (@To IS NULL OR transaction_date < @To);", period);

            report.TotalMaintenanceCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(parts_cost + labor_cost), 0) FROM fleet_maintenances WHERE tenant_id = @T AND (@From IS NULL OR created_at >= @From) AND (@To IS NULL OR created_at < @To);", period);
            report.TotalTireCost = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(cost), 0) FROM fleet_tires WHERE tenant_id = @T AND (@From IS NULL OR created_at >= @From) AND (@To IS NULL OR created_at < @To);", period);
            // Carburant, Maintenance and Pneumatiques are excluded because those costs are already
            // summed from the fuel, maintenance and tire tables above.
            report.TotalOtherExpenses = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(amount), 0) FROM fleet_expenses WHERE tenant_id = @T AND category NOT IN ('Carburant', 'Maintenance', 'Pneumatiques') AND (@From IS NULL OR expense_date >= @From) AND (@To IS NULL OR expense_date < @To);", period);

            report.TotalDistanceKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(actual_distance_km), 0) FROM fleet_missions WHERE tenant_id = @T AND (@From IS NULL OR mission_date >= @From) AND (@To IS NULL OR mission_date < @To);", period);
            // The odometer fallback ignores the period, so with a date range and no missions in
            // it, lifetime mileage is used instead.
            if (report.TotalDistanceKm <= 0) report.TotalDistanceKm = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(current_mileage), 0) FROM fleet_vehicles WHERE tenant_id = @T;", new { T = tIdStr });

            if (report.TotalDistanceKm > 0 && fuelVol > 0)
            {
                // Consumption is computed only when both distance and litres are positive.
                // Example: 900 L over 10000 km gives 9.00 L/100 km.
                report.AverageConsumptionL100Km = Math.Round((fuelVol / report.TotalDistanceKm) * 100m, 2);
            }

            // Recettes
            try
            {
                // Any exception from the orders query is swallowed, and TotalRevenue keeps
                // whatever value it had before.
                report.TotalRevenue = conn.ExecuteScalar<decimal>("SELECT COALESCE(SUM(total_amount), 0) FROM orders WHERE tenant_id = @T AND status = 'COMPLETED' AND (@From IS NULL OR created_at >= @From) AND (@To IS NULL OR created_at < @To);", period);
            }
            catch { /* Silent */ }

            // TotalTco takes the report's TotalExpenses value. It is read after every cost field
            // above has been assigned.
            report.TotalTco = report.TotalExpenses;

            return report;
        }

        // ==========================================
        // LOGS D'AUDIT (FLEET AUDIT LOGS)
        // ==========================================
        public void LogAudit(SqliteConnection conn, Guid tenantId, string entityType, Guid entityId, string action, string? oldValue = null, string? newValue = null, string? details = null, Guid? userId = null, string? userName = "Admin")
        {
            // Every step of the insert is inside the try, so a failed audit write never propagates
            // to the caller. The connection belongs to the caller and is left open.
            try
            {
                string sql = @"
                    INSERT INTO fleet_audit_logs (
                        id, tenant_id, entity_type, entity_id, entity_reference, action, description, performed_by, timestamp, details_json
                    ) VALUES (
                        @Id, @TenantId, @EntityType, @EntityId, @EntityReference, @Action, @Description, @PerformedBy, @Timestamp, @DetailsJson
                    );";

                // EntityReference is the first 8 characters of the Guid's 36-character string, so
                // the Substring cannot go out of range. Description falls back to action plus
                // entity type, for example "UPDATE Vehicle". DetailsJson holds "old ➔ new" text
                // when either value is given and details otherwise, so it is not necessarily JSON.
                // A null userName is stored as "Admin".
                conn.Execute(sql, new
                {
                    Id = Guid.NewGuid().ToString(),
                    TenantId = tenantId.ToString(),
                    EntityType = entityType,
                    EntityId = entityId.ToString(),
                    EntityReference = entityId.ToString().Substring(0, 8),
                    Action = action,
                    Description = details ?? $"{action} {entityType}",
                    PerformedBy = userName ?? "Admin",
                    Timestamp = DateTime.UtcNow.ToString("o"),
                    DetailsJson = (oldValue != null || newValue != null) ? $"{oldValue} ➔ {newValue}" : details
                });
            }
            catch { /* Log dégradé n'interrompt pas les transactions principales */ }
        }

        public List<FleetAuditLog> GetAuditLogs(Guid tenantId, string? entityType = null, Guid? entityId = null)
        {
            // Logs are ordered newest first by the timestamp text. A Guid.Empty entityId is
            // treated like null and adds no filter.
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, entity_type as EntityType, entity_id as EntityId,
                    entity_reference as EntityReference, action as Action, description as Description,
                    performed_by as PerformedBy, timestamp as Timestamp, details_json as DetailsJson
                FROM fleet_audit_logs
                WHERE tenant_id = @TenantId";

            if (!string.IsNullOrWhiteSpace(entityType)) sql += " AND entity_type = @EntityType";
            if (entityId.HasValue && entityId.Value != Guid.Empty) sql += " AND entity_id = @EntityId";
            
            sql += " ORDER BY timestamp DESC;";

            return conn.Query<FleetAuditLog>(sql, new { 
                TenantId = tenantId.ToString(),
                EntityType = entityType,
                EntityId = entityId?.ToString()
            }).ToList();
        }

        // ==========================================
        // GENERATEUR EXPORT EXCEL / CSV
        // ==========================================
        public string GenerateFleetReportCsv(Guid tenantId, string reportType, DateTime? fromDate = null, DateTime? toDate = null)
        {
            using var conn = CreateConnection();
            var sb = new StringBuilder();

            // reportType must not be null, or ToUpperInvariant throws. Matching ignores case, and
            // each report accepts an English and a French name. Any unrecognised value falls
            // through to the vehicle report.
            switch (reportType.ToUpperInvariant())
            {
                case "TIRES":
                case "PNEUS":
                    sb.AppendLine("ID;Véhicule;Position;Marque;Dimension;Statut;Km Montage;Km Démontage;Durée Prévue (Km);Km Parcourus;Usure %;Coût (DT)");
                    // The tire and maintenance reports list every record for the tenant; only the
                    // fuel report passes fromDate and toDate on.
                    var tires = GetTires(tenantId);
                    foreach (var t in tires)
                    {
                        // Free-text fields have ";" replaced with ",", so they cannot shift the columns.
                        sb.AppendLine($"{t.Id};{t.VehicleRegistration};{t.Position};{t.Brand?.Replace(";", ",")};{t.Dimension?.Replace(";", ",")};{t.Status};{t.MountMileage:N0};{(t.DismountMileage.HasValue ? t.DismountMileage.Value.ToString("N0") : "-")};{t.ExpectedLifespanKm:N0};{t.CurrentUsageKm:N0};{t.WearPercentage:F1}%;{t.Cost:F3}");
                    }
                    break;

                case "FUEL":
                case "CARBURANT":
                    sb.AppendLine("ID;Véhicule;Chauffeur;Date;Type Carburant;Quantité (L);Prix/L (DT);Total (DT);Kilométrage;Conso (L/100km);Station");
                    // Null is passed as the second filter argument, alongside the date range.
                    var fuels = GetFuelTransactions(tenantId, null, fromDate, toDate);
                    foreach (var f in fuels)
                    {
                        // Prices and totals use three decimals and litres and consumption use two.
                        // Mileage uses N0, which inserts group separators according to the current
                        // culture.
                        sb.AppendLine($"{f.Id};{f.VehicleRegistration};{f.DriverName?.Replace(";", ",")};{f.TransactionDate:yyyy-MM-dd HH:mm};{f.FuelType};{f.QuantityLiters:F2};{f.PricePerLiter:F3};{f.TotalAmount:F3};{f.MileageAtFill:N0};{f.ConsumptionLitersPer100Km:F2};{f.StationName?.Replace(";", ",")}");
                    }
                    break;

                case "ENTRETIEN":
                case "MAINTENANCE":
                    sb.AppendLine("ID;Véhicule;Type;Catégorie;Description;Garage;Coût Pièces;Coût MO;Coût Total (DT);Statut;Date");
                    var mains = GetMaintenances(tenantId);
                    foreach (var m in mains)
                    {
                        // Both parts and labour costs are exported along with TotalCost, all to
                        // three decimals.
                        sb.AppendLine($"{m.Id};{m.VehicleRegistration};{m.MaintenanceType};{m.Category};{m.Description?.Replace(";", ",")};{m.GarageName?.Replace(";", ",")};{m.PartsCost:F3};{m.LaborCost:F3};{m.TotalCost:F3};{m.Status};{m.CreatedAt:yyyy-MM-dd}");
                    }
                    break;

                case "VEHICLES":
                default:
                    sb.AppendLine("ID;Code;Immatriculation;Marque;Modèle;Année;Type;Statut;Kilométrage;Carburant;Score Santé");
                    var vehs = GetAllVehicles(tenantId);
                    foreach (var v in vehs)
                    {
                        // The health score is written as a fraction of 100, for example "82/100".
                        sb.AppendLine($"{v.Id};{v.InternalCode};{v.RegistrationNumber};{v.Brand?.Replace(";", ",")};{v.Model?.Replace(";", ",")};{v.Year};{v.VehicleType};{v.Status};{v.CurrentMileage:N0};{v.FuelType};{v.HealthScore}/100");
                    }
                    break;
            }

            // The text uses no quoting, so column integrity rests on the ";" replacement in the
            // free-text fields.
            return sb.ToString();
        }
    }
}
