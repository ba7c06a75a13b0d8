using System;

namespace BravoLia.Core.Models
{
    /// <summary>
    /// Per-tenant mapping from posting roles to general-ledger account numbers. The values are
    /// stored as strings so that sub-accounts such as 411001 keep their digits exactly as written.
    /// </summary>
    public class AccountingMappingConfig
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        
        // Numéros de comptes du Plan Comptable Général (PCG Tunisien)
        public string SalesAccount { get; set; } = "707"; // Ventes de marchandises
        public string SalesServiceAccount { get; set; } = "706"; // Ventes de services
        public string VatCollectedAccount { get; set; } = "4366"; // TVA facturée
        public string PurchaseAccount { get; set; } = "607"; // Achats de marchandises
        public string VatDeductibleAccount { get; set; } = "4367"; // TVA récupérable
        public string CashAccount { get; set; } = "531"; // Caisse
        public string BankAccount { get; set; } = "512"; // Banque
        public string CustomerAccount { get; set; } = "411"; // Clients
        public string SupplierAccount { get; set; } = "401"; // Fournisseurs
        /// <summary>
        /// A single account is used for both the 1% and the 3% withholding rates.
        /// </summary>
        public string WithholdingTaxAccount { get; set; } = "432"; // Retenue à la source 1%/3%
        public string StampTaxAccount { get; set; } = "4368"; // Droit de timbre
        
        public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// One accounting line, meaning a single debit or credit posting against one account. The lines
    /// that share a DocumentNumber make up the full entry.
    /// </summary>
    public class AccountingJournalEntry
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        
        public string JournalCode { get; set; } = "VT"; // VT (Vente), AC (Achat), BQ (Banque), CA (Caisse), EN (Encaissement), DF (Dettes Fournisseurs)
        public DateTime EntryDate { get; set; } = DateTime.UtcNow;
        
        public string DocumentType { get; set; } = "INVOICE"; // INVOICE, CREDIT_NOTE, SUPPLIER_INVOICE, RECEIPT, PAYMENT
        public string DocumentNumber { get; set; } = string.Empty; // Ref facture ou paiement
        
        public string AccountNumber { get; set; } = string.Empty; // PCG (ex: 411001)
        public string AccountName { get; set; } = string.Empty; // Libellé compte (ex: Client)
        public string Label { get; set; } = string.Empty; // Libellé de l'écriture
        
        /// <summary>
        /// Normally only one of Debit or Credit is non-zero on a line. The debits and credits of
        /// one document should balance across its lines.
        /// </summary>
        public decimal Debit { get; set; }
        public decimal Credit { get; set; }
        
        public string? Reference { get; set; } // ref tiers
        /// <summary>
        /// New lines start out already validated unless set otherwise.
        /// </summary>
        public bool IsValidated { get; set; } = true;
        public DateTime CreatedAt { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Withholding-tax certificate that ties a withheld amount to an invoice and a third party.
    /// </summary>
    public class WithholdingTaxCertificateModel
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public Guid TenantId { get; set; }
        public Guid StoreId { get; set; }
        
        public string CertificateNumber { get; set; } = string.Empty; // CRS-2026-0001
        public DateTime Date { get; set; } = DateTime.UtcNow;
        
        public string Direction { get; set; } = "SUPPLIER"; // SUPPLIER (retenue sur achat), CLIENT (retenue subie sur vente)
        public string ThirdPartyName { get; set; } = string.Empty;
        public string ThirdPartyTaxId { get; set; } = string.Empty;
        public string ThirdPartyAddress { get; set; } = string.Empty;
        
        public string DocumentNumber { get; set; } = string.Empty; // Facture liée
        /// <summary>
        /// All amounts are stored as given; none is computed here. The expected relation is
        /// WithheldAmount = BaseAmount × RatePercent / 100 and NetAmount = the amount payable minus
        /// WithheldAmount. For example, a base of 1000 at 1% gives 10 withheld.
        /// </summary>
        public decimal BaseAmount { get; set; } // Montant HT
        /// <summary>
        /// RatePercent is a percentage: 1 means 1%, not 0.01.
        /// </summary>
        public decimal RatePercent { get; set; } // 1% ou 3%
        public decimal WithheldAmount { get; set; } // Retenue
        public decimal NetAmount { get; set; } // Net à payer
        
        public string LegalReference { get; set; } = "Art. 52 Code IRPP et IS (Tunisie)";
        public string Status { get; set; } = "DÉLIVRÉE";
        public string Notes { get; set; } = string.Empty;
    }
}
