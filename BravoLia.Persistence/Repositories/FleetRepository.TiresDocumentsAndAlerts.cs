/*
 * Stores and reads a fleet's tire changes, documents, expenses, incidents, vehicle checks, alerts
 * and cost centres through Dapper. Each method opens its own connection with CreateConnection and
 * disposes it when the method returns. Before binding, Guids become strings, dates become
 * round-trip "o" text and booleans become 1 or 0, so every reader has to compare against those
 * same forms. The tire methods first load the tire with GetTireById and silently do nothing if it
 * is missing. They then write the change and record it with LogAudit on the same connection.
 * InsertVehicleCheck also passes a positive odometer reading on to UpdateVehicleMileage.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public partial class FleetRepository
    {
        #region Tires & Mounting
        /// <summary>
        /// Either removes the tire row (hardDelete true) or only sets its status to ARCHIVE, and
        /// writes a matching audit entry in both cases. An unknown id returns before any write or
        /// audit.
        /// </summary>
        public void DeleteTire(Guid id, bool hardDelete = false)
        {
            using var conn = CreateConnection();
            // The tire is loaded before anything is written, so its tenant, brand and registration
            // are still available for the audit text after a hard delete has removed the row.
            var tire = GetTireById(id);
            if (tire == null) return;

            // A hard delete cannot be undone from here, while an archived row stays in fleet_tires
            // and keeps its id for later lookups.
            if (hardDelete)
            {
                conn.Execute("DELETE FROM fleet_tires WHERE id = @Id;", new { Id = id.ToString() });
                LogAudit(conn, tire.TenantId, "PNEUMATIQUE", id,
                         "SUPPRESSION", null, null,
                         $"Suppression définitive pneu {tire.Brand} ({tire.VehicleRegistration})");
            }
            else
            {
                // Only the status column changes; mileage, dates, position and notes are kept.
                conn.Execute("UPDATE fleet_tires SET status = 'ARCHIVE' WHERE id = @Id;", new { Id = id.ToString() });
                LogAudit(conn, tire.TenantId, "PNEUMATIQUE", id,
                         "ARCHIVAGE", "EN_SERVICE", "ARCHIVE",
                         $"Archivage pneu {tire.Brand} ({tire.VehicleRegistration})");
            }
        }

        /// <summary>
        /// Records the dismount mileage, date and the status the tire moves to, which defaults to
        /// RECHANGE, and appends any notes to the existing ones. Nothing happens if the id is
        /// unknown.
        /// </summary>
        public void DismountTire(Guid id, decimal dismountMileage, DateTime dismountDate, string newStatus = "RECHANGE", string? notes = null)
        {
            using var conn = CreateConnection();
            var tire = GetTireById(id);
            if (tire == null) return;

            // Blank or whitespace notes leave the stored notes untouched. Otherwise they are
            // appended, so stored "Neuf" plus notes "usure" becomes "Neuf | Démonte: usure". When
            // the stored notes are null, C# concatenation treats them as empty and the result
            // starts with " | Démonte: ".
            string updatedNotes = string.IsNullOrWhiteSpace(notes) ? tire.Notes : tire.Notes + " | Démonte: " + notes;

            // The date is written as round-trip "o" text, the same form the other date columns in
            // this file use.
            conn.Execute(@"
                UPDATE fleet_tires SET
                    dismount_mileage = @DismountMileage,
                    dismount_date = @DismountDate,
                    status = @Status,
                    notes = @Notes
                WHERE id = @Id;",
                new
                {
                    Id = id.ToString(),
                    DismountMileage = dismountMileage,
                    DismountDate = dismountDate.ToString("o"),
                    Status = newStatus,
                    Notes = updatedNotes
                });

            // tire.Status was read before the update, so the audit receives the status the tire
            // had before the dismount next to newStatus. The mileage is shown with thousands
            // separators and no decimals.
            LogAudit(conn, tire.TenantId, "PNEUMATIQUE", id,
                     "DEMONTAGE", tire.Status, newStatus,
                     $"Démontage pneu {tire.Brand} à {dismountMileage:N0} km. Nouveau statut: {newStatus}");
        }

        /// <summary>
        /// Swaps the position values of two tires and writes one audit entry per tire. userName
        /// only appears in the audit text.
        /// </summary>
        public void PermutateTires(Guid tire1Id, Guid tire2Id, string userName = "Admin")
        {
            using var conn = CreateConnection();
            var tire1 = GetTireById(tire1Id);
            var tire2 = GetTireById(tire2Id);

            // If either id is unknown, neither tire is moved and nothing is logged.
            if (tire1 == null || tire2 == null) return;

            // Both positions are captured before the first update because that update overwrites
            // tire1's position. Example: tire1 at P1 and tire2 at P2 end with tire1 at P2 and
            // tire2 at P1.
            string pos1 = tire1.Position;
            string pos2 = tire2.Position;

            // If both ids are the same, pos1 equals pos2, so both updates write the same value and
            // the position stays as it was, yet two audit entries are still written.
            conn.Execute("UPDATE fleet_tires SET position = @Pos WHERE id = @Id;", new { Pos = pos2, Id = tire1.Id.ToString() });
            conn.Execute("UPDATE fleet_tires SET position = @Pos WHERE id = @Id;", new { Pos = pos1, Id = tire2.Id.ToString() });

            // Each tire's entry carries its own before and after positions, so the history of
            // either tire reads correctly on its own.
            LogAudit(conn, tire1.TenantId, "PNEUMATIQUE", tire1.Id,
                     "PERMUTATION", pos1, pos2,
                     $"Permutation pneu {tire1.Brand} ({pos1} ➔ {pos2}) avec {tire2.Brand} ({pos2} ➔ {pos1}) par {userName}");
            
            LogAudit(conn, tire2.TenantId, "PNEUMATIQUE", tire2.Id,
                     "PERMUTATION", pos2, pos1,
                     $"Permutation pneu {tire2.Brand} ({pos2} ➔ {pos1}) avec {tire1.Brand} ({pos1} ➔ {pos2}) par {userName}");
        }
        #endregion

        #region Fleet Documents Management
        /// <summary>
        /// Returns the tenant's documents, narrowed by vehicle and/or driver when those ids are
        /// given. When both are given, a document must match both.
        /// </summary>
        public List<FleetDocument> GetDocuments(Guid tenantId, Guid? vehicleId = null, Guid? driverId = null)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, document_type as DocumentType,
                    document_number as DocumentNumber, issue_date as IssueDate, expiry_date as ExpiryDate,
                    attachment_path as AttachmentPath, status as Status, reminder_days_before as ReminderDaysBefore,
                    notes as Notes, created_at as CreatedAt
                FROM fleet_documents
                WHERE tenant_id = @TenantId";
            // Filters are appended to the SQL only when they have a value. The matching parameters
            // are always supplied and are simply left unused when their clause is absent.
            if (vehicleId.HasValue) sql += " AND vehicle_id = @VehicleId";
            if (driverId.HasValue) sql += " AND driver_id = @DriverId";
            // In SQLite, NULL sorts first in ascending order, so documents with no expiry date are
            // listed before those that expire soonest.
            sql += " ORDER BY expiry_date ASC;";

            // Ids are bound as strings to match how the Insert methods store them; a Guid
            // parameter would not compare equal to the stored text.
            return conn.Query<FleetDocument>(sql, new { TenantId = tenantId.ToString(), VehicleId = vehicleId?.ToString(), DriverId = driverId?.ToString() }).ToList();
        }

        public void InsertDocument(FleetDocument doc)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_documents (
                    id, tenant_id, vehicle_id, vehicle_registration, driver_id, driver_name,
                    document_type, document_number, issue_date, expiry_date, attachment_path,
                    status, reminder_days_before, notes, created_at
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @DriverId, @DriverName,
                    @DocumentType, @DocumentNumber, @IssueDate, @ExpiryDate, @AttachmentPath,
                    @Status, @ReminderDaysBefore, @Notes, @CreatedAt
                );";
            // Optional ids and dates go through ?. so a missing value is stored as NULL rather
            // than as text. IssueDate and ExpiryDate use the same "o" format that GetDocuments
            // sorts on.
            conn.Execute(sql, new
            {
                Id = doc.Id.ToString(),
                TenantId = doc.TenantId.ToString(),
                VehicleId = doc.VehicleId?.ToString(),
                VehicleRegistration = doc.VehicleRegistration,
                DriverId = doc.DriverId?.ToString(),
                DriverName = doc.DriverName,
                doc.DocumentType,
                doc.DocumentNumber,
                IssueDate = doc.IssueDate?.ToString("o"),
                ExpiryDate = doc.ExpiryDate?.ToString("o"),
                doc.AttachmentPath,
                doc.Status,
                doc.ReminderDaysBefore,
                doc.Notes,
                CreatedAt = doc.CreatedAt.ToString("o")
            });
        }
        #endregion

        #region Fleet Expenses Management
        /// <summary>
        /// Returns the tenant's expenses, newest first, optionally limited to one vehicle and an
        /// inclusive date range.
        /// </summary>
        public List<FleetExpense> GetExpenses(Guid tenantId, Guid? vehicleId = null, DateTime? fromDate = null, DateTime? toDate = null)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, mission_id as MissionId, mission_number as MissionNumber,
                    category as Category, amount as Amount, tax_amount as TaxAmount, expense_date as ExpenseDate,
                    payment_method as PaymentMethod, cash_movement_id as CashMovementId,
                    supplier_id as SupplierId, supplier_name as SupplierName, invoice_number as InvoiceNumber,
                    cost_center as CostCenter, accounting_account as AccountingAccount, reference as Reference,
                    notes as Notes, user_id as UserId, created_at as CreatedAt
                FROM fleet_expenses
                WHERE tenant_id = @TenantId";
            if (vehicleId.HasValue) sql += " AND vehicle_id = @VehicleId";
            // The date bounds are compared as text against stored "o" strings, so they only order
            // correctly when bounds and stored values are formatted the same way. For example, a
            // toDate at midnight excludes expenses stamped later that same day.
            if (fromDate.HasValue) sql += " AND expense_date >= @FromDate";
            if (toDate.HasValue) sql += " AND expense_date <= @ToDate";
            // Expenses are listed newest first, unlike documents, which are listed by soonest
            // expiry.
            sql += " ORDER BY expense_date DESC;";

            return conn.Query<FleetExpense>(sql, new { 
                TenantId = tenantId.ToString(), 
                VehicleId = vehicleId?.ToString(),
                FromDate = fromDate?.ToString("o"),
                ToDate = toDate?.ToString("o")
            }).ToList();
        }

        /// <summary>
        /// Writes one expense row. Each optional link to a vehicle, driver, mission, cash movement,
        /// supplier or user is stored as NULL when absent.
        /// </summary>
        public void InsertExpense(FleetExpense e)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_expenses (
                    id, tenant_id, vehicle_id, vehicle_registration, driver_id, driver_name,
                    mission_id, mission_number, category, amount, tax_amount, expense_date,
                    payment_method, cash_movement_id, supplier_id, supplier_name, invoice_number,
                    cost_center, accounting_account, reference, notes, user_id, created_at
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @DriverId, @DriverName,
                    @MissionId, @MissionNumber, @Category, @Amount, @TaxAmount, @ExpenseDate,
                    @PaymentMethod, @CashMovementId, @SupplierId, @SupplierName, @InvoiceNumber,
                    @CostCenter, @AccountingAccount, @Reference, @Notes, @UserId, @CreatedAt
                );";
            // Amount and TaxAmount are bound as they are. ExpenseDate must use the same "o" text
            // that the range filters in GetExpenses compare against.
            conn.Execute(sql, new
            {
                Id = e.Id.ToString(),
                TenantId = e.TenantId.ToString(),
                VehicleId = e.VehicleId?.ToString(),
                e.VehicleRegistration,
                DriverId = e.DriverId?.ToString(),
                e.DriverName,
                MissionId = e.MissionId?.ToString(),
                e.MissionNumber,
                e.Category,
                e.Amount,
                e.TaxAmount,
                ExpenseDate = e.ExpenseDate.ToString("o"),
                e.PaymentMethod,
                CashMovementId = e.CashMovementId?.ToString(),
                SupplierId = e.SupplierId?.ToString(),
                e.SupplierName,
                e.InvoiceNumber,
                e.CostCenter,
                e.AccountingAccount,
                e.Reference,
                e.Notes,
                UserId = e.UserId?.ToString(),
                CreatedAt = e.CreatedAt.ToString("o")
            });
        }
        #endregion

        #region Incidents Management
        /// <summary>
        /// Returns the tenant's incidents, newest first, optionally for a single vehicle.
        /// </summary>
        public List<FleetIncident> GetIncidents(Guid tenantId, Guid? vehicleId = null)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, mission_id as MissionId, mission_number as MissionNumber,
                    incident_type as IncidentType, severity as Severity, incident_date as IncidentDate,
                    location as Location, description as Description, estimated_cost as EstimatedCost,
                    actual_cost as ActualCost, insurance_claim_number as InsuranceClaimNumber,
                    insurance_status as InsuranceStatus, status as Status, photo_path as PhotoPath,
                    notes as Notes, created_at as CreatedAt
                FROM fleet_incidents
                WHERE tenant_id = @TenantId";
            if (vehicleId.HasValue) sql += " AND vehicle_id = @VehicleId";
            sql += " ORDER BY incident_date DESC;";

            return conn.Query<FleetIncident>(sql, new { TenantId = tenantId.ToString(), VehicleId = vehicleId?.ToString() }).ToList();
        }

        /// <summary>
        /// Writes one incident row, with the incident date and creation time stored as "o" text.
        /// </summary>
        public void InsertIncident(FleetIncident inc)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_incidents (
                    id, tenant_id, vehicle_id, vehicle_registration, driver_id, driver_name,
                    mission_id, mission_number, incident_type, severity, incident_date,
                    location, description, estimated_cost, actual_cost, insurance_claim_number,
                    insurance_status, status, photo_path, notes, created_at
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @DriverId, @DriverName,
                    @MissionId, @MissionNumber, @IncidentType, @Severity, @IncidentDate,
                    @Location, @Description, @EstimatedCost, @ActualCost, @InsuranceClaimNumber,
                    @InsuranceStatus, @Status, @PhotoPath, @Notes, @CreatedAt
                );";
            // DriverId and MissionId are stored as NULL when absent.
            conn.Execute(sql, new
            {
                Id = inc.Id.ToString(),
                TenantId = inc.TenantId.ToString(),
                VehicleId = inc.VehicleId.ToString(),
                inc.VehicleRegistration,
                DriverId = inc.DriverId?.ToString(),
                inc.DriverName,
                MissionId = inc.MissionId?.ToString(),
                inc.MissionNumber,
                inc.IncidentType,
                inc.Severity,
                IncidentDate = inc.IncidentDate.ToString("o"),
                inc.Location,
                inc.Description,
                inc.EstimatedCost,
                inc.ActualCost,
                inc.InsuranceClaimNumber,
                inc.InsuranceStatus,
                inc.Status,
                inc.PhotoPath,
                inc.Notes,
                CreatedAt = inc.CreatedAt.ToString("o")
            });
        }
        #endregion

        #region Vehicle Checks Management
        /// <summary>
        /// Returns every check recorded for one vehicle, newest first. The query is keyed by the
        /// vehicle id alone and has no tenant condition.
        /// </summary>
        public List<FleetVehicleCheck> GetVehicleChecks(Guid vehicleId)
        {
            using var conn = CreateConnection();
            // The *_ok, documents_present and passed columns hold the 1 or 0 written by
            // InsertVehicleCheck and are mapped back onto the model's properties.
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, vehicle_id as VehicleId, vehicle_registration as VehicleRegistration,
                    driver_id as DriverId, driver_name as DriverName, mission_id as MissionId,
                    check_date as CheckDate, check_type as CheckType, odometer_reading as OdometerReading,
                    fuel_level_percent as FuelLevelPercent, oil_level_ok as OilLevelOk,
                    coolant_level_ok as CoolantLevelOk, tires_ok as TiresOk, brakes_ok as BrakesOk,
                    lights_ok as LightsOk, cleanliness_ok as CleanlinessOk, documents_present as DocumentsPresent,
                    passed as Passed, notes as Notes, created_at as CreatedAt
                FROM fleet_vehicle_checks
                WHERE vehicle_id = @VehicleId
                ORDER BY check_date DESC;";

            return conn.Query<FleetVehicleCheck>(sql, new { VehicleId = vehicleId.ToString() }).ToList();
        }

        /// <summary>
        /// Writes one check row and then, when an odometer reading was taken, hands that reading to
        /// UpdateVehicleMileage.
        /// </summary>
        public void InsertVehicleCheck(FleetVehicleCheck chk)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_vehicle_checks (
                    id, tenant_id, vehicle_id, vehicle_registration, driver_id, driver_name,
                    mission_id, check_date, check_type, odometer_reading, fuel_level_percent,
                    oil_level_ok, coolant_level_ok, tires_ok, brakes_ok, lights_ok, cleanliness_ok,
                    documents_present, passed, notes, created_at
                ) VALUES (
                    @Id, @TenantId, @VehicleId, @VehicleRegistration, @DriverId, @DriverName,
                    @MissionId, @CheckDate, @CheckType, @OdometerReading, @FuelLevelPercent,
                    @OilLevelOk, @CoolantLevelOk, @TiresOk, @BrakesOk, @LightsOk, @CleanlinessOk,
                    @DocumentsPresent, @Passed, @Notes, @CreatedAt
                );";
            // Each boolean is converted to 1 or 0 by hand, matching the other writers in this file
            // and the is_acknowledged = 0 filter used when reading alerts.
            conn.Execute(sql, new
            {
                Id = chk.Id.ToString(),
                TenantId = chk.TenantId.ToString(),
                VehicleId = chk.VehicleId.ToString(),
                chk.VehicleRegistration,
                DriverId = chk.DriverId.ToString(),
                chk.DriverName,
                MissionId = chk.MissionId?.ToString(),
                CheckDate = chk.CheckDate.ToString("o"),
                chk.CheckType,
                chk.OdometerReading,
                chk.FuelLevelPercent,
                OilLevelOk = chk.OilLevelOk ? 1 : 0,
                CoolantLevelOk = chk.CoolantLevelOk ? 1 : 0,
                TiresOk = chk.TiresOk ? 1 : 0,
                BrakesOk = chk.BrakesOk ? 1 : 0,
                LightsOk = chk.LightsOk ? 1 : 0,
                CleanlinessOk = chk.CleanlinessOk ? 1 : 0,
                DocumentsPresent = chk.DocumentsPresent ? 1 : 0,
                Passed = chk.Passed ? 1 : 0,
                chk.Notes,
                CreatedAt = chk.CreatedAt.ToString("o")
            });

            // A reading of zero or less is not passed on to UpdateVehicleMileage; the check row
            // itself is still saved.
            if (chk.OdometerReading > 0)
            {
                // Runs only after the insert, with CONTROLE_DEPART as the source code and the
                // check's driver id and name.
                UpdateVehicleMileage(
                    chk.VehicleId,
                    chk.OdometerReading,
                    "CONTROLE_DEPART",
                    chk.DriverId,
                    chk.DriverName
                );
            }
        }

        /// <summary>
        /// Removes the check row directly, without an audit entry. An unknown id affects no rows
        /// and raises nothing.
        /// </summary>
        public void DeleteVehicleCheck(Guid id)
        {
            using var conn = CreateConnection();
            conn.Execute("DELETE FROM fleet_vehicle_checks WHERE id = @Id;", new { Id = id.ToString() });
        }
        #endregion

        #region Alerts & Notifications Management
        /// <summary>
        /// Returns the tenant's alerts, newest first. By default only alerts not yet acknowledged
        /// are returned; pass false to include acknowledged ones too.
        /// </summary>
        public List<FleetAlert> GetAlerts(Guid tenantId, bool onlyUnacknowledged = true)
        {
            using var conn = CreateConnection();
            string sql = @"
                SELECT 
                    id as Id, tenant_id as TenantId, alert_type as AlertType, severity as Severity,
                    entity_type as EntityType, entity_id as EntityId, title as Title, message as Message,
                    due_date as DueDate, is_acknowledged as IsAcknowledged, created_at as CreatedAt
                FROM fleet_alerts
                WHERE tenant_id = @TenantId";
            // This relies on InsertAlert and AcknowledgeAlert storing the flag as the integers 0
            // and 1.
            if (onlyUnacknowledged) sql += " AND is_acknowledged = 0";
            sql += " ORDER BY created_at DESC;";

            return conn.Query<FleetAlert>(sql, new { TenantId = tenantId.ToString() }).ToList();
        }

        /// <summary>
        /// Writes one alert row; DueDate is stored as NULL when it is absent.
        /// </summary>
        public void InsertAlert(FleetAlert a)
        {
            using var conn = CreateConnection();
            string sql = @"
                INSERT INTO fleet_alerts (id, tenant_id, alert_type, severity, entity_type, entity_id, title, message, due_date, is_acknowledged, created_at)
                VALUES (@Id, @TenantId, @AlertType, @Severity, @EntityType, @EntityId, @Title, @Message, @DueDate, @IsAcknowledged, @CreatedAt);";
            // The alert is linked to its source record only by EntityType and the EntityId text,
            // so any lookup of that record has to combine the two.
            conn.Execute(sql, new
            {
                Id = a.Id.ToString(),
                TenantId = a.TenantId.ToString(),
                a.AlertType,
                a.Severity,
                a.EntityType,
                EntityId = a.EntityId.ToString(),
                a.Title,
                a.Message,
                DueDate = a.DueDate?.ToString("o"),
                IsAcknowledged = a.IsAcknowledged ? 1 : 0,
                CreatedAt = a.CreatedAt.ToString("o")
            });
        }

        /// <summary>
        /// Sets the flag to 1, which removes the alert from the default GetAlerts result. Repeating
        /// the call changes nothing, and an unknown id updates no rows.
        /// </summary>
        public void AcknowledgeAlert(Guid alertId)
        {
            using var conn = CreateConnection();
            conn.Execute("UPDATE fleet_alerts SET is_acknowledged = 1 WHERE id = @Id;", new { Id = alertId.ToString() });
        }
        #endregion

        #region Cost Centers Management
        /// <summary>
        /// Returns active cost centres together with archived (inactive) ones, so archived codes can
        /// still be shown on older records.
        /// </summary>
        public List<FleetCostCenter> GetCostCenters(Guid tenantId)
        {
            // The query has no is_active condition, and ordering by code keeps the list stable for
            // pickers.
            using var conn = CreateConnection();
            return conn.Query<FleetCostCenter>(@"
                SELECT id as Id, tenant_id as TenantId, code as Code, name as Name, region as Region, description as Description, is_active as IsActive
                FROM fleet_cost_centers
                WHERE tenant_id = @TenantId
                ORDER BY code ASC;", new { TenantId = tenantId.ToString() }).ToList();
        }

        /// <summary>
        /// Writes one cost centre row, storing IsActive as 1 or 0.
        /// </summary>
        public void InsertCostCenter(FleetCostCenter cc)
        {
            using var conn = CreateConnection();
            conn.Execute(@"
                INSERT INTO fleet_cost_centers (id, tenant_id, code, name, region, description, is_active)
                VALUES (@Id, @TenantId, @Code, @Name, @Region, @Description, @IsActive);",
                new
                {
                    Id = cc.Id.ToString(),
                    TenantId = cc.TenantId.ToString(),
                    cc.Code,
                    cc.Name,
                    cc.Region,
                    cc.Description,
                    IsActive = cc.IsActive ? 1 : 0
                });
        }
        #endregion
    }
}
