/*
 * Defines string constants for fleet vehicles, drivers, missions, maintenance and tires. Vehicle
 * types, mission types and tire positions hold readable French labels with spaces and accents,
 * while the status classes and the maintenance-type class hold upper snake case codes. Several
 * values repeat across classes, so a value on its own does not show which class it came from.
 */
namespace BravoLia.Core.Models;

public static class FleetVehicleType
{
    /// <summary>
    /// These values are display text, not codes: SemiRemorque holds "Semi-remorque" and
    /// Frigorifique holds "Véhicule frigorifique". Autre has the same value as
    /// FleetMissionType.Autre.
    /// </summary>
    public const string Voiture = "Voiture";
    public const string Fourgonnette = "Fourgonnette";
    public const string Camionnette = "Camionnette";
    public const string Utilitaire = "Utilitaire";
    public const string Camion = "Camion";
    public const string SemiRemorque = "Semi-remorque";
    public const string Moto = "Moto";
    public const string Scooter = "Scooter";
    public const string Frigorifique = "Véhicule frigorifique";
    public const string Autre = "Autre";
}

public static class FleetVehicleStatus
{
    public const string Disponible = "DISPONIBLE";
    /// <summary>
    /// EnMission holds "EN_MISSION", the same text as FleetDriverStatus.EnMission, and Archive
    /// matches FleetTireStatus.Archive.
    /// </summary>
    public const string EnMission = "EN_MISSION";
    public const string Maintenance = "MAINTENANCE";
    public const string Immobilise = "IMMOBILISE";
    public const string HorsService = "HORS_SERVICE";
    public const string Vendu = "VENDU";
    public const string Archive = "ARCHIVE";
}

public static class FleetDriverStatus
{
    public const string Actif = "ACTIF";
    public const string EnMission = "EN_MISSION";
    public const string Conge = "EN_CONGE";
    /// <summary>
    /// The name Conge differs from its value, "EN_CONGE".
    /// </summary>
    public const string Maladie = "MALADIE";
    public const string Suspendu = "SUSPENDU";
    public const string Inactif = "INACTIF";
}

public static class FleetMissionType
{
    public const string LivraisonClient = "Livraison client";
    public const string CollecteFournisseur = "Collecte fournisseur";
    public const string TransfertInterDepots = "Transfert inter-dépôts";
    public const string TransfertPos = "Transfert POS";
    public const string RetourMarchandise = "Retour marchandise";
    public const string InterventionTechnique = "Intervention technique";
    public const string DeplacementInterne = "Déplacement interne";
    public const string CourseAdministrative = "Course administrative";
    public const string MissionCommerciale = "Mission commerciale";
    public const string Autre = "Autre";
}

public static class FleetMissionStatus
{
    public const string Brouillon = "BROUILLON";
    /// <summary>
    /// Planifiee, Terminee and Annulee hold the same text as the matching FleetMaintenanceStatus
    /// constants: "PLANIFIEE", "TERMINEE" and "ANNULEE".
    /// </summary>
    public const string Planifiee = "PLANIFIEE";
    public const string Affectee = "AFFECTEE";
    public const string VehiculePret = "VEHICULE_PRET";
    public const string Depart = "DEPART";
    public const string EnRoute = "EN_ROUTE";
    public const string Arrivee = "ARRIVEE";
    public const string LivraisonEnCours = "LIVRAISON_EN_COURS";
    public const string LivraisonEffectuee = "LIVRAISON_EFFECTUEE";
    public const string RetourDepot = "RETOUR_DEPOT";
    public const string Terminee = "TERMINEE";
    public const string Annulee = "ANNULEE";
    public const string Echec = "ECHEC";
    public const string Reportee = "REPORTEE";
    public const string Incident = "INCIDENT";
}

public static class FleetMaintenanceType
{
    /// <summary>
    /// Only two maintenance kinds exist here; the stages of a maintenance job are listed in
    /// FleetMaintenanceStatus.
    /// </summary>
    public const string Preventive = "PREVENTIVE";
    public const string Corrective = "CORRECTIVE";
}

public static class FleetMaintenanceStatus
{
    public const string Planifiee = "PLANIFIEE";
    public const string Declaree = "DECLAREE";
    public const string Diagnostic = "DIAGNOSTIC";
    public const string EnReparation = "EN_REPARATION";
    public const string EnAttentePiece = "EN_ATTENTE_PIECE";
    public const string Terminee = "TERMINEE";
    public const string Validee = "VALIDEE";
    public const string Annulee = "ANNULEE";
}

public static class FleetTireStatus
{
    public const string EnService = "EN_SERVICE";
    public const string Rechange = "RECHANGE";
    public const string Permute = "PERMUTE";
    public const string Rebut = "REBUT";
    public const string Archive = "ARCHIVE";
}

/// <summary>
/// Two names map to each right-hand position. AvantDroit and AvantDroite both hold "Avant droite",
/// and ArriereDroit and ArriereDroite both hold "Arrière droite". Either name gives the same value,
/// so a stored value cannot show which name set it.
/// </summary>
public static class FleetTirePosition
{
    public const string AvantGauche = "Avant gauche";
    public const string AvantDroit = "Avant droite";
    public const string AvantDroite = "Avant droite";
    public const string ArriereGauche = "Arrière gauche";
    public const string ArriereDroit = "Arrière droite";
    public const string ArriereDroite = "Arrière droite";
    public const string RoueSecours = "Roue secours";
}
