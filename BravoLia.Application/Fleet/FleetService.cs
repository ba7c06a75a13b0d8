/*
 * Adds validation and side effects on top of FleetRepository for vehicles, drivers, missions, fuel
 * fills, maintenance, tires, documents, expenses, alerts and audit logs. Most members forward
 * straight to the repository. The ones with rules check required fields and load the record by Id
 * to choose between insert and update. They fill missing Ids, copy names such as the registration
 * onto the object, and return a success flag with a French message. A recorded fill adds an
 * expense and sometimes an alert, and closing a mission writes expenses, statuses and an audit
 * entry. AnalyzeAndDetectDocument classifies a file by keywords without using the repository.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application.Fleet
{
    /// <summary>
    /// Holds no data of its own beyond the repository references. Methods change the object the
    /// caller passes in (new Ids, copied registration and driver names, computed totals) before
    /// saving it, so the caller's instance shows those changes afterwards, even when a later check
    /// rejects the save.
    /// </summary>
    public class FleetService
    {
        /// <summary>
        /// The one repository that every method in this class calls. The constructor stores it
        /// without a null check, so a null passed in only fails when a method first uses it.
        /// </summary>
        private readonly FleetRepository _fleetRepo;
        /// <summary>
        /// Optional; the constructor leaves it null when the caller does not supply one.
        /// </summary>
        private readonly CashMovementRepository _cashRepo;
        /// <summary>
        /// Optional like the cash repository; null unless given to the constructor.
        /// </summary>
        private readonly DeliveryRepository _deliveryRepo;

        /// <summary>
        /// Only the fleet repository is required. The other two parameters default to null, so a
        /// caller can build the service with the fleet repository alone.
        /// </summary>
        public FleetService(FleetRepository fleetRepo, CashMovementRepository cashRepo = null, DeliveryRepository deliveryRepo = null)
        {
            _fleetRepo = fleetRepo;
            _cashRepo = cashRepo;
            _deliveryRepo = deliveryRepo;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // ── VÉHICULES ──────────────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetVehicle> GetVehicles(Guid tenantId, string status = null, string search = null) =>
            _fleetRepo.GetAllVehicles(tenantId, status, search);

        /// <summary>
        /// Passes the tenant straight to the repository, which shapes the rows for the vehicle
        /// dashboard.
        /// </summary>
        public List<FleetVehicleDashboardRow> GetVehicleDashboardRows(Guid tenantId) =>
            _fleetRepo.GetVehicleDashboardRows(tenantId);

        public FleetVehicle GetVehicleById(Guid id) =>
            _fleetRepo.GetVehicleById(id);

        /// <summary>
        /// Both required fields are checked before any repository call, so a blank registration or
        /// internal code returns at once with nothing read or written. The record is then loaded by
        /// Id: if nothing is found it is inserted, otherwise it is updated.
        /// </summary>
        public (bool Success, string Message) SaveVehicle(FleetVehicle vehicle)
        {
            if (string.IsNullOrWhiteSpace(vehicle.RegistrationNumber))
                return (false, "L'immatriculation du véhicule est obligatoire.");

            if (string.IsNullOrWhiteSpace(vehicle.InternalCode))
                return (false, "Le code interne du véhicule est obligatoire.");

            // A new object, or one whose Id is not stored yet, comes back null here and takes the
            // insert path.
            var existing = _fleetRepo.GetVehicleById(vehicle.Id);
            if (existing == null)
            {
                // The duplicate check passes only the plate, with no tenant id. It runs only for
                // new vehicles, so changing the plate of an existing vehicle goes through the
                // update path without this lookup.
                var existingByPlate = _fleetRepo.GetVehicleByPlate(vehicle.RegistrationNumber);
                if (existingByPlate != null && existingByPlate.Id != vehicle.Id)
                    return (false, $"Un véhicule avec l'immatriculation {vehicle.RegistrationNumber} existe déjà ({existingByPlate.InternalCode}).");

                // A caller-supplied non-empty Id that is not yet stored is kept as it is; only
                // Guid.Empty is replaced.
                if (vehicle.Id == Guid.Empty) vehicle.Id = Guid.NewGuid();
                _fleetRepo.InsertVehicle(vehicle);
            }
            else
            {
                // Writes the object as the caller built it; nothing is merged with the stored copy
                // loaded above.
                _fleetRepo.UpdateVehicle(vehicle);
            }
            return (true, "Véhicule enregistré avec succès.");
        }

        public void DeleteVehicle(Guid id) => _fleetRepo.DeleteVehicle(id);

        /// <summary>
        /// Corrections carry a reason and the name of the authoriser. The result reports whether it
        /// succeeded, a message and the vehicle's mileage before this reading.
        /// </summary>
        public (bool Success, string Message, decimal CurrentVehicleMileage) RecordMileage(Guid vehicleId, decimal newMileage, string source = "MANUEL",
            Guid? userId = null, string userName = null, bool isCorrection = false, string correctionReason = null, string authorizedBy = null) =>
            _fleetRepo.RecordVehicleMileage(vehicleId, newMileage, source, userId, userName, isCorrection, correctionReason, authorizedBy);

        /// <summary>
        /// Same repository call as RecordMileage, but always as a plain reading: the correction
        /// flag is false and the reason and authoriser are null. The repository's result tuple is
        /// discarded, so the caller gets no feedback on a refused reading.
        /// </summary>
        public void UpdateMileage(Guid vehicleId, decimal newMileage, string source = "MANUEL", Guid? userId = null, string userName = null) =>
            _fleetRepo.RecordVehicleMileage(vehicleId, newMileage, source, userId, userName, false, null, null);

        /// <summary>
        /// Returns the repository's summary view; the detailed variant below returns a DTO built by
        /// the repository.
        /// </summary>
        public FleetVehicle360 GetVehicle360(Guid vehicleId) =>
            _fleetRepo.GetVehicle360(vehicleId);

        public FleetVehicle360Dto GetVehicle360Detailed(Guid vehicleId) =>
            _fleetRepo.GetVehicle360Detailed(vehicleId);

        // ═══════════════════════════════════════════════════════════════════════
        // ── CHAUFFEURS ─────────────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetDriver> GetDrivers(Guid tenantId, string status = null, string search = null) =>
            _fleetRepo.GetAllDrivers(tenantId, status, search);

        public FleetDriver GetDriverById(Guid id) =>
            _fleetRepo.GetDriverById(id);

        /// <summary>
        /// Checks run in a fixed order: both name parts, then phone, then licence number, and the
        /// first failure is returned. Unlike SaveVehicle there is no duplicate check, so two
        /// drivers may share a licence number as far as this method goes.
        /// </summary>
        public (bool Success, string Message) SaveDriver(FleetDriver driver)
        {
            if (string.IsNullOrWhiteSpace(driver.LastName) || string.IsNullOrWhiteSpace(driver.FirstName))
                return (false, "Le nom et prénom du chauffeur sont obligatoires.");

            if (string.IsNullOrWhiteSpace(driver.Phone))
                return (false, "Le numéro de téléphone du chauffeur est obligatoire.");

            if (string.IsNullOrWhiteSpace(driver.LicenseNumber))
                return (false, "Le numéro de permis est obligatoire.");

            // The same load-by-Id pattern as vehicles: not found means insert, found means a full
            // update with the caller's object.
            var existing = _fleetRepo.GetDriverById(driver.Id);
            if (existing == null)
            {
                // Only Guid.Empty is replaced; any other Id the caller set is kept on insert.
                if (driver.Id == Guid.Empty) driver.Id = Guid.NewGuid();
                _fleetRepo.InsertDriver(driver);
            }
            else
            {
                _fleetRepo.UpdateDriver(driver);
            }
            return (true, "Chauffeur enregistré avec succès.");
        }

        public void DeleteDriver(Guid id) => _fleetRepo.DeleteDriver(id);

        // ═══════════════════════════════════════════════════════════════════════
        // ── MISSIONS ───────────────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetMission> GetMissions(Guid tenantId, DateTime? fromDate = null, DateTime? toDate = null, string status = null, Guid? vehicleId = null, Guid? driverId = null) =>
            _fleetRepo.GetAllMissions(tenantId, fromDate, toDate, status, vehicleId, driverId);

        public FleetMission GetMissionById(Guid id) =>
            _fleetRepo.GetMissionById(id);

        public string GenerateNextMissionNumber(Guid tenantId) =>
            _fleetRepo.GenerateMissionNumber(tenantId);

        /// <summary>
        /// Validates destination, then the driver, then the vehicle, and returns the first failure.
        /// Only after every check passes is the mission inserted or updated. A DriverId or
        /// VehicleId that the repository cannot find skips its checks silently, and the mission is
        /// still saved with that Id. Driver fields are written onto the mission before the vehicle
        /// checks run, so a vehicle rejection still leaves DriverName changed on the caller's
        /// object.
        /// </summary>
        public (bool success, string message) CreateOrUpdateMission(FleetMission mission)
        {
            if (string.IsNullOrWhiteSpace(mission.Destination))
                return (false, "La destination de la mission est obligatoire.");

            // Vérifier si le chauffeur a un permis valide et n'est pas en conflit
            if (mission.DriverId.HasValue)
            {
                // A null result means none of the driver checks run and DriverName keeps whatever
                // the caller set.
                var driver = _fleetRepo.GetDriverById(mission.DriverId.Value);
                if (driver != null)
                {
                    // Only the exact status "ACTIF" is accepted; any other value, including an
                    // empty string, blocks the assignment.
                    if (driver.Status != "ACTIF")
                        return (false, $"Affectation impossible: Le chauffeur {driver.FullName} est en statut {driver.Status}.");
                    if (driver.IsLicenseExpired)
                        return (false, $"Affectation interdite: Le permis de conduire de {driver.FullName} est expiré depuis le {driver.LicenseExpiryDate:dd/MM/yyyy}.");

                    // When editing, the mission's own Id is passed so that its existing slot is
                    // not counted as a clash. A new mission with Guid.Empty passes null, so every
                    // overlapping mission counts. The conditional is typed Guid?, which is why
                    // null and the Id can share it.
                    if (_fleetRepo.HasDriverConflict(driver.Id, mission.ScheduledDeparture, mission.ScheduledReturn, mission.Id == Guid.Empty ? null : mission.Id))
                        return (false, $"Conflit détecté: Le chauffeur {driver.FullName} est déjà affecté à une autre mission sur ce créneau.");

                    // Copied only after every driver check has passed.
                    mission.DriverName = driver.FullName;
                }
            }

            // Vérifier si le véhicule est disponible et n'est pas en conflit
            if (mission.VehicleId.HasValue)
            {
                var vehicle = _fleetRepo.GetVehicleById(mission.VehicleId.Value);
                if (vehicle != null)
                {
                    // Only these three statuses block the vehicle; every other status, known or
                    // not, lets the assignment continue.
                    if (vehicle.Status == "MAINTENANCE" || vehicle.Status == "IMMOBILISE" || vehicle.Status == "HORS_SERVICE")
                        return (false, $"Affectation impossible: Le véhicule {vehicle.RegistrationNumber} est en statut {vehicle.Status}.");

                    // Compares whole UTC dates with a strict less-than. Insurance expiring today
                    // still passes; insurance that expired yesterday is refused.
                    if (vehicle.InsuranceExpiryDate.HasValue && vehicle.InsuranceExpiryDate.Value.Date < DateTime.UtcNow.Date)
                        return (false, $"Affectation interdite: L'assurance du véhicule {vehicle.RegistrationNumber} est expirée ({vehicle.InsuranceExpiryDate:dd/MM/yyyy}).");

                    // Same self-exclusion as the driver conflict check, so re-saving a mission
                    // does not clash with its own booking.
                    if (_fleetRepo.HasVehicleConflict(vehicle.Id, mission.ScheduledDeparture, mission.ScheduledReturn, mission.Id == Guid.Empty ? null : mission.Id))
                        return (false, $"Conflit détecté: Le véhicule {vehicle.RegistrationNumber} est déjà affecté à une autre mission sur ce créneau.");

                    // Set only after the vehicle passed its status, insurance and conflict checks.
                    mission.VehicleRegistration = vehicle.RegistrationNumber;
                }
            }

            // Looked up after validation so that a rejected mission never reaches the repository's
            // write calls.
            var existing = _fleetRepo.GetMissionById(mission.Id);
            if (existing == null)
            {
                if (mission.Id == Guid.Empty) mission.Id = Guid.NewGuid();
                // A mission number is generated only on insert and only when the caller left it
                // blank; updates keep the stored or supplied number.
                if (string.IsNullOrWhiteSpace(mission.MissionNumber))
                    mission.MissionNumber = _fleetRepo.GenerateMissionNumber(mission.TenantId);
                _fleetRepo.InsertMission(mission);
            }
            else
            {
                // The mission number is not regenerated here, even if the caller cleared it.
                _fleetRepo.UpdateMission(mission);
            }
            return (true, "Mission enregistrée avec succès.");
        }

        public void UpdateMissionStatus(Guid missionId, string newStatus, DateTime? actualTime = null) =>
            _fleetRepo.UpdateMissionStatus(missionId, newStatus, actualTime);

        /// <summary>
        /// Builds a new one-stop mission for a delivery with a fixed three-hour window from the
        /// scheduled time. It checks that the vehicle and driver exist, that the licence is not
        /// expired and that neither is booked. It does not check driver status, vehicle status or
        /// vehicle insurance as CreateOrUpdateMission does. The returned message names the
        /// generated mission number.
        /// </summary>
        public (bool success, string message) AssignDeliveryToFleet(Guid tenantId, Guid deliveryId, Guid vehicleId, Guid driverId, DateTime scheduledDate)
        {
            // Both entities are loaded before either null check, so the vehicle message wins when
            // both are missing.
            var vehicle = _fleetRepo.GetVehicleById(vehicleId);
            var driver = _fleetRepo.GetDriverById(driverId);

            if (vehicle == null) return (false, "Véhicule introuvable.");
            if (driver == null) return (false, "Chauffeur introuvable.");
            if (driver.IsLicenseExpired) return (false, $"Affectation refusée: Le permis de {driver.FullName} est expiré.");

            // Vérification de conflit
            if (_fleetRepo.HasVehicleConflict(vehicleId, scheduledDate, scheduledDate.AddHours(3)))
                return (false, $"Le véhicule {vehicle.RegistrationNumber} est déjà occupé sur ce créneau.");

            // The window runs from the scheduled time to three hours later: 08:00 gives 08:00 to
            // 11:00. No mission Id is excluded because the mission does not exist yet.
            if (_fleetRepo.HasDriverConflict(driverId, scheduledDate, scheduledDate.AddHours(3)))
                return (false, $"Le chauffeur {driver.FullName} est déjà occupé sur ce créneau.");

            // The departure, destination, type, priority and status are fixed texts. MissionDate
            // keeps only the date part of the scheduled time, and the return is the same three
            // hours later used in the conflict checks.
            var mission = new FleetMission
            {
                Id = Guid.NewGuid(),
                TenantId = tenantId,
                MissionNumber = _fleetRepo.GenerateMissionNumber(tenantId),
                MissionDate = scheduledDate.Date,
                ScheduledDeparture = scheduledDate,
                ScheduledReturn = scheduledDate.AddHours(3),
                DepartureLocation = "Dépôt Central",
                Destination = "Livraison Client",
                MissionType = "Livraison client",
                VehicleId = vehicleId,
                VehicleRegistration = vehicle.RegistrationNumber,
                DriverId = driverId,
                DriverName = driver.FullName,
                Status = "AFFECTEE",
                Priority = "Normale"
            };

            // The delivery number uses today's UTC date, not the scheduled date, plus the first
            // four characters of the delivery Id uppercased. In the default Guid format those are
            // hex digits, giving the shape LIV-yyyyMMdd-3FA8.
            var stop = new FleetMissionStop
            {
                Id = Guid.NewGuid(),
                MissionId = mission.Id,
                StopOrder = 1,
                DeliveryId = deliveryId,
                DeliveryNumber = $"LIV-{DateTime.UtcNow:yyyyMMdd}-{deliveryId.ToString().Substring(0, 4).ToUpper()}",
                Status = "EN_ATTENTE"
            };
            // The stop goes inside the mission object, so the single InsertMission call below
            // receives both.
            mission.Stops.Add(stop);

            // The mission number was generated in the initializer above, before the insert, so it
            // can appear in the success message.
            _fleetRepo.InsertMission(mission);
            return (true, $"Mission {mission.MissionNumber} créée et affectée à {vehicle.RegistrationNumber} ({driver.FullName}).");
        }

        /// <summary>
        /// Hands the delivery outcome for one stop to the repository; no validation of quantities
        /// is done here.
        /// </summary>
        public void RecordProofOfDelivery(Guid stopId, string recipientName, string signature, string photo, decimal deliveredQty, decimal rejectedQty, string reason, string reserve) =>
            _fleetRepo.RecordProofOfDelivery(stopId, recipientName, signature, photo, deliveredQty, rejectedQty, reason, reserve);

        // ═══════════════════════════════════════════════════════════════════════
        // ── CARBURANT ──────────────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetFuelTransaction> GetFuelTransactions(Guid tenantId, Guid? vehicleId = null, DateTime? fromDate = null, DateTime? toDate = null) =>
            _fleetRepo.GetFuelTransactions(tenantId, vehicleId, fromDate, toDate);

        /// <summary>
        /// Validates the quantity, fills the total when missing, and loads the vehicle. It computes
        /// litres per 100 km from the vehicle's current odometer, then runs three independent
        /// anomaly checks. In order, it inserts an alert if any check fired, then the fill, then a
        /// matching Carburant expense. Anomalies do not block the save; they only mark the fill and
        /// change the returned message. This method does not itself call any mileage update for the
        /// vehicle.
        /// </summary>
        public (bool success, string message) RecordFuelTransaction(FleetFuelTransaction tx)
        {
            // Zero and negative quantities are refused before any repository call.
            if (tx.QuantityLiters <= 0) return (false, "La quantité de carburant doit être supérieure à 0.");
            // Only fills the total when it is not positive and a price is known: 40 L at 2.5 gives
            // 100. A positive total supplied by the caller is kept even if it does not equal
            // quantity times price.
            if (tx.TotalAmount <= 0 && tx.PricePerLiter > 0) tx.TotalAmount = tx.QuantityLiters * tx.PricePerLiter;

            var vehicle = _fleetRepo.GetVehicleById(tx.VehicleId);
            // An unknown vehicle stops the method before the alert, fill or expense is written.
            if (vehicle == null) return (false, "Véhicule introuvable.");

            tx.VehicleRegistration = vehicle.RegistrationNumber;
            // The caller's PreviousMileage is overwritten with the vehicle's stored odometer, so
            // the distance below is measured from the last known reading.
            tx.PreviousMileage = vehicle.CurrentMileage;

            // Calcul de la vraie consommation L/100km
            var deltaKm = tx.MileageAtFill - tx.PreviousMileage;
            // With no forward distance, consumption is not computed and keeps the value the caller
            // set. Anomaly B then judges that value.
            if (deltaKm > 0 && tx.QuantityLiters > 0)
            {
                // Litres divided by distance, times 100, rounded to two decimals. Example: 40 L
                // over 500 km gives 0.08 × 100 = 8.00 L/100km.
                tx.ConsumptionLitersPer100Km = Math.Round((tx.QuantityLiters / deltaKm) * 100m, 2);
            }

            // Détection d'anomalies antifraude / alertes carburant
            tx.IsAnomaly = false;
            // Each check that fires adds its own message, so one fill can carry up to three
            // reasons.
            var reasons = new List<string>();

            // A. Quantité suspecte (> capacité réservoir)
            if (tx.QuantityLiters > vehicle.TankCapacityLiters * 1.05m)
            {
                // Fires above 105% of tank capacity. For a 60 L tank the limit is 63 L: 63 L
                // passes, 63.5 L is flagged. A tank capacity of 0 flags any positive quantity.
                tx.IsAnomaly = true;
                reasons.Add($"Quantité ({tx.QuantityLiters} L) supérieure à la capacité du réservoir ({vehicle.TankCapacityLiters} L).");
            }

            // B. Consommation abnormale (> consommation de référence du véhicule + 35%)
            if (tx.ConsumptionLitersPer100Km > 0 && vehicle.TheoreticalConsumption > 0 && tx.ConsumptionLitersPer100Km > vehicle.TheoreticalConsumption * 1.35m)
            {
                // Fires above 135% of the vehicle's theoretical consumption. With a theoretical
                // value of 10 the limit is 13.5, so 14.2 is flagged. The check is skipped when
                // either value is zero.
                tx.IsAnomaly = true;
                reasons.Add($"Consommation anormale: {tx.ConsumptionLitersPer100Km} L/100km vs moyenne théorique {vehicle.TheoreticalConsumption} L/100km.");
            }

            // C. Kilométrage anormal (rétrogradation ou delta négatif/nul suspect)
            if (tx.MileageAtFill <= tx.PreviousMileage && tx.PreviousMileage > 0)
            {
                // An equal reading counts as an anomaly: with the odometer at 50,000 km, a fill
                // entered at 50,000 km is flagged. A vehicle whose stored odometer is 0 skips this
                // check. Whenever this fires the distance was not positive, so no consumption was
                // computed above.
                tx.IsAnomaly = true;
                reasons.Add($"Kilométrage saisi ({tx.MileageAtFill} km) inférieur ou égal au compteur actuel ({tx.PreviousMileage} km).");
            }

            if (tx.IsAnomaly)
            {
                // Several reasons are joined into one string with " | " between them. That string
                // becomes the alert message and is also stored on the fill.
                tx.AnomalyReason = string.Join(" | ", reasons);
                // The alert is inserted before the fill itself, dated now and tied to the vehicle,
                // and always carries the warning severity.
                _fleetRepo.InsertAlert(new FleetAlert
                {
                    TenantId = tx.TenantId,
                    AlertType = "CARBURANT",
                    Severity = "AVERTISSEMENT",
                    EntityType = "VEHICULE",
                    EntityId = tx.VehicleId,
                    Title = "Anomalie carburant sur " + vehicle.RegistrationNumber,
                    Message = tx.AnomalyReason,
                    DueDate = DateTime.UtcNow
                });
            }

            // The Id is always replaced, so this method only creates new fills; editing goes
            // through UpdateFuelTransaction.
            tx.Id = Guid.NewGuid();
            // The fill is saved before its expense. The expense amount is TotalAmount after the
            // fallback above, so a fill with no price and no total is expensed at that
            // non-positive value.
            _fleetRepo.InsertFuelTransaction(tx);

            // Enregistrement automatique d'une dépense comptable FleetExpense (TVA, charges, consommations)
            _fleetRepo.InsertExpense(new FleetExpense
            {
                Id = Guid.NewGuid(),
                TenantId = tx.TenantId,
                VehicleId = tx.VehicleId,
                VehicleRegistration = vehicle.RegistrationNumber,
                DriverId = tx.DriverId,
                DriverName = tx.DriverName,
                MissionId = tx.MissionId,
                MissionNumber = tx.MissionNumber,
                Category = "Carburant",
                Amount = tx.TotalAmount,
                ExpenseDate = tx.TransactionDate,
                PaymentMethod = tx.PaymentMethod,
                Reference = $"Plein {tx.StationName} ({tx.QuantityLiters} L)",
                UserId = tx.UserId
            });

            // The success message repeats the joined anomaly reasons, so callers can show them
            // without reading the saved fill.
            return (true, tx.IsAnomaly ? "Plein enregistré avec alerte : " + tx.AnomalyReason : "Plein enregistré avec succès.");
        }

        public FleetFuelTransaction GetFuelTransactionById(Guid id) =>
            _fleetRepo.GetFuelTransactionById(id);

        /// <summary>
        /// Re-applies the quantity check and the total fallback, then recomputes consumption and
        /// over-consumption only. The tank-capacity and odometer checks of RecordFuelTransaction
        /// are not run, and no alert is inserted here. Unlike the insert path, PreviousMileage is
        /// taken from the object as given rather than reloaded from the vehicle.
        /// </summary>
        public (bool success, string message) UpdateFuelTransaction(FleetFuelTransaction tx)
        {
            if (tx.QuantityLiters <= 0) return (false, "La quantité de carburant doit être supérieure à 0.");
            if (tx.TotalAmount <= 0 && tx.PricePerLiter > 0) tx.TotalAmount = tx.QuantityLiters * tx.PricePerLiter;

            var vehicle = _fleetRepo.GetVehicleById(tx.VehicleId);
            // When the vehicle is not found the transaction is still saved, with registration,
            // consumption and anomaly fields as the caller left them.
            if (vehicle != null)
            {
                tx.VehicleRegistration = vehicle.RegistrationNumber;
                
                // Recalcul consommation
                var deltaKm = tx.MileageAtFill - tx.PreviousMileage;
                // Distance uses the stored PreviousMileage of the fill, so editing an old fill is
                // not affected by later odometer readings.
                if (deltaKm > 0 && tx.QuantityLiters > 0)
                {
                    tx.ConsumptionLitersPer100Km = Math.Round((tx.QuantityLiters / deltaKm) * 100m, 2);
                }

                tx.IsAnomaly = false;
                // Same 35% rule as on insert: a theoretical 10 L/100km flags anything above 13.5.
                if (tx.ConsumptionLitersPer100Km > 0 && vehicle.TheoreticalConsumption > 0 && tx.ConsumptionLitersPer100Km > vehicle.TheoreticalConsumption * 1.35m)
                {
                    tx.IsAnomaly = true;
                    tx.AnomalyReason = $"Surconsommation détectée : {tx.ConsumptionLitersPer100Km} L/100km (Théorique {vehicle.TheoreticalConsumption} L/100km)";
                }
            }

            _fleetRepo.UpdateFuelTransaction(tx);
            return (true, "Transaction carburant modifiée avec succès.");
        }

        /// <summary>
        /// The repository decides whether the fill can be removed within the tenant; a false result
        /// becomes the failure message and nothing else is undone here.
        /// </summary>
        public (bool success, string message) DeleteFuelTransaction(Guid id, Guid tenantId)
        {
            if (!_fleetRepo.DeleteFuelTransaction(id, tenantId))
                return (false, "Impossible de supprimer ce plein.");
            return (true, "Plein carburant supprimé avec succès.");
        }

        // ═══════════════════════════════════════════════════════════════════════
        // API TÉLÉMATIQUE GPS LIVE (Synchronata, Cartrack, Concox, Teltonika)
        // ═══════════════════════════════════════════════════════════════════════

        public FleetGpsApiConfig GetGpsApiConfig(Guid tenantId) =>
            _fleetRepo.GetGpsApiConfig(tenantId);

        /// <summary>
        /// Only the server URL is required; every other field is saved as given.
        /// </summary>
        public (bool Success, string Message) SaveGpsApiConfig(FleetGpsApiConfig config)
        {
            if (string.IsNullOrWhiteSpace(config.ServerUrl))
                return (false, "L'URL du serveur GPS est obligatoire.");

            _fleetRepo.SaveGpsApiConfig(config);
            return (true, "Configuration API GPS enregistrée avec succès.");
        }

        /// <summary>
        /// Simule un test de connexion au serveur GPS : génère une latence vraisemblable
        /// et enregistre le statut de connexion dans la configuration.
        /// </summary>
        public (bool Success, string Message, int PingMs) TestGpsApiConnection(FleetGpsApiConfig config)
        {
            // Random.Next with these bounds returns 28 to 64, since the upper bound is exclusive.
            // No request is sent to the server in this method. The connection status string always
            // reports success, and the result's Success flag is always true.
            int simulatedPing = new Random().Next(28, 65);
            config.LastConnectionCheck = DateTime.UtcNow;
            config.LastPingMs = simulatedPing;
            config.ConnectionStatus = $"CONNECTÉ (HTTP 200 OK — Ping {simulatedPing} ms)";

            // The check time, latency and status text are written onto the caller's config and
            // then saved, so the stored config reflects this call.
            _fleetRepo.SaveGpsApiConfig(config);

            return (true, $"Connexion au serveur GPS {config.Provider} ({config.ServerUrl}) réussie ! Latence : {simulatedPing} ms.", simulatedPing);
        }

        /// <summary>
        /// Retourne une télémétrie simulée pour tous les véhicules du parc,
        /// chaque véhicule recevant une position de référence en Tunisie.
        /// </summary>
        public List<FleetVehicleGpsTelemetry> GetLiveGpsTelemetry(Guid tenantId)
        {
            // Loads every vehicle of the tenant and builds one telemetry row for each. Position,
            // speed and engine state come from a fixed list of seven reference points rather than
            // from a device.
            var vehicles = _fleetRepo.GetAllVehicles(tenantId, null, null);
            var results = new List<FleetVehicleGpsTelemetry>();

            // Coordonnées de référence en Tunisie (Tunis Centre, Sfax, Sousse, Gabès, Médenine)
            var baseLocations = new[]
            {
                (LAT: 36.8065, LON: 10.1815, ADDR: "Tunis Centre (Avenue Habib Bourguiba)", SPD: 45.0m, ENG: "EN MARCHE"),
                (LAT: 35.8256, LON: 10.6369, ADDR: "Sousse (Zone Industrielle Sidi Abdelhamid)", SPD: 68.0m, ENG: "EN MARCHE"),
                (LAT: 34.7406, LON: 10.7603, ADDR: "Sfax (Route de Gabès km 3)", SPD: 0.0m, ENG: "ARRÊT"),
                (LAT: 33.3549, LON: 10.4920, ADDR: "Médenine (Route Nationale 1)", SPD: 82.0m, ENG: "EN MARCHE"),
                (LAT: 36.8189, LON: 10.1658, ADDR: "Tunis (Dépôt Central La Charguia)", SPD: 0.0m, ENG: "ARRÊT"),
                (LAT: 37.2744, LON: 9.8739, ADDR: "Bizerte (Port Commercial)", SPD: 30.0m, ENG: "RALENTI"),
                (LAT: 33.8815, LON: 10.0982, ADDR: "Gabès (Zone Portuaire)", SPD: 55.0m, ENG: "EN MARCHE")
            };

            // The index drives the reference point, the battery value and the ping age. Battery is
            // 95 minus 4 per vehicle (95, 91, 87, and so on), and the ping time is one minute
            // older for each vehicle.
            int index = 0;
            foreach (var v in vehicles)
            {
                // The modulo cycles the seven points, so the eighth vehicle gets the same position
                // as the first.
                var baseLoc = baseLocations[index % baseLocations.Length];

                // Three colour codes: one for running, one for idling, and the third for any other
                // engine state.
                string statusColor = baseLoc.ENG == "EN MARCHE" ? "#10B981" : (baseLoc.ENG == "RALENTI" ? "#F59E0B" : "#64748B");

                results.Add(new FleetVehicleGpsTelemetry
                {
                    VehicleId = v.Id,
                    RegistrationNumber = v.RegistrationNumber,
                    InternalCode = v.InternalCode,
                    DriverName = v.AssignedDriverName ?? "Chauffeur affecté",
                    Latitude = baseLoc.LAT,
                    Longitude = baseLoc.LON,
                    SpeedKmh = baseLoc.SPD,
                    EngineStatus = baseLoc.ENG,
                    CurrentLocationAddress = baseLoc.ADDR,
                    BatteryPercent = 95 - (index * 4),
                    LastPingTime = DateTime.UtcNow.AddMinutes(-index),
                    StatusColor = statusColor
                });
                // Incremented after the row is added so the first vehicle uses index 0.
                index++;
            }
            return results;
        }

        // ═══════════════════════════════════════════════════════════════════════
        // ── MAINTENANCE ────────────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetMaintenance> GetMaintenances(Guid tenantId, Guid? vehicleId = null, string status = null) =>
            _fleetRepo.GetMaintenances(tenantId, vehicleId, status);

        /// <summary>
        /// Validates description and vehicle, copies the registration, and inserts or updates the
        /// record. It then runs the completion steps only when the status moves into TERMINEE,
        /// either on a new record or from any other stored status. Saving an already completed
        /// maintenance again therefore does not add a second expense or a second mileage reading.
        /// </summary>
        public (bool Success, string Message) SaveMaintenance(FleetMaintenance m)
        {
            if (string.IsNullOrWhiteSpace(m.Description))
                return (false, "La description de l'intervention est obligatoire.");

            // Guid.Empty is the only vehicle value refused here; an Id that does not exist passes
            // and the registration stays as the caller set it.
            if (m.VehicleId == Guid.Empty)
                return (false, "Veuillez sélectionner un véhicule.");

            var vehicle = _fleetRepo.GetVehicleById(m.VehicleId);
            if (vehicle != null) m.VehicleRegistration = vehicle.RegistrationNumber;

            // Loaded before the write so that the completion check below can compare against the
            // status stored before this save.
            var existing = _fleetRepo.GetMaintenanceById(m.Id);
            if (existing == null)
            {
                if (m.Id == Guid.Empty) m.Id = Guid.NewGuid();
                _fleetRepo.InsertMaintenance(m);
            }
            else
            {
                _fleetRepo.UpdateMaintenance(m);
            }

            // Si l'entretien est TERMINÉ :
            // 1. Mettre à jour le kilométrage actuel du véhicule
            // 2. Écrire dans la table des dépenses pour le ROI
            if (m.Status == "TERMINEE" && (existing == null || existing.Status != "TERMINEE"))
            {
                // Only a positive completion mileage is sent. A missing or zero value leaves the
                // odometer alone while the expense can still be written.
                if (m.CompletedMileage.HasValue && m.CompletedMileage.Value > 0)
                {
                    // Uses the repository's UpdateVehicleMileage with the source "MAINTENANCE" and
                    // no user, rather than RecordVehicleMileage.
                    _fleetRepo.UpdateVehicleMileage(m.VehicleId, m.CompletedMileage.Value, "MAINTENANCE", null, null);
                }

                // No expense for zero or negative cost. The date falls back to now when no
                // completion date is set, and the reference falls back to the category only when
                // the repair order number is null; an empty string is kept.
                if (m.TotalCost > 0)
                {
                    _fleetRepo.InsertExpense(new FleetExpense
                    {
                        Id = Guid.NewGuid(),
                        TenantId = m.TenantId,
                        VehicleId = m.VehicleId,
                        VehicleRegistration = m.VehicleRegistration,
                        Category = "Maintenance",
                        Amount = m.TotalCost,
                        ExpenseDate = m.CompletedDate ?? DateTime.UtcNow,
                        SupplierName = m.GarageName,
                        Reference = m.RepairOrderNumber ?? m.Category
                    });
                }
            }

            return (true, "Opération de maintenance enregistrée.");
        }

        /// <summary>
        /// Goes straight to the repository, so the mileage and expense steps of SaveMaintenance are
        /// not run by this method itself.
        /// </summary>
        public BravoLia.Core.Models.FleetMaintenance CompleteMaintenanceAndScheduleNext(System.Guid maintenanceId, decimal completedMileage, System.DateTime completedDate, decimal partsCost, decimal laborCost, string notes = null)
        {
            return _fleetRepo.CompleteMaintenanceAndScheduleNext(maintenanceId, completedMileage, completedDate, partsCost, laborCost, notes);
        }

        public List<FleetPart> GetParts(Guid tenantId, string search = null) =>
            _fleetRepo.GetAllParts(tenantId, search);

        /// <summary>
        /// Always inserts: there is no update path and no Id assignment here, unlike SaveDocument
        /// or SaveExpense.
        /// </summary>
        public void SavePart(FleetPart part) => _fleetRepo.InsertPart(part);
        /// <summary>
        /// The quantity is passed as given; no sign or stock-level check happens in this method.
        /// </summary>
        public void DeductPartStock(Guid partId, decimal qty) => _fleetRepo.DeductPartStock(partId, qty);

        public List<FleetMaintenanceSchedule> GetMaintenanceSchedules(Guid tenantId) =>
            _fleetRepo.GetAllMaintenanceSchedules(tenantId);

        /// <summary>
        /// Like SavePart, always inserts and leaves the Id as the caller set it.
        /// </summary>
        public void SaveMaintenanceSchedule(FleetMaintenanceSchedule s) => _fleetRepo.InsertMaintenanceSchedule(s);

        // ═══════════════════════════════════════════════════════════════════════
        // ── PNEUMATIQUES ───────────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetTire> GetTires(Guid tenantId, Guid? vehicleId = null, string status = null, string position = null) =>
            _fleetRepo.GetTires(tenantId, vehicleId, status, position);

        public FleetTire GetTireById(Guid id) =>
            _fleetRepo.GetTireById(id);

        /// <summary>
        /// Vehicle, brand and position are checked in that order and the first missing one is
        /// returned. Then the usual load-by-Id choice between insert and update follows.
        /// </summary>
        public (bool Success, string Message) SaveTire(FleetTire t)
        {
            if (t.VehicleId == Guid.Empty) return (false, "Le véhicule associé est requis.");
            if (string.IsNullOrWhiteSpace(t.Brand)) return (false, "La marque du pneumatique est requise.");
            if (string.IsNullOrWhiteSpace(t.Position)) return (false, "La position du pneumatique est requise.");

            var existing = _fleetRepo.GetTireById(t.Id);
            if (existing == null)
            {
                if (t.Id == Guid.Empty) t.Id = Guid.NewGuid();
                _fleetRepo.InsertTire(t);
            }
            else
            {
                _fleetRepo.UpdateTire(t);
            }
            return (true, "Pneumatique enregistré avec succès.");
        }

        /// <summary>
        /// The flag is passed through unchanged; whether false keeps the row is up to the
        /// repository.
        /// </summary>
        public void DeleteTire(Guid id, bool hardDelete = false) =>
            _fleetRepo.DeleteTire(id, hardDelete);

        /// <summary>
        /// The existence check gives a readable failure before the repository is called. The
        /// message formats the mileage with group separators and no decimals, following the current
        /// culture.
        /// </summary>
        public (bool Success, string Message) DismountTire(Guid id, decimal dismountMileage, DateTime dismountDate, string newStatus = "RECHANGE", string notes = null)
        {
            var tire = _fleetRepo.GetTireById(id);
            if (tire == null) return (false, "Pneumatique introuvable.");

            _fleetRepo.DismountTire(id, dismountMileage, dismountDate, newStatus, notes);
            return (true, $"Pneu démonté avec succès à {dismountMileage:N0} km.");
        }

        /// <summary>
        /// Both tires must exist and share a vehicle. A null user name falls back to "Admin", the
        /// same as the default value. The success message uses the positions read before the swap,
        /// so it shows the two old positions with the arrow between them.
        /// </summary>
        public (bool success, string message) PermutateTires(Guid tire1Id, Guid tire2Id, string userName = "Admin")
        {
            var t1 = _fleetRepo.GetTireById(tire1Id);
            var t2 = _fleetRepo.GetTireById(tire2Id);

            if (t1 == null || t2 == null) return (false, "L'un des pneumatiques sélectionnés est introuvable.");
            if (t1.VehicleId != t2.VehicleId) return (false, "Les deux pneus doivent appartenir au même véhicule pour être permutés.");

            // Mettre à jour positions
            _fleetRepo.PermutateTires(tire1Id, tire2Id, userName ?? "Admin");
            return (true, $"Permutation effectuée : {t1.Brand} ({t1.Position} ⇄ {t2.Position}).");
        }

        // ═══════════════════════════════════════════════════════════════════════
        // ── REPORTING & ANALYTICS ──────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public FleetGlobalReport GetFleetGlobalAnalytics(Guid tenantId, DateTime? fromDate = null, DateTime? toDate = null) =>
            _fleetRepo.GetFleetGlobalAnalytics(tenantId, fromDate, toDate);

        /// <summary>
        /// The repository builds the whole CSV text; the report type string is passed through
        /// without checks.
        /// </summary>
        public string GenerateFleetReportCsv(Guid tenantId, string reportType, DateTime? fromDate = null, DateTime? toDate = null) =>
            _fleetRepo.GenerateFleetReportCsv(tenantId, reportType, fromDate, toDate);

        // ═══════════════════════════════════════════════════════════════════════
        // ── DOCUMENTS & DÉPENSES ───────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetDocument> GetDocuments(Guid tenantId, Guid? vehicleId = null, Guid? driverId = null) =>
            _fleetRepo.GetDocuments(tenantId, vehicleId, driverId);

        /// <summary>
        /// Only an empty Id is replaced, and the document is always inserted; there is no update
        /// path.
        /// </summary>
        public void SaveDocument(FleetDocument doc)
        {
            if (doc.Id == Guid.Empty) doc.Id = Guid.NewGuid();
            _fleetRepo.InsertDocument(doc);
        }

        public List<FleetExpense> GetExpenses(Guid tenantId, Guid? vehicleId = null, DateTime? fromDate = null, DateTime? toDate = null) =>
            _fleetRepo.GetExpenses(tenantId, vehicleId, fromDate, toDate);

        /// <summary>
        /// Same pattern as documents: fills an empty Id and always inserts. Expenses written by the
        /// fuel, maintenance and mission methods use the repository directly instead of this
        /// method.
        /// </summary>
        public void SaveExpense(FleetExpense exp)
        {
            if (exp.Id == Guid.Empty) exp.Id = Guid.NewGuid();
            _fleetRepo.InsertExpense(exp);
        }

        // ═══════════════════════════════════════════════════════════════════════
        // ── INCIDENTS & ACCIDENTS ──────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetIncident> GetIncidents(Guid tenantId, Guid? vehicleId = null) =>
            _fleetRepo.GetIncidents(tenantId, vehicleId);

        /// <summary>
        /// Fills an empty Id and always inserts; no field is validated.
        /// </summary>
        public void SaveIncident(FleetIncident inc)
        {
            if (inc.Id == Guid.Empty) inc.Id = Guid.NewGuid();
            _fleetRepo.InsertIncident(inc);
        }

        // ═══════════════════════════════════════════════════════════════════════
        // ── CHECKS QUOTIDIENS ──────────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetVehicleCheck> GetVehicleChecks(Guid vehicleId) =>
            _fleetRepo.GetVehicleChecks(vehicleId);

        /// <summary>
        /// Fills an empty Id and always inserts the check.
        /// </summary>
        public void SaveVehicleCheck(FleetVehicleCheck chk)
        {
            if (chk.Id == Guid.Empty) chk.Id = Guid.NewGuid();
            _fleetRepo.InsertVehicleCheck(chk);
        }

        public void DeleteVehicleCheck(Guid id) =>
            _fleetRepo.DeleteVehicleCheck(id);

        // ═══════════════════════════════════════════════════════════════════════
        // ── ALERTES & NOTIFICATIONS ────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetAlert> GetAlerts(Guid tenantId, bool onlyUnack = true) =>
            _fleetRepo.GetAlerts(tenantId, onlyUnack);

        /// <summary>
        /// Marks one alert as acknowledged; GetAlerts with its default of true then no longer
        /// returns it.
        /// </summary>
        public void AcknowledgeAlert(Guid alertId) =>
            _fleetRepo.AcknowledgeAlert(alertId);

        // ═══════════════════════════════════════════════════════════════════════
        // ── CENTRES DE COÛTS & KPI ─────────────────────────────────────────────
        // ═══════════════════════════════════════════════════════════════════════

        public List<FleetCostCenter> GetCostCenters(Guid tenantId) =>
            _fleetRepo.GetCostCenters(tenantId);

        /// <summary>
        /// Fills an empty Id and always inserts.
        /// </summary>
        public void SaveCostCenter(FleetCostCenter cc)
        {
            if (cc.Id == Guid.Empty) cc.Id = Guid.NewGuid();
            _fleetRepo.InsertCostCenter(cc);
        }

        public FleetKpis GetFleetKpis(Guid tenantId) =>
            _fleetRepo.GetFleetKpis(tenantId);

        public List<string> UniversalSearch(Guid tenantId, string query) =>
            _fleetRepo.UniversalSearch(tenantId, query);

        // =======================================================================
        // -- AUTO ALERTS (Documents, Maintenance, Fuel Audit) ---------------------
        // =======================================================================

        public void ScanAndGenerateAlerts(Guid tenantId)
        {
            // Loads every vehicle and driver of the tenant with no status filter. Each call
            // inserts a new alert for every condition met. Warning windows are 15 days for
            // insurance, 20 days for technical inspection, 1,000 km for scheduled maintenance and
            // 30 days for licences; reaching or passing the limit gives a critical alert instead.
            var vehicles = _fleetRepo.GetAllVehicles(tenantId, null, null);
            var drivers = _fleetRepo.GetAllDrivers(tenantId, null, null);
            // Taken once as a UTC date, so every comparison in the scan is in whole days against
            // the same day.
            var today = DateTime.UtcNow.Date;

            foreach (var v in vehicles)
            {
                // Assurance
                if (v.InsuranceExpiryDate.HasValue)
                {
                    // Both sides are dates, so TotalDays is a whole number. Expiry in 15 days
                    // gives 15 and a warning; in 16 days gives no alert.
                    var daysLeft = (v.InsuranceExpiryDate.Value.Date - today).TotalDays;
                    // Zero counts as expired, so insurance ending today raises a critical alert,
                    // not a warning.
                    if (daysLeft <= 0)
                    {
                        _fleetRepo.InsertAlert(new FleetAlert
                        {
                            TenantId = tenantId,
                            AlertType = "ASSURANCE",
                            Severity = "CRITIQUE",
                            EntityType = "VEHICULE",
                            EntityId = v.Id,
                            Title = "Assurance expirée : " + v.RegistrationNumber,
                            Message = $"L'assurance du véhicule {v.InternalCode} ({v.RegistrationNumber}) a expiré le {v.InsuranceExpiryDate:dd/MM/yyyy}."
                        });
                    }
                    else if (daysLeft <= 15)
                    {
                        _fleetRepo.InsertAlert(new FleetAlert
                        {
                            TenantId = tenantId,
                            AlertType = "ASSURANCE",
                            Severity = "AVERTISSEMENT",
                            EntityType = "VEHICULE",
                            EntityId = v.Id,
                            Title = "Assurance expire bientôt : " + v.RegistrationNumber,
                            Message = $"L'assurance de {v.RegistrationNumber} expire dans {(int)daysLeft} jours ({v.InsuranceExpiryDate:dd/MM/yyyy})."
                        });
                    }
                }

                // Visite technique
                if (v.TechnicalInspectionExpiryDate.HasValue)
                {
                    // Same rule with a 20-day warning window: expiry in 20 days warns, in 21 days
                    // does not.
                    var daysLeft = (v.TechnicalInspectionExpiryDate.Value.Date - today).TotalDays;
                    if (daysLeft <= 0)
                    {
                        _fleetRepo.InsertAlert(new FleetAlert
                        {
                            TenantId = tenantId,
                            AlertType = "CONTROLE_TECHNIQUE",
                            Severity = "CRITIQUE",
                            EntityType = "VEHICULE",
                            EntityId = v.Id,
                            Title = "Visite technique expirée : " + v.RegistrationNumber,
                            Message = $"Le contrôle technique de {v.RegistrationNumber} est expiré depuis le {v.TechnicalInspectionExpiryDate:dd/MM/yyyy}."
                        });
                    }
                    else if (daysLeft <= 20)
                    {
                        _fleetRepo.InsertAlert(new FleetAlert
                        {
                            TenantId = tenantId,
                            AlertType = "CONTROLE_TECHNIQUE",
                            Severity = "AVERTISSEMENT",
                            EntityType = "VEHICULE",
                            EntityId = v.Id,
                            Title = "Visite technique proche : " + v.RegistrationNumber,
                            Message = $"La visite technique de {v.RegistrationNumber} arrive à échéance dans {(int)daysLeft} jours."
                        });
                    }
                }

                // Entretien kilométrique
                if (v.NextScheduledMaintenanceMileage.HasValue && v.CurrentMileage > 0)
                {
                    // Vehicles with an odometer of 0 are skipped by the condition above. Example:
                    // next service at 60,000 km and current 59,200 km leaves 800 km and a warning.
                    // At 60,300 km it is -300 km and a critical alert, and Math.Abs shows it as
                    // 300 km over.
                    var kmLeft = v.NextScheduledMaintenanceMileage.Value - v.CurrentMileage;
                    if (kmLeft <= 0)
                    {
                        _fleetRepo.InsertAlert(new FleetAlert
                        {
                            TenantId = tenantId,
                            AlertType = "MAINTENANCE",
                            Severity = "CRITIQUE",
                            EntityType = "VEHICULE",
                            EntityId = v.Id,
                            Title = "Entretien dépassé : " + v.RegistrationNumber,
                            Message = $"Le kilométrage prévu ({v.NextScheduledMaintenanceMileage:N0} km) est dépassé de {Math.Abs(kmLeft):N0} km."
                        });
                    }
                    else if (kmLeft <= 1000)
                    {
                        _fleetRepo.InsertAlert(new FleetAlert
                        {
                            TenantId = tenantId,
                            AlertType = "MAINTENANCE",
                            Severity = "AVERTISSEMENT",
                            EntityType = "VEHICULE",
                            EntityId = v.Id,
                            Title = "Entretien prévu sous peu : " + v.RegistrationNumber,
                            Message = $"Prochaine maintenance prévue dans {kmLeft:N0} km (actuel: {v.CurrentMileage:N0} km)."
                        });
                    }
                }
            }

            // Permis des chauffeurs
            foreach (var d in drivers)
            {
                // Drivers without a licence expiry date raise no alert.
                if (!d.LicenseExpiryDate.HasValue) continue;

                // A 30-day warning window; expiry today or earlier is critical.
                var daysLeft = (d.LicenseExpiryDate.Value.Date - today).TotalDays;
                if (daysLeft <= 0)
                {
                    _fleetRepo.InsertAlert(new FleetAlert
                    {
                        TenantId = tenantId,
                        AlertType = "PERMIS",
                        Severity = "CRITIQUE",
                        EntityType = "CHAUFFEUR",
                        EntityId = d.Id,
                        Title = "Permis expiré : " + d.FullName,
                        Message = $"Le permis de conduire de {d.FullName} ({d.Matricule}) est expiré depuis le {d.LicenseExpiryDate:dd/MM/yyyy}."
                    });
                }
                else if (daysLeft <= 30)
                {
                    _fleetRepo.InsertAlert(new FleetAlert
                    {
                        TenantId = tenantId,
                        AlertType = "PERMIS",
                        Severity = "AVERTISSEMENT",
                        EntityType = "CHAUFFEUR",
                        EntityId = d.Id,
                        Title = "Permis expire bientôt : " + d.FullName,
                        Message = $"Le permis de conduire de {d.FullName} expire dans {(int)daysLeft} jours ({d.LicenseExpiryDate:dd/MM/yyyy})."
                    });
                }
            }
        }

        /// <summary>
        /// The repository computes the whole scoring analysis for the vehicle.
        /// </summary>
        public FleetScoringAnalysis GetVehicleScoring(Guid vehicleId) =>
            _fleetRepo.CalculateVehicleScoringAnalysis(vehicleId);

        public void SaveVehicleEvaluation(FleetVehicleEvaluation eval) =>
            _fleetRepo.InsertVehicleEvaluation(eval);

        public List<FleetVehicleEvaluation> GetVehicleEvaluations(Guid vehicleId) =>
            _fleetRepo.GetVehicleEvaluations(vehicleId);

        // -------------------------------------------------------------------------
        // AUDIT TRAIL ET ARCHIVAGE
        // -------------------------------------------------------------------------

        public void ArchiveVehicle(Guid vehicleId, string reason, string user = "ADMIN") =>
            _fleetRepo.ArchiveVehicle(vehicleId, reason, user);

        public void UnarchiveVehicle(Guid vehicleId, string user = "ADMIN") =>
            _fleetRepo.UnarchiveVehicle(vehicleId, user);

        /// <summary>
        /// Both filters are optional, and at most fifty entries are requested unless the caller
        /// asks for another limit.
        /// </summary>
        public List<FleetAuditLog> GetAuditLogs(Guid? entityId = null, string entityType = null, int limit = 50) =>
            _fleetRepo.GetAuditLogs(entityId, entityType, limit);

        // -------------------------------------------------------------------------
        // LOGISTIQUE (TERMINER MISSION + DÉPENSES AUTO)
        // -------------------------------------------------------------------------

        public (bool success, string message) CompleteMissionWithExpenses(
            Guid tenantId, Guid missionId, decimal returnMileage, DateTime actualReturn,
            List<(string Category, decimal Amount, string Notes, string PaymentMethod, string SupplierName)> routeExpenses, string user = "ADMIN")
        {
            // Closes a mission in one pass: checks it, sets return mileage, distance and status,
            // then inserts one expense per positive route cost. It then saves the mission, moves
            // the vehicle odometer and marks it DISPONIBLE, marks the driver ACTIF and writes an
            // audit entry. Each step is a separate repository call, in this order.
            var mission = _fleetRepo.GetMissionById(missionId);
            if (mission == null) return (false, "Mission introuvable.");
            // Refusing missions already in TERMINEE keeps a second call from inserting the route
            // expenses again.
            if (mission.Status == "TERMINEE") return (false, $"La mission {mission.MissionNumber} est déjà clôturée.");

            // Only checked when a start mileage exists: with a start of 12,000 km, a return of
            // 11,900 km is refused. With a start of 0 any return passes.
            if (returnMileage < mission.StartMileage && mission.StartMileage > 0)
                return (false, $"Le kilométrage retour ({returnMileage:N0} km) ne peut être inférieur au départ ({mission.StartMileage:N0} km).");

            // 1. Mise à jour Mission
            mission.EndMileage = returnMileage;
            mission.ActualReturn = actualReturn;
            // Clamped at zero so a missing start mileage cannot produce a negative distance.
            // Example: a start of 12,000 and a return of 12,350 gives 350 km. With a start of 0,
            // the vehicle's odometer before this return stands for the start; without either,
            // the distance is unknown and is stored as 0.
            decimal startMileage = mission.StartMileage > 0 || !mission.VehicleId.HasValue
                ? mission.StartMileage
                : _fleetRepo.GetVehicleById(mission.VehicleId.Value)?.CurrentMileage ?? 0;
            mission.ActualDistanceKm = startMileage > 0 ? Math.Max(0, returnMileage - startMileage) : 0;
            // Status and the auto-expense flag are set on the object now but reach storage only in
            // the UpdateMission call after the expense loop.
            mission.Status = "TERMINEE";
            mission.AutoExpensesGenerated = true;

            // 2. Génération dépenses automatiques de route (Péage, Restauration, Parking, Divers)
            decimal totalRouteExpenses = 0;
            // Each expense is inserted as it is built, before the mission itself is updated.
            foreach (var exp in routeExpenses)
            {
                // Zero or negative amounts are skipped: they are not inserted and not added to the
                // total.
                if (exp.Amount <= 0) continue;

                var fleetExp = new FleetExpense
                {
                    TenantId = tenantId,
                    VehicleId = mission.VehicleId,
                    VehicleRegistration = mission.VehicleRegistration,
                    DriverId = mission.DriverId,
                    DriverName = mission.DriverName,
                    MissionId = mission.Id,
                    MissionNumber = mission.MissionNumber,
                    Category = exp.Category,
                    Amount = exp.Amount,
                    TaxAmount = 0,
                    ExpenseDate = actualReturn,
                    PaymentMethod = exp.PaymentMethod,
                    SupplierName = exp.SupplierName,
                    Notes = exp.Notes,
                    Reference = $"Mission {mission.MissionNumber} - {exp.Category}"
                };
                // Tax is always 0 and the expense is dated at the actual return, tied to the
                // mission's vehicle and driver.
                _fleetRepo.InsertExpense(fleetExp);
                totalRouteExpenses += exp.Amount;
            }
            // Route expenses are added to any cost already on the mission. A mission already
            // closed is refused above, so the costs are not added or inserted twice.
            mission.ActualCost += totalRouteExpenses;
            // Saves return mileage, distance, status, flag and the increased cost together.
            _fleetRepo.UpdateMission(mission);

            // 3. Mise à jour véhicule (Kilométrage + Statut DISPONIBLE)
            if (mission.VehicleId.HasValue && returnMileage > 0)
            {
                // Runs after the distance has been computed. If it ran earlier, the fallback start
                // read from the vehicle would already equal the return mileage and the distance
                // would come out as 0. It is skipped when the mission has no vehicle or the return
                // mileage is 0.
                _fleetRepo.UpdateVehicleMileage(mission.VehicleId.Value, returnMileage, "MISSION", null, user);
                // Read after the mileage call so that the object passed to UpdateVehicle is the
                // one stored after that call.
                var veh = _fleetRepo.GetVehicleById(mission.VehicleId.Value);
                if (veh != null)
                {
                    // Set regardless of the vehicle's previous status.
                    veh.Status = "DISPONIBLE";
                    _fleetRepo.UpdateVehicle(veh);
                }
            }

            // 4. Mise à jour chauffeur (Statut ACTIF/DISPONIBLE)
            if (mission.DriverId.HasValue)
            {
                var driv = _fleetRepo.GetDriverById(mission.DriverId.Value);
                if (driv != null)
                {
                    // Set regardless of the driver's previous status.
                    driv.Status = "ACTIF";
                    _fleetRepo.UpdateDriver(driv);
                }
            }

            // 5. Audit Log
            _fleetRepo.InsertAuditLog(new FleetAuditLog
            {
                TenantId = tenantId,
                EntityType = "MISSION",
                EntityId = missionId,
                EntityReference = mission.MissionNumber,
                Action = "CLOTURE_MISSION",
                Description = $"Mission clôturée à {returnMileage:N0} km ({mission.ActualDistanceKm:N0} km parcourus). Dépenses auto-générées: {totalRouteExpenses:N2} DT.",
                PerformedBy = user
            });

            // The total is formatted with two decimals; the count is the number of entries passed
            // in.
            return (true, $"Mission {mission.MissionNumber} clôturée avec succès. {routeExpenses.Count} dépense(s) générée(s) ({totalRouteExpenses:N2} DT).");
        }

        // -------------------------------------------------------------------------
        // GED INTELLIGENTE & OCR PRO
        // -------------------------------------------------------------------------

        public FleetDocument AnalyzeAndDetectDocument(string fileName, string textContent = null, decimal? manualAmount = null)
        {
            // Guesses a document's type, supplier, plate and dates from the file name joined with
            // any text, in lower case. Each type branch sets its own confidence: insurance 85,
            // inspection 90, registration card 90, fuel ticket 85, garage invoice 80, lease 75,
            // anything else 50. Nothing is read from disk and nothing is saved; the caller
            // receives an unsaved document to review. For example, "ct_scan.pdf" with no text is
            // classed as Visite technique with confidence 90.
            var doc = new FleetDocument();
            doc.AttachmentPath = fileName;
            doc.ConfidenceScore = 70;

            // 1. Classification par contenu (si texte présent) ou nom de fichier
            var combinedText = (fileName + " " + (textContent ?? "")).ToLowerInvariant();

            // The branches are tested in this order and the first match wins. The "carte" key
            // ignores "carte grise", so such a name reaches the Carte grise branch. Matching uses
            // plain substrings, so short keys can also
            // match inside other words.
            if (combinedText.Contains("assurance") || combinedText.Contains("star") || combinedText.Contains("comar") || (combinedText.Contains("carte") && !combinedText.Contains("carte grise")) || combinedText.Contains("gat") || combinedText.Contains("maghrebia"))
            {
                // DetectedType and DocumentType carry the same label here; in the garage and lease
                // branches they differ.
                doc.DetectedType = "Assurance";
                doc.DocumentType = "Assurance";
                doc.ConfidenceScore = 85;
            }
            else if (combinedText.Contains("visite") || combinedText.Contains("technique") || combinedText.Contains("ct") || combinedText.Contains("attt"))
            {
                doc.DetectedType = "Visite technique";
                doc.DocumentType = "Visite technique";
                doc.ConfidenceScore = 90;
            }
            else if (combinedText.Contains("carte grise") || combinedText.Contains("immatriculation") || combinedText.Contains("certificat"))
            {
                doc.DetectedType = "Carte grise";
                doc.DocumentType = "Carte grise";
                doc.ConfidenceScore = 90;
            }
            else if (combinedText.Contains("carburant") || combinedText.Contains("total") || combinedText.Contains("shell") || combinedText.Contains("agil") || combinedText.Contains("ola") || combinedText.Contains("plein"))
            {
                doc.DetectedType = "Ticket carburant";
                doc.DocumentType = "Ticket carburant";
                doc.ConfidenceScore = 85;
            }
            else if (combinedText.Contains("vidange") || combinedText.Contains("entretien") || combinedText.Contains("reparation") || combinedText.Contains("garage") || combinedText.Contains("facture"))
            {
                doc.DetectedType = "Facture garage / Entretien";
                doc.DocumentType = "Facture garage";
                doc.ConfidenceScore = 80;
            }
            else if (combinedText.Contains("leasing") || combinedText.Contains("location") || combinedText.Contains("contrat"))
            {
                doc.DetectedType = "Contrat leasing";
                doc.DocumentType = "Contrat";
                doc.ConfidenceScore = 75;
            }
            else
            {
                doc.DetectedType = "Autre document";
                doc.DocumentType = "Autre";
                doc.ConfidenceScore = 50;
            }

            // 2. Extraction Fournisseur
            if (combinedText.Contains("shell")) doc.DetectedSupplier = "Shell Tunisie";
            else if (combinedText.Contains("total")) doc.DetectedSupplier = "TotalEnergies";
            else if (combinedText.Contains("agil")) doc.DetectedSupplier = "SNDP Agil";
            else if (combinedText.Contains("ola")) doc.DetectedSupplier = "Ola Energy";
            else if (combinedText.Contains("star")) doc.DetectedSupplier = "STAR Assurances";
            else if (combinedText.Contains("comar")) doc.DetectedSupplier = "COMAR Assurances";
            else if (combinedText.Contains("carte") && !combinedText.Contains("carte grise")) doc.DetectedSupplier = "CARTE Assurances";
            // The supplier chain is separate from the type chain above, so supplier and type can
            // come from different keywords. When nothing matches, DetectedSupplier keeps its
            // initial value and SupplierName copies it.
            doc.SupplierName = doc.DetectedSupplier;

            // 3. Extraction Matricule (format tunisien : chiffres + TU + chiffres)
            var plateMatch = System.Text.RegularExpressions.Regex.Match(combinedText, @"\b(\d{2,4})\s*(tu|تونس)?\s*(\d{2,4})\b");
            // Looks for two runs of two to four digits, with an optional separator token from the
            // pattern's alternation between them. The first match anywhere in the file name or
            // text wins. Example: "123 tu 4567" becomes "123 TU 4567"; the separator group itself
            // is never read.
            if (plateMatch.Success)
            {
                doc.DetectedPlate = plateMatch.Groups[1].Value + " TU " + plateMatch.Groups[3].Value;
                doc.VehicleRegistration = doc.DetectedPlate;
            }

            // 4. Montant
            if (manualAmount.HasValue && manualAmount.Value > 0)
            {
                // The amount comes only from the manual value, and only when it is positive;
                // nothing is extracted from the text.
                doc.DetectedAmount = manualAmount.Value;
            }

            // 5. Numéro et Dates
            doc.DocumentNumber = $"DOC-{DateTime.UtcNow:yyyyMMdd}-{new Random().Next(100, 999)}";
            // The number is today's UTC date plus a random value from 100 to 998, since the upper
            // bound is exclusive, so two calls on the same day can produce the same number.
            doc.IssueDate = DateTime.UtcNow;
            // Expiry counts from now, not from any date in the document: one year for Assurance,
            // six months for every other type.
            doc.ExpiryDate = doc.DocumentType == "Assurance" ? DateTime.UtcNow.AddYears(1) : DateTime.UtcNow.AddMonths(6);

            return doc;
        }

        public List<FleetDocument> SearchDocumentsSmart(Guid tenantId, string query, string docType = null, bool? expiringSoon = null) =>
            _fleetRepo.SearchDocumentsSmart(tenantId, query, docType, expiringSoon);
    }
}
