namespace BravoLia.Core.Models;

// ═══════════════════════════════════════════════════════════════════════════
// 1. FICHE PAIEMENT CENTRALISÉE MULTI-MODES (NF525 / ANTI-TRICHE)
// ═══════════════════════════════════════════════════════════════════════════
public class PaymentDetail
{
    public Guid Id { get; set; } = Guid.NewGuid();
    
    /// <summary>
    /// Mode d'encaissement : CASH, CARD, CHEQUE, VIREMENT, TRAITE, CREDIT
    /// </summary>
    public string Method { get; set; } = "CASH"; // CASH, CARD, CHEQUE, VIREMENT, CREDIT
    
    /// <summary>
    /// Amount is the sum due for this line; with cash it may be below AmountReceived, and the
    /// surplus is the change.
    /// </summary>
    public decimal Amount { get; set; }
    public DateTime PaymentDate { get; set; } = DateTime.UtcNow;
    
    /// <summary>
    /// Statut du règlement : RECU, EN_ATTENTE, DEPOSE, ENCAISSE, REJETE, CONFIRME
    /// </summary>
    public string Status { get; set; } = "RECU"; // RECU, EN_ATTENTE, DEPOSE, ENCAISSE, REJETE, CONFIRME
    
    public string? Notes { get; set; }

    // ── Champs Monnaie et Espèces ──
    /// <summary>Montant physiquement encaissé / remis en espèces par le client</summary>
    public decimal? AmountReceived { get; set; }
    
    /// <summary>Monnaie calculée et rendue au client</summary>
    public decimal? ChangeGiven { get; set; }

    // ── Champs Carte Bancaire (TPE Monétique) ──
    public string? CardTerminalId { get; set; }
    public string? CardTerminalName { get; set; }
    public string? TransactionReference { get; set; }
    public string? AuthorizationNumber { get; set; }
    /// <summary>
    /// Free text; nothing here checks it against a fixed list of card schemes.
    /// </summary>
    public string? CardType { get; set; } // VISA, MASTERCARD, E-DINAR

    // ── Champs Chèque (Chèque Bancaire Tunisien) ──
    public string? CheckNumber { get; set; }
    public string? BankName { get; set; }
    public string? DrawerName { get; set; }
    public DateTime? CheckIssuedDate { get; set; }
    public DateTime? CheckDueDate { get; set; }

    // ── Champs Virement Bancaire ──
    public string? WireReference { get; set; }
    public string? EmittingBank { get; set; }
    public DateTime? WireDate { get; set; }
    public DateTime? WireReceivedDate { get; set; }
    public string? Iban { get; set; }

    // ── Champs Traite / Effet de Commerce ──
    public string? BillOfExchangeNumber { get; set; }
    public string? BeneficiaryName { get; set; }
    /// <summary>
    /// Due date for a bill of exchange; cheques use CheckDueDate and credit sales CreditDueDate
    /// instead.
    /// </summary>
    public DateTime? DueDate { get; set; }

    // ── Champs Crédit Client (Vente en Compte B2B) ──
    public decimal? CreditLimitBefore { get; set; }
    public decimal? DebtBefore { get; set; }
    public decimal? DebtAfter { get; set; }
    public DateTime? CreditDueDate { get; set; }
    public string? PaymentTerms { get; set; } // Ex: 30 Jours Net, 15 Jours Net, Comptant

    // ── Calculateurs ──
    /// <summary>Monnaie calculée dynamiquement si espèces reçues durant la session</summary>
    public decimal ComputedChange
    {
        get
        {
            // Change exists only for cash with a known amount received; every other method, or
            // cash with no received amount, yields 0.
            if (Method == "CASH" && AmountReceived.HasValue)
                return Math.Max(0, AmountReceived.Value - Amount);
            return 0;
        }
    }

    /// <summary>Vérifie si le plafond de crédit autorisé est atteint ou dépassé</summary>
    public bool IsOverCreditLimit(decimal limit)
    {
        // Strictly greater, so a debt exactly equal to the limit passes; a missing DebtAfter
        // counts as 0 and non-credit methods always return false.
        return Method == "CREDIT" && (DebtAfter ?? 0) > limit;
    }

    // ── Propriétés d'affichage pour Datagrids et Factures ──
    public string StatusLabel => Status switch
    {
        "RECU" => "Reçu",
        "EN_ATTENTE" => "En attente",
        "DEPOSE" => "Déposé",
        "ENCAISSE" => "Encaissé",
        "REJETE" => "Rejeté",
        "CONFIRME" => "Confirmé",
        _ => Status
    };

    /// <summary>
    /// Unknown codes fall through and display the raw code, so a new method shows up unlabeled
    /// rather than failing.
    /// </summary>
    public string MethodLabel => Method switch
    {
        "CASH" => "Espèces",
        "CARD" => "Carte Bancaire",
        "CHEQUE" => "Chèque",
        "VIREMENT" => "Virement Bancaire",
        "TRAITE" => "Traite",
        "CREDIT" => "Crédit (En Compte)",
        _ => Method
    };
}

// ═══════════════════════════════════════════════════════════════════════════
// 2. TYPES DYNAMIQUES MULTI-TENANTS & MULTI-STORES (TAXES & RÈGLEMENTS)
// ═══════════════════════════════════════════════════════════════════════════

public class TaxRateItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    
    /// <summary>
    /// Code unique de la taxe : TVA_7, TVA_13, TVA_19, EXEMPT, ISOLE_1000, FODEC_1.
    /// </summary>
    public string Code { get; set; } = "TVA_19";
    
    public string Name { get; set; } = "TVA Normale (19%)";
    
    /// <summary>Taux de la taxe en pourcentage (ex: 19.0)</summary>
    public decimal Rate { get; set; } = 19.0m;
    
    /// <summary>
    /// When true, Rate is read as a fixed amount rather than a percentage, so the same field
    /// carries two units.
    /// </summary>
    public bool IsFixedAmount { get; set; } = false; // Si vrai, le taux représente un montant fixe en DT
    public bool IsDefault { get; set; } = false;
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}

public class PaymentMethodItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid TenantId { get; set; }
    
    /// <summary>
    /// Code unique : CASH, CARD, CHEQUE, VIREMENT, TRAITE, CREDIT.
    /// </summary>
    public string Code { get; set; } = "CASH";
    
    public string Name { get; set; } = "Espèces";
    /// <summary>
    /// Cash defaults to opening the drawer; other methods need this turned off explicitly when
    /// created from these defaults.
    /// </summary>
    public bool OpensCashDrawer { get; set; } = true;
    public bool RequiresReference { get; set; } = false;
    public bool IsAllowedInPos { get; set; } = true;      // Disponible en mode POS Caisse
    public bool IsAllowedInCommercial { get; set; } = true; // Disponible en mode Commercial Advance
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
}
