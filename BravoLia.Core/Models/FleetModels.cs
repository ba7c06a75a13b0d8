/*
 * Plain data classes for a multi-tenant fleet domain: vehicles and their odometer history,
 * drivers, missions with ordered stops, fuel fills, maintenance jobs, tires, documents, an
 * aggregate cost report, and connected terminals. Records point to each other by Guid ids such as
 * VehicleId, DriverId and MissionId, and also carry copied names and registrations for display.
 * Read-only properties compute labels, urgency, wear and expiry from stored fields and the current
 * UTC date. Some of them read a helper field that the caller must fill first:
 * FleetMaintenance.CurrentVehicleMileage and FleetTire.CurrentOdometer both default to 0. Status
 * and type fields are free strings matched by exact comparison, with their known codes listed
 * inline.
 */
using System;
using System.Collections.Generic;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Vehicle master record scoped by TenantId. Its string fields hold codes from the inline
    /// lists, but nothing here checks that a value belongs to its list.
    /// </summary>
    public class FleetVehicle
    {
        /// <summary>
        /// Each construction draws a fresh Guid, so a new instance has a unique Id without any
        /// setup; assigning Id afterwards replaces it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        // Identification
        public string InternalCode { get; set; } = string.Empty; // 0124
        public string RegistrationNumber { get; set; } = string.Empty; // 2137 TUN 45
        public string Brand { get; set; } = string.Empty; // Mercedes
        public string Model { get; set; } = string.Empty; // Vito
        public string Version { get; set; } = string.Empty;
        /// <summary>
        /// Evaluated per instance at construction, so the default is the UTC year at the moment the
        /// object is created.
        /// </summary>
        public int Year { get; set; } = DateTime.UtcNow.Year;
        public DateTime? FirstRegistrationDate { get; set; }
        public string VehicleType { get; set; } = "Utilitaire"; // Voiture, Utilitaire, Camion, Engin, Moto
        public string Category { get; set; } = "Léger"; // Léger, Lourd
        public string Color { get; set; } = "Blanc";
        public string Vin { get; set; } = string.Empty;
        public string EngineNumber { get; set; } = string.Empty;

        // Origine & Localisation & Affectation
        public string AcquisitionMode { get; set; } = "Achat"; // Achat, Location, Leasing, Crédit-bail, Don, Autre
        public DateTime? AcquisitionDate { get; set; }
        public string Owner { get; set; } = "Entreprise"; // Entreprise, Leasing, Location, Loueur
        public Guid? StoreId { get; set; } // Magasin rattaché
        public Guid? WarehouseId { get; set; } // Dépôt rattaché
        public string? Department { get; set; } // Livraison, Commercial, SAV, Cuisine, Technique, Chauffeur, Technicien, Intérimaire
        public decimal PurchasePrice { get; set; }
        public decimal CurrentEstimatedValue { get; set; }
        public Guid? AssignedDriverId { get; set; }
        public string? AssignedDriverName { get; set; }

        // État & Santé
        public string Status { get; set; } = "DISPONIBLE"; // Available, In_mission, In_maintenance, Immobilized, Accident, Sold, Scrapped
        public string GeneralCondition { get; set; } = "Bon"; // Excellent, Bon, Moyen, Mauvais
        public string MechanicalCondition { get; set; } = "Bon";
        public string BodyworkCondition { get; set; } = "Bon";
        public string TiresCondition { get; set; } = "Bon";
        public string? PhotoPath { get; set; }
        public string? PhotosJson { get; set; }
        public decimal CurrentMileage { get; set; }
        public decimal EngineHours { get; set; }
        /// <summary>
        /// HealthScore and ScoreCategory are two independent stored values, and nothing here
        /// recomputes the category when the score changes.
        /// </summary>
        public int HealthScore { get; set; } = 85;
        public string ScoreCategory { get; set; } = "BON"; // EXCELLENT, BON, MOYEN, CRITIQUE
        public string? Notes { get; set; }

        // Cuisine & Froid
        public decimal MaxPayloadKg { get; set; } = 1000;
        public decimal UsefulVolumeM3 { get; set; } = 6.0m;
        public int SeatsCount { get; set; } = 2;
        public decimal? MinTemperature { get; set; }
        public decimal? MaxTemperature { get; set; }

        // Carburant
        public string FuelType { get; set; } = "Gasoil"; // Essence, Gasoil, Électrique, Hybride, GPL, Gaz
        public decimal TankCapacityLiters { get; set; } = 70;
        public decimal TheoreticalConsumption { get; set; } = 8.5m; // L/100 km

        // Documents & Conformité
        public DateTime? InsuranceExpiryDate { get; set; }
        public DateTime? TechnicalInspectionExpiryDate { get; set; }

        // Maintenance prévisionnelle
        public DateTime? NextScheduledMaintenanceDate { get; set; }
        public decimal? NextScheduledMaintenanceMileage { get; set; }

        /// <summary>
        /// IsActive, ArchivedAt and ArchiveReason are set separately, and nothing in this class
        /// keeps them consistent with each other.
        /// </summary>
        public bool IsActive { get; set; } = true;
        public DateTime? ArchivedAt { get; set; }
        public string? ArchiveReason { get; set; } // VENDU, MISE_FEU, LOUE, REFORME, EXCLU, PRETE, RETIRE_VENTE, ACCIDENTE_HS, AUTRE
        /// <summary>
        /// Both timestamps are taken in UTC at construction; UpdatedAt is not refreshed by any
        /// setter in this class.
        /// </summary>
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// With InternalCode "0124", RegistrationNumber "2137 TUN 45", Brand "X" and Model "Y",
        /// this gives "0124 - 2137 TUN 45 (X Y)"; empty parts leave their separators in place
        /// because nothing is trimmed.
        /// </summary>
        public string DisplayTitle => $"{InternalCode} - {RegistrationNumber} ({Brand} {Model})";
    }

    /// <summary>
    /// One row per odometer change of the vehicle named by VehicleId, which keeps both the old and
    /// the new reading.
    /// </summary>
    public class FleetVehicleMileageHistory
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid VehicleId { get; set; }
        public decimal PreviousMileage { get; set; }
        public decimal NewMileage { get; set; }
        /// <summary>
        /// Clamped at zero. Previous 12000 and new 12450 give 450, while previous 12000 and new
        /// 11800 give 0 rather than -200, so a downward correction adds no distance.
        /// </summary>
        public decimal DifferenceKm => Math.Max(0, NewMileage - PreviousMileage);
        public DateTime RecordedAt { get; set; } = DateTime.UtcNow;
        public Guid? UserId { get; set; }
        public string? UserName { get; set; }
        public string Source { get; set; } = "MANUEL"; // MANUEL, MISSION, CARBURANT, MAINTENANCE
        public string? Notes { get; set; }
        /// <summary>
        /// The correction flag, its reason and its approver are independent fields, and none of
        /// them is required by this class when IsCorrection is true.
        /// </summary>
        public bool IsCorrection { get; set; }
        public string? CorrectionReason { get; set; }
        public string? AuthorizedBy { get; set; }
    }

    /// <summary>
    /// Driver record scoped by TenantId, with license dates that drive the two expiry flags below.
    /// </summary>
    public class FleetDriver
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        // Identité & Contact
        public string Matricule { get; set; } = string.Empty;
        public string FirstName { get; set; } = string.Empty;
        public string LastName { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public string? Email { get; set; }
        public string? Address { get; set; }
        public DateTime? HireDate { get; set; }
        public string Status { get; set; } = "ACTIF"; // ACTIF, INACTIF, CONGE, ACCIDENTE

        // Permis de conduire
        public string LicenseNumber { get; set; } = string.Empty;
        public string LicenseCategories { get; set; } = "B"; // A, B, C, D, E
        public DateTime? LicenseIssueDate { get; set; }
        public DateTime? LicenseExpiryDate { get; set; }
        public string? Restrictions { get; set; }
        public string? AuthorizedVehicleTypes { get; set; }

        // Affectation
        public Guid? StoreId { get; set; } // Magasin principal ou MULTI
        public Guid? LinkedUserId { get; set; } // Utilisateur associé pour missions
        public string? LinkedUserName { get; set; }
        public string? ManagerName { get; set; }
        public string? Notes { get; set; }

        public bool IsActive { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Trim removes the stray space when one part is empty: FirstName "" and LastName "B" give
        /// "B", and two empty names give "".
        /// </summary>
        public string FullName => $"{FirstName} {LastName}".Trim();
        public string DisplayTitle => $"{Matricule} - {FullName} ({Phone})";
        /// <summary>
        /// Only the calendar dates are compared, against today in UTC. A license expiring today is
        /// not yet expired, and a null expiry date is never expired.
        /// </summary>
        public bool IsLicenseExpired => LicenseExpiryDate.HasValue && LicenseExpiryDate.Value.Date < DateTime.UtcNow.Date;
        /// <summary>
        /// True from today up to 30 days ahead, inclusive at both ends. For example, expiry today
        /// or in 30 days is true, and expiry in 31 days is false. Because this requires a date on
        /// or after today and IsLicenseExpired requires a date before today, the two flags are
        /// never both true.
        /// </summary>
        public bool IsLicenseExpiringSoon => LicenseExpiryDate.HasValue && LicenseExpiryDate.Value.Date >= DateTime.UtcNow.Date && (LicenseExpiryDate.Value.Date - DateTime.UtcNow.Date).TotalDays <= 30;
    }

    /// <summary>
    /// Mission header scoped by TenantId; its stops are held in Stops and each stop points back
    /// through MissionId.
    /// </summary>
    public class FleetMission
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public string MissionNumber { get; set; } = string.Empty; // MSN-2026-00124

        /// <summary>
        /// MissionDate defaults to UTC midnight of the creation day, while ScheduledDeparture keeps
        /// the full UTC time of creation.
        /// </summary>
        public DateTime MissionDate { get; set; } = DateTime.UtcNow.Date;
        public DateTime ScheduledDeparture { get; set; } = DateTime.UtcNow;
        public DateTime? ScheduledReturn { get; set; }
        public DateTime? ActualDeparture { get; set; }
        public DateTime? ActualReturn { get; set; }

        public string DepartureLocation { get; set; } = "Dépôt Central";
        public Guid? DepartureStoreId { get; set; }
        public string Destination { get; set; } = string.Empty;

        public Guid? VehicleId { get; set; }
        public string? VehicleRegistration { get; set; }

        public Guid? DriverId { get; set; }
        public string? DriverName { get; set; }
        public Guid? SecondDriverId { get; set; }
        public string? SecondDriverName { get; set; }

        public string MissionType { get; set; } = "Livraison client"; // Livraison client, Prise client, Installation chantier, Dépôt banque, Maintenance urgente, Casse SAV, Chantier froid, Mission administrative, Transfert Matériel
        public string Status { get; set; } = "PLANIFIEE"; // Planifiée, En_préparation, En_attente_chargement, En_route, Arrivé, En_livraison, Livré, Retour_en_route, Terminée, Annulée, Reportée, Échec_livraison
        public string Priority { get; set; } = "Normale"; // Normale, Urgente, Critique
        public string CounterpartType { get; set; } = "Client"; // Client, Fournisseur, Dépôt, Banque, Administration, Autre

        public decimal EstimatedDistanceKm { get; set; }
        /// <summary>
        /// ActualDistanceKm is stored on its own and is not derived here from StartMileage and
        /// EndMileage.
        /// </summary>
        public decimal ActualDistanceKm { get; set; }
        public decimal StartMileage { get; set; }
        public decimal EndMileage { get; set; }
        public string? Notes { get; set; }

        // === CO-DIRECTION : Contreparties, Programmation et Documents ===
        public Guid? CounterpartId { get; set; } // ID du Client/Fournisseur/Dépôt/Banque
        public string? CounterpartName { get; set; }
        public string? MissionPurpose { get; set; } // Objectifs de la mission (ex: Livraison Expédition EXP-191...)
        public bool AutoExpensesGenerated { get; set; }

        public string MissionCategory { get; set; } = "PROGRAMMEE"; // PROGRAMMEE, NON_PROGRAMMEE
        /// <summary>
        /// This is an exact, case-sensitive match, so any value other than "PROGRAMMEE", including
        /// "NON_PROGRAMMEE" or a differently cased spelling, counts as not programmed.
        /// </summary>
        public bool IsProgrammed => MissionCategory == "PROGRAMMEE";

        public DateTime? PeriodStartDate { get; set; } // Date Début période (pour NON_PROGRAMMEE)
        public DateTime? PeriodEndDate { get; set; } // Date Fin période (pour NON_PROGRAMMEE)

        public string? LinkedDocumentType { get; set; } // BON_LIVRAISON, BON_SORTIE
        public string? LinkedDocumentNumber { get; set; } // ===BL/BS
        public Guid? LinkedDocumentId { get; set; }

        /// <summary>
        /// The badge text and its background colour are both chosen by IsProgrammed, so they always
        /// switch together.
        /// </summary>
        public string DisplayCategoryBadge => IsProgrammed ? "🎯 Programmée (BL)" : "📅 Non programmée (BS)";
        public string DisplayCategoryBg => IsProgrammed ? "#0284C7" : "#D97706";
        /// <summary>
        /// A programmed mission shows its departure date and time. Any other mission shows a date
        /// range, where a missing start falls back to the departure date and a missing end falls
        /// back to departure plus 5 days; for example, a departure on the 3rd with neither period
        /// date gives the 3rd to the 8th. In these format strings, "/" is the culture's date
        /// separator.
        /// </summary>
        public string DisplayPeriod => IsProgrammed
            ? ScheduledDeparture.ToString("dd/MM/yyyy HH:mm")
            : $"Du {(PeriodStartDate?.ToString("dd/MM/yyyy") ?? ScheduledDeparture.ToString("dd/MM/yyyy"))} au {(PeriodEndDate?.ToString("dd/MM/yyyy") ?? ScheduledDeparture.AddDays(5).ToString("dd/MM/yyyy"))}";
        /// <summary>
        /// A blank number shows "BL (Auto)" or "BS (Auto)" according to the category. Otherwise the
        /// prefix is "BL" for BON_LIVRAISON, "BS" for any other non-empty type, and "Doc" when the
        /// type is empty or null. For example, type BON_SORTIE with number "X-12" gives "BS: X-12".
        /// </summary>
        public string DisplayLinkedDoc => string.IsNullOrWhiteSpace(LinkedDocumentNumber) ? (IsProgrammed ? "BL (Auto)" : "BS (Auto)") : $"{(!string.IsNullOrEmpty(LinkedDocumentType) ? (LinkedDocumentType == "BON_LIVRAISON" ? "BL" : "BS") : "Doc")}: {LinkedDocumentNumber}";

        /// <summary>
        /// Starts as an empty list, so a new mission never has null Stops. StopsCount and
        /// CompletedStopsCount are stored separately and are not counted from this list.
        /// </summary>
        public System.Collections.Generic.List<FleetMissionStop> Stops { get; set; } = new();
        public decimal TransportRevenue { get; set; }
        public decimal EstimatedCost { get; set; }
        public decimal ActualCost { get; set; }
        /// <summary>
        /// Uses ActualCost and not EstimatedCost: revenue 500 with actual cost 620 gives a margin
        /// of -120.
        /// </summary>
        public decimal Margin => TransportRevenue - ActualCost;
        public int StopsCount { get; set; }
        public int CompletedStopsCount { get; set; }

        public Guid? UserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// One delivery point of a mission, linked through MissionId, with its place in the route given
    /// by StopOrder starting at 1.
    /// </summary>
    public class FleetMissionStop
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid MissionId { get; set; }
        public int StopOrder { get; set; } = 1;

        public Guid? CustomerId { get; set; }
        public Guid? OrderId { get; set; } // Bon de commande associé
        public string? OrderNumber { get; set; } // Référence BC, ex: CMD-2026-00124
        public Guid? DeliveryId { get; set; } // Bon de livraison associé
        public string? DeliveryNumber { get; set; } // Référence BL, ex: BL-2026-00124
        public Guid? InvoiceId { get; set; } // Facture associée
        public string? InvoiceNumber { get; set; } // Référence FA, ex: FA-2026-00124
        public decimal StopAmount { get; set; }             public string CustomerName { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Phone { get; set; } = string.Empty;
        public int PackagesCount { get; set; } = 1;

        public DateTime? ScheduledTime { get; set; }
        public DateTime? ActualTime { get; set; }
        public string? RecipientName { get; set; } // Nom du réceptionnaire
        public string? SignatureData { get; set; } // Base64 capturée au retour sur PDA/borne
        public string? PhotoPath { get; set; } // Photo preuve de passage ou colis déposé
        public string? QrCode { get; set; }

        /// <summary>
        /// The default code "EN_ATTENTE" is an upper-case form, while the inline list gives
        /// mixed-case names.
        /// </summary>
        public string Status { get; set; } = "EN_ATTENTE"; // En_attente, En_route, Livré, Absent, Refusé, Avarié, Reporté
        /// <summary>
        /// Delivered and rejected quantities are stored independently, and no total or check ties
        /// them to PackagesCount.
        /// </summary>
        public decimal DeliveredQuantity { get; set; }
        public decimal RejectedQuantity { get; set; }
        public string? RejectionReason { get; set; }
        public string? CustomerReserve { get; set; } // Réserve émise sur BL
        public string? Notes { get; set; }
    }

    /// <summary>
    /// One fuel fill for a vehicle, optionally tied to a driver and a mission, with its payment,
    /// supplier and anomaly details.
    /// </summary>
    public class FleetFuelTransaction
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;
        public Guid? DriverId { get; set; }
        public string? DriverName { get; set; }
        public Guid? MissionId { get; set; }
        public string? MissionNumber { get; set; }

        public string StationName { get; set; } = string.Empty;
        public DateTime TransactionDate { get; set; } = DateTime.UtcNow;
        public decimal QuantityLiters { get; set; }
        public decimal PricePerLiter { get; set; }
        /// <summary>
        /// TotalAmount is stored as given and is not computed here from QuantityLiters times
        /// PricePerLiter.
        /// </summary>
        public decimal TotalAmount { get; set; }
        public string FuelType { get; set; } = "Gasoil"; // Essence, Gasoil, Électrique, GPL, Hybride

        public decimal MileageAtFill { get; set; }
        public decimal PreviousMileage { get; set; }
        /// <summary>
        /// This is stored as a value, uses the same L/100 km unit as the vehicle's
        /// TheoreticalConsumption, and is not computed in this class.
        /// </summary>
        public decimal ConsumptionLitersPer100Km { get; set; }

        public string PaymentMethod { get; set; } = "Espèces"; // Espèces, Carte, BankIn
        public Guid? CashMovementId { get; set; } // Lien avec le POS Comptabilité

        // Traçabilité Achat & Services Annexes
        public Guid? SupplierId { get; set; }
        public string? SupplierName { get; set; }
        public string? SupplierInvoiceNumber { get; set; }
        public string? ReceiptInvoiceNumber { get; set; } // N° Point de vente / Facture Tiers

        public string? AttachmentPath { get; set; } // Chemin Image / Scan / PDF de Facture Associée
        public bool IsAnomaly { get; set; }
        /// <summary>
        /// Read-only alias that returns IsAnomaly unchanged.
        /// </summary>
        public bool HasAnomaly => IsAnomaly;
        public string? AnomalyReason { get; set; } // Ex: Baisse PDV vs Quantité, Facture déjà reçue, etc.

        public string? Notes { get; set; }
        public Guid? UserId { get; set; }

        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Maintenance job for one vehicle. Its urgency is computed from target mileage and target date
    /// against CurrentVehicleMileage and today in UTC.
    /// </summary>
    public class FleetMaintenance
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;

        public string MaintenanceType { get; set; } = "PREVENTIVE"; // PREVENTIVE, CORRECTIVE, INSPECTION
        public string Category { get; set; } = "Vidange"; // 30+ catégories Premium métier
        /// <summary>
        /// TriggerType is only stored; the urgency properties below always look at both distance
        /// and days, whatever this value is.
        /// </summary>
        public string TriggerType { get; set; } = "Kilométrage"; // Kilométrage, Date, Heures, Les_deux, Manuel

        public DateTime? ScheduledDate { get; set; }
        public DateTime? CompletedDate { get; set; }
        public decimal? ScheduledMileage { get; set; }
        public decimal? CompletedMileage { get; set; }

        public decimal? IntervalKm { get; set; }
        public int? IntervalMonths { get; set; }

        public DateTime? LastServiceDate { get; set; }
        public decimal? LastServiceMileage { get; set; }

        public DateTime? TargetDueDate { get; set; }
        public decimal? TargetDueMileage { get; set; }

        public string Description { get; set; } = string.Empty;
        public string? FailureDescription { get; set; }

        public Guid? GarageSupplierId { get; set; }
        public string? GarageName { get; set; }
        public string? RepairOrderNumber { get; set; }

        public decimal PartsCost { get; set; }
        public decimal LaborCost { get; set; }
        /// <summary>
        /// Computed on each read, so it always reflects the current parts and labour figures.
        /// </summary>
        public decimal TotalCost => PartsCost + LaborCost;
        public int DowntimeDays { get; set; }

        public string Status { get; set; } = "PLANIFIEE"; // PLANIFIEE, EN_ATTENTE, EN_COURS, TERMINEE, ANNULEE
        public Guid? SupplierInvoiceId { get; set; }         public string? InvoiceNumber { get; set; }
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Mapping JSON string des pièces rechangées renouvelées
        public string PiecesUsedJson { get; set; } = "[]";

        // Calculated properties for UI
        public decimal CurrentVehicleMileage { get; set; }
        /// <summary>
        /// Uses TargetDueMileage first, then ScheduledMileage, and otherwise returns 99999 to mean
        /// there is no distance target. For example, a target of 60000 with CurrentVehicleMileage
        /// 59600 gives 400, and the result is negative once the target is passed. If
        /// CurrentVehicleMileage is left at 0, the result is the whole target.
        /// </summary>
        public decimal RemainingKm => TargetDueMileage.HasValue ? (TargetDueMileage.Value - CurrentVehicleMileage) : (ScheduledMileage.HasValue ? ScheduledMileage.Value - CurrentVehicleMileage : 99999m);
        /// <summary>
        /// Same precedence for dates, TargetDueDate then ScheduledDate, using whole UTC calendar
        /// days. A date 12 days ahead gives 12 and yesterday gives -1; when neither date is set,
        /// the result is the sentinel 9999.
        /// </summary>
        public int RemainingDays => TargetDueDate.HasValue ? (int)(TargetDueDate.Value.Date - DateTime.UtcNow.Date).TotalDays : (ScheduledDate.HasValue ? (int)(ScheduledDate.Value.Date - DateTime.UtcNow.Date).TotalDays : 9999);

        /// <summary>
        /// The first matching tier wins, and either distance or days alone can raise the level. For
        /// example, 400 km with 45 days gives URGENT, 3000 km with 20 days gives SURVEILLER, 0 km
        /// gives CRITIQUE, and a job with no targets, so 99999 km and 9999 days, gives NORMAL.
        /// </summary>
        public string UrgencyLevel => (RemainingKm <= 0 || RemainingDays <= 0) ? "CRITIQUE" :
                                      (RemainingKm <= 500 || RemainingDays <= 7) ? "URGENT" :
                                      (RemainingKm <= 2000 || RemainingDays <= 30) ? "SURVEILLER" : "NORMAL";

        /// <summary>
        /// Any level outside the three named ones, which in practice means NORMAL, falls through to
        /// the up-to-date badge.
        /// </summary>
        public string UrgencyBadge => UrgencyLevel switch
        {
            "CRITIQUE" => "🔴 Échéance Dépassée",
            "URGENT" => "🟠 Urgent (Imminent)",
            "SURVEILLER" => "🟡 À surveiller",
            _ => "🟢 À jour"
        };

        /// <summary>
        /// Follows the same four-way mapping as UrgencyBadge, so the colour and the badge always
        /// agree.
        /// </summary>
        public string UrgencyColor => UrgencyLevel switch
        {
            "CRITIQUE" => "#EF4444",
            "URGENT" => "#F97316",
            "SURVEILLER" => "#F59E0B",
            _ => "#10B981"
        };

        /// <summary>
        /// The sentinels are hidden: distance is shown only below 90000 and days only below 9000. A
        /// job with only a date 12 days ahead gives "Category : Description (Reste:  | 12 jours)".
        /// N0 groups thousands using the current culture.
        /// </summary>
        public string DisplaySummary => $"{Category} : {Description} (Reste: {(RemainingKm < 90000 ? $"{RemainingKm:N0} km" : "")} {(RemainingDays < 9000 ? $"| {RemainingDays} jours" : "")})";
    }

    /// <summary>
    /// One tire fitted to a vehicle. Its wear is computed from mount and dismount mileage, or from
    /// CurrentOdometer, against ExpectedLifespanKm.
    /// </summary>
    public class FleetTire
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid VehicleId { get; set; }
        public string VehicleRegistration { get; set; } = string.Empty;

        public string Reference { get; set; } = string.Empty; // TY-2026-001245
        public string Brand { get; set; } = "Michelin";
        public string Dimension { get; set; } = "205/65 R16";
        public string Position { get; set; } = "Avant gauche";

        /// <summary>
        /// The property is nullable, but a new tire starts with the creation time in UTC as its
        /// mount date.
        /// </summary>
        public DateTime? MountDate { get; set; } = DateTime.UtcNow;
        public decimal MountMileage { get; set; }
        public DateTime? DismountDate { get; set; }
        public decimal? DismountMileage { get; set; }

        public decimal ExpectedLifespanKm { get; set; } = 50000;
        public decimal TreadDepthMm { get; set; } = 8.0m;
        public decimal MinTreadDepthMm { get; set; } = 1.6m;

        public decimal Cost { get; set; }
        public Guid? SupplierId { get; set; }
        public string? SupplierName { get; set; }

        public string Status { get; set; } = "EN_SERVICE"; // EN_SERVICE, REVISION, DEFECTUEUX, REFORME, CHANGE

        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Calculated
        public decimal CurrentOdometer { get; set; }
        /// <summary>
        /// A tire with a dismount reading at or above MountMileage uses that reading: mounted at
        /// 20000 and dismounted at 48000 gives 28000. Otherwise it uses CurrentOdometer clamped at
        /// 0, so it is 0 until the caller sets the odometer, and a dismount reading below the mount
        /// reading also falls back to the odometer.
        /// </summary>
        public decimal CurrentUsageKm => DismountMileage.HasValue && DismountMileage.Value >= MountMileage
            ? DismountMileage.Value - MountMileage
            : Math.Max(0, CurrentOdometer - MountMileage);

        /// <summary>
        /// A zero or negative lifespan returns 0 instead of dividing. Otherwise usage is turned
        /// into a percentage, rounded to one decimal with the default banker's rounding, and capped
        /// at 100. For example, 28000 of 50000 gives 56.0, and 61000 of 50000 gives 122, which is
        /// capped to 100.
        /// </summary>
        public decimal WearPercentage
        {
            get
            {
                if (ExpectedLifespanKm <= 0) return 0;
                var pct = (CurrentUsageKm / ExpectedLifespanKm) * 100;
                return Math.Min(100, Math.Round(pct, 1));
            }
        }

        /// <summary>
        /// Tiers are checked from the top down: 56.0 gives BON, 90 or more is critical, and
        /// anything below 35 counts as new.
        /// </summary>
        public string WearStatus => WearPercentage switch
        {
            >= 90 => "CRITIQUE (À remplacer)",
            >= 75 => "À SURVEILLER",
            >= 35 => "BON",
            _ => "NEUF / TRÈS BON"
        };

        public string DisplayTitle => $"{Brand} {Dimension} - {Position} ({VehicleRegistration})";
        /// <summary>
        /// Clamped so an over-used tire reports 0 km left rather than a negative figure.
        /// </summary>
        public decimal RemainingKmToReplace => Math.Max(0, ExpectedLifespanKm - CurrentUsageKm);
    }

    /// <summary>
    /// Aggregate figures filled in by the caller; only the expense total, margin and cost per
    /// kilometre are computed here.
    /// </summary>
    public class FleetGlobalReport
    {
        /// <summary>
        /// TotalTco is stored on its own and is not part of TotalExpenses below.
        /// </summary>
        public decimal TotalTco { get; set; }
        public decimal TotalFuelCost { get; set; }
        public decimal TotalMaintenanceCost { get; set; }
        public decimal TotalTireCost { get; set; }
        public decimal TotalOtherExpenses { get; set; }
        public decimal TotalRevenue { get; set; }
        public decimal TotalDistanceKm { get; set; }
        public decimal AverageConsumptionL100Km { get; set; }
        public int TotalVehiclesCount { get; set; }
        public int ActiveMissionsCount { get; set; }
        public int PendingMaintenancesCount { get; set; }
        public int ExpiringDocsCount { get; set; }

        /// <summary>
        /// Sums fuel, maintenance, tire and other costs; neither TotalTco nor revenue is included.
        /// </summary>
        public decimal TotalExpenses => TotalFuelCost + TotalMaintenanceCost + TotalTireCost + TotalOtherExpenses;
        public decimal NetMargin => TotalRevenue - TotalExpenses;
        /// <summary>
        /// Zero distance gives 0 instead of dividing. For example, 1234.5 of expenses over 10000 km
        /// is 0.12345, which rounds to 0.123.
        /// </summary>
        public decimal AverageCostPerKm => TotalDistanceKm > 0
            ? Math.Round(TotalExpenses / TotalDistanceKm, 3)
            : 0;
    }

    /// <summary>
    /// Document attached to a vehicle, a driver or neither, with expiry tracking, finance links and
    /// values read by OCR.
    /// </summary>
    public class FleetDocument
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }

        public Guid? VehicleId { get; set; }
        public string? VehicleRegistration { get; set; }
        public Guid? DriverId { get; set; }
        public string? DriverName { get; set; }

        public string DocumentType { get; set; } = "Assurance"; // Assurance, Carte Grise, Visite Technique, Vignette, Permis, Contrat, Devis
        public string DocumentNumber { get; set; } = string.Empty;
        public DateTime? IssueDate { get; set; }
        public DateTime? ExpiryDate { get; set; }

        public string? AttachmentPath { get; set; } // Chemin local du fichier scanné/photo
        /// <summary>
        /// Status is stored only; IsExpired and DaysUntilExpiry are computed from ExpiryDate and do
        /// not update it.
        /// </summary>
        public string Status { get; set; } = "VALIDE"; // VALIDE, EXPIRE, BIENTOT_EXPIRE

        /// <summary>
        /// None of the computed properties in this class reads this field.
        /// </summary>
        public int ReminderDaysBefore { get; set; } = 30; // Alerter 30 jours avant
        public string? Notes { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

        // Liens I-Auto-Mapping (Fournisseurs, Finances, Factures)
        public Guid? SupplierId { get; set; }
        public string? SupplierName { get; set; }              public Guid? ExpenseId { get; set; }
        public Guid? InvoiceId { get; set; }
        public bool IsArchived { get; set; }

        // Champs IA Auto-Mapping Intelligence OCR
        public string? DetectedType { get; set; }
        public string? DetectedSupplier { get; set; }
        public string? DetectedPlate { get; set; }
        public decimal? DetectedAmount { get; set; }
        public DateTime? DetectedDate { get; set; }
        public DateTime? DetectedDueDate { get; set; }
        public string? DetectedDocNumber { get; set; }
        public int ConfidenceScore { get; set; }

        /// <summary>
        /// Compares calendar dates only, so a document expiring today is not yet expired, and one
        /// with no expiry date is never expired.
        /// </summary>
        public bool IsExpired => ExpiryDate.HasValue && ExpiryDate.Value.Date < DateTime.UtcNow.Date;
        /// <summary>
        /// Whole UTC days to expiry: 0 for today, -10 for ten days ago, and 999 when no expiry date
        /// is set.
        /// </summary>
        public int DaysUntilExpiry => ExpiryDate.HasValue ? (int)(ExpiryDate.Value.Date - DateTime.UtcNow.Date).TotalDays : 999;
    }

    /// <summary>
    /// Display model for a connected terminal. Each computed badge and colour depends only on
    /// WorkspaceType or IsOnline.
    /// </summary>
    public class ConnectedTerminalInfo
    {
        public string Code { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Role { get; set; } = string.Empty;
        public string WorkspaceType { get; set; } = "RESTAURANT";
        public string AssignedUser { get; set; } = string.Empty;
        public string IpAddress { get; set; } = string.Empty;
        public bool IsOnline { get; set; } = true;
        /// <summary>
        /// LastSeen is display text rather than a timestamp, so it cannot be compared or sorted as
        /// a time.
        /// </summary>
        public string LastSeen { get; set; } = "À l'instant";
        public string Location { get; set; } = "Salle d'attente";
        /// <summary>
        /// Matching is exact and case-sensitive, so any workspace code that is not listed falls
        /// through to the default badge.
        /// </summary>
        public string WorkspaceBadge => WorkspaceType switch
        {
            "CAFE" => "☕ Espace Café",
            "RESTAURANT" => "🍽️ Espace Restaurant",
            "CUISINE" => "🍳 Cuisine (KDS)",
            "KIOSK" => "📱 Borne Kiosk",
            "FLEET" => "🚚 Espace Flotte",
            "ADMIN" => "🛡️ Back-Office Admin",
            _ => "🏢 CYLAFEN"
        };

        /// <summary>
        /// Follows the same cases as WorkspaceBadge, with a slate colour for unlisted codes.
        /// </summary>
        public string WorkspaceColor => WorkspaceType switch
        {
            "CAFE" => "#D97706",
            "RESTAURANT" => "#10B981",
            "CUISINE" => "#F59E0B",
            "KIOSK" => "#3B82F6",
            "FLEET" => "#8B5CF6",
            "ADMIN" => "#6366F1",
            _ => "#64748B"
        };

        /// <summary>
        /// Chooses between two fixed labels according to IsOnline, which defaults to true.
        /// </summary>
        public string OnlineBadge => IsOnline ? "🟢 EN LIGNE" : "⚪ HORS-LIGNE";
    }
}
