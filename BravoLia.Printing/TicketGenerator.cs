/*
 * Builds fixed-width plain-text documents for a point of sale: customer receipts, X and Z session
 * reports, expense and bank-deposit slips, and kitchen order tickets. Each one is returned as a
 * single string from a StringBuilder. The receipt path resolves a business sector, either from its
 * argument or from a static field set earlier through SetActiveSector. It reduces that sector to a
 * code string, which three switch statements use to choose the title, the header block and the
 * footer notes. The static sector is shared by every caller in the process, so setting it affects
 * every later receipt that passes no sector. The other generators only render fields of the
 * objects they receive, printing amounts with three decimals followed by "DT".
 */
using System;
using System.Text;
using System.Linq;
using BravoLia.Core.Models;

namespace BravoLia.Printing
{
    public class TicketGenerator
    {
        /// <summary>
        /// Process-wide default sector read by GenerateSaleReceipt when no sector argument is
        /// given. It stays null until SetActiveSector is called, and receipts then fall back to the
        /// fast-food code.
        /// </summary>
        private static BusinessSectorDefinition _activeSector;

        /// <summary>
        /// Replaces the shared default for all later receipts that pass no sector; passing null
        /// restores the fallback behaviour described on the field.
        /// </summary>
        public static void SetActiveSector(BusinessSectorDefinition sector)
        {
            _activeSector = sector;
        }

        public static BusinessSectorDefinition GetActiveSector()
        {
            return _activeSector;
        }

        /// <summary>
        /// Because documentTitle has a non-blank default, the sector-based title from
        /// GetSectorReceiptTitle is used only when a caller explicitly passes an empty or
        /// whitespace title.
        /// </summary>
        public static string GenerateSaleReceipt(
            Sale sale, 
            string storeName, 
            string phone, 
            string qrToken = "", 
            string documentTitle = "Ticket de Caisse",
            BusinessSectorDefinition sector = null)
        {
            // An explicit sector argument wins over the shared default, so one receipt can be
            // rendered for another sector without changing the static state.
            var activeSec = sector ?? _activeSector;
            // When no sector resolves, the code still becomes "RESTAURANT_FAST_FOOD", so the
            // header and footer print the fast-food blocks while activeSec stays null. The
            // subtitle line is then skipped and the brand line shows "Standard".
            string sectorCode = activeSec?.Code ?? "RESTAURANT_FAST_FOOD";

            var sb = new StringBuilder();
            // Example: documentTitle " facture " prints "FACTURE", while "" with sector code
            // "HOTEL_HEBERGEMENT" prints "NOTE D'HÔTEL & EXTRAS".
            string headerTitle = string.IsNullOrWhiteSpace(documentTitle) ? GetSectorReceiptTitle(sectorCode) : documentTitle.Trim().ToUpperInvariant();

            sb.AppendLine("========================================");
            // storeName must not be null, since ToUpper is called on it directly; ToUpper also
            // uses the current culture's casing rules.
            sb.AppendLine($"           {storeName.ToUpper()}");
            sb.AppendLine($"         *** {headerTitle} ***");
            // The subtitle line needs both a resolved sector and a non-blank Subtitle. Emoji is
            // inserted as is, so an empty Emoji leaves only the leading spaces.
            if (activeSec != null && !string.IsNullOrWhiteSpace(activeSec.Subtitle))
            {
                sb.AppendLine($"       {activeSec.Emoji} {activeSec.Subtitle.ToUpper()}");
            }
            if (!string.IsNullOrWhiteSpace(phone))
                sb.AppendLine($"             Tél: {phone}");
            sb.AppendLine("========================================");
            
            // 1. Sector-Specific Metadata & Branding
            AppendSectorHeaderMetadata(sb, sale, sectorCode, activeSec);
            sb.AppendLine("----------------------------------------");
            // Column widths of 18 + 4 + 7 + 8 plus three single spaces add up to the 40 characters
            // of the separator lines, and the item rows below use the same widths.
            sb.AppendLine("Désignation           Qté   P.U    Total");
            sb.AppendLine("----------------------------------------");

            foreach (var item in sale.Items)
            {
                // Names longer than 18 characters are cut and shorter ones are right-padded, which
                // keeps the quantity column aligned. For example, a 24-character name keeps only
                // its first 18 characters. A null ProductName throws.
                string name = item.ProductName.Length > 18 ? item.ProductName.Substring(0, 18) : item.ProductName.PadRight(18);
                // "0.##" drops trailing zeros and rounds to two decimals: 2 prints "2", 1.5 prints
                // "1.5" and 0.333 prints "0.33". The decimal separator follows the current culture
                // because no culture is passed.
                string qty = item.Quantity.ToString("0.##").PadLeft(4);
                string up = item.UnitPrice.ToString("0.000").PadLeft(7);
                // PadLeft never truncates, so a total wider than 8 characters pushes the row past
                // the 40-character width.
                string total = item.TotalLine.ToString("0.000").PadLeft(8);
                sb.AppendLine($"{name} {qty} {up} {total}");
            }

            sb.AppendLine("----------------------------------------");
            // The ",23" alignment right-aligns each amount after the 17-character label, so the
            // number ends at column 40 and " DT" follows it.
            sb.AppendLine($"SOUS-TOTAL HT  : {sale.SubTotal,23:0.000} DT");
            // The discount row appears only for a positive discount; zero or negative values omit
            // it, while tax, total, paid and change rows always print.
            if (sale.DiscountTotal > 0)
                sb.AppendLine($"REMISE TOTALE  : {sale.DiscountTotal,23:0.000} DT");
            sb.AppendLine($"TVA TOTALE     : {sale.TaxTotal,23:0.000} DT");
            sb.AppendLine($"TOTAL TTC      : {sale.TotalAmount,23:0.000} DT");
            sb.AppendLine($"MONTANT REÇU   : {sale.PaidAmount,23:0.000} DT");
            sb.AppendLine($"RENDU MONNAIE  : {sale.ChangeAmount,23:0.000} DT");
            sb.AppendLine("----------------------------------------");
            
            sb.AppendLine("Règlements:");
            // One row is printed per payment in the order of the collection, with the method
            // left-aligned in 12 characters and the amount right-aligned in 15.
            foreach (var pay in sale.Payments)
            {
                sb.AppendLine($" - {pay.Method,-12}: {pay.Amount,15:0.000} DT");
            }
            
            // 2. Sector-Specific Contextual Footer
            AppendSectorFooterNotes(sb, sale, sectorCode, activeSec);
            
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("  [ QR CODE DE VÉRIFICATION SÉCURISÉ ]  ");
            sb.AppendLine("    SCANNEZ POUR VÉRIFIER & CASHBACK     ");
            // The reference line needs a non-empty token. With the default "", only the two fixed
            // verification banner lines print.
            if (!string.IsNullOrEmpty(qrToken))
            {
                sb.AppendLine($"    Réf : https://verify.receipts.example/v/{qrToken}");
            }
            sb.AppendLine("========================================");
            sb.AppendLine("      MERCI DE VOTRE VISITE !           ");
            // The brand line names the resolved sector's DisplayName, or "Standard" when neither
            // the argument nor the shared default is set.
            sb.AppendLine($"     Logiciel CYLAFEN 2.0 • {activeSec?.DisplayName ?? "Standard"}");
            sb.AppendLine("========================================");

            return sb.ToString();
        }

        /// <summary>
        /// Matching is exact and case-sensitive, so any unlisted or differently cased code gets the
        /// generic "TICKET DE CAISSE".
        /// </summary>
        private static string GetSectorReceiptTitle(string sectorCode)
        {
            return sectorCode switch
            {
                "RESTAURANT_FAST_FOOD" => "COMMANDE FAST-FOOD",
                "RESTAURANT_TABLE" => "NOTE DE RESTAURANT / ADDITION",
                "CAFE_SALON_THE" => "TICKET CAFÉ & COMPTOIR",
                "BOUTIQUE_PRET_A_PORTER" => "TICKET DE CAISSE - MODE",
                "PHARMACIE_PARAPHARMACIE" => "ATTESTATION DÉPENSE SANTÉ",
                "SERVICES_REPARATION" => "REÇU DÉPÔT / ORDRE SAV",
                "SUPERETTE_ALIMENTATION" => "SUPERMARCHÉ - TICKET CAISSE",
                "BOULANGERIE_PATISSERIE" => "TICKET BOULANGERIE-PÂTISSERIE",
                "COMMERCE_GROS_DISTRIBUTION" => "BON DE VENTE EN GROS",
                "PARFUMERIE_BEAUTE" => "TICKET BEAUTÉ & PARFUMERIE",
                "SALON_COIFFURE_BEAUTE" => "NOTE SALON DE COIFFURE",
                "HOTEL_HEBERGEMENT" => "NOTE D'HÔTEL & EXTRAS",
                "FLEURISTE_JARDINERIE" => "TICKET CRÉATION FLORALE",
                "QUICAILLERIE_BRICOLAGE" => "TICKET MATÉRIAUX & OUTILLAGE",
                "PRESTATAIRE_SERVICES_B2B" => "REÇU D'HONORAIRES & PRESTATION",
                _ => "TICKET DE CAISSE"
            };
        }

        /// <summary>
        /// Writes the lines that identify the document just under the header. Only six codes have
        /// dedicated blocks. Every other code, including known ones such as "CAFE_SALON_THE", takes
        /// the default block, which adds a "Métier" line only when a sector object is present.
        /// </summary>
        private static void AppendSectorHeaderMetadata(StringBuilder sb, Sale sale, string sectorCode, BusinessSectorDefinition sec)
        {
            // The short number is the last four characters of DocumentNumber, so "TK000153" gives
            // "0153" and "T12" stays "T12". DocumentNumber must not be null.
            var shortNum = sale.DocumentNumber.Length > 4 ? sale.DocumentNumber.Substring(sale.DocumentNumber.Length - 4) : sale.DocumentNumber;
            switch (sectorCode)
            {
                case "RESTAURANT_FAST_FOOD":
                    // The short number serves as the order call number shown to the customer, and
                    // the full number follows on the next line.
                    sb.AppendLine($"*** COMMANDE N° {shortNum} ***  [SUR PLACE / EMPORTER]");
                    sb.AppendLine($"Ticket N°: {sale.DocumentNumber}");
                    sb.AppendLine($"Date     : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss} | KDS: Envoyé");
                    break;
                case "RESTAURANT_TABLE":
                    // The table label is built from the short document number, not from any table
                    // field, and the cover count is fixed text.
                    sb.AppendLine($"TABLE N° : T-{shortNum}   COUVERTS : 2-4");
                    sb.AppendLine($"Ticket N°: {sale.DocumentNumber} | Addition de Table");
                    sb.AppendLine($"Date     : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss}");
                    break;
                case "BOUTIQUE_PRET_A_PORTER":
                    sb.AppendLine($"Ticket N°: {sale.DocumentNumber}");
                    sb.AppendLine($"Date     : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss}");
                    sb.AppendLine("Rayon    : Prêt-à-Porter / Mode & Accessoires");
                    break;
                case "PHARMACIE_PARAPHARMACIE":
                    sb.AppendLine($"Ticket N°: {sale.DocumentNumber} (Officine)");
                    sb.AppendLine($"Date     : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss}");
                    sb.AppendLine("Contrôle : Lots et traçabilité pharmaceutique");
                    break;
                case "SERVICES_REPARATION":
                    // The repair file reference reuses the short number with an "OR-" prefix, and
                    // the date label reads as a drop-off date.
                    sb.AppendLine($"DOSSIER SAV: OR-{shortNum}");
                    sb.AppendLine($"Ticket N°  : {sale.DocumentNumber}");
                    sb.AppendLine($"Date Dépôt : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss}");
                    break;
                case "SUPERETTE_ALIMENTATION":
                    sb.AppendLine($"Ticket N°: {sale.DocumentNumber}");
                    sb.AppendLine($"Date     : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss} | Caisse Express");
                    break;
                default:
                    sb.AppendLine($"Ticket N°: {sale.DocumentNumber}");
                    sb.AppendLine($"Date     : {sale.CreatedAt:dd/MM/yyyy HH:mm:ss}");
                    // sec can be null here only when the fallback path would not reach this
                    // branch, because a null sector yields the fast-food code. In practice, this
                    // line prints for any resolved sector with an unlisted code.
                    if (sec != null) sb.AppendLine($"Métier   : {sec.DisplayName}");
                    break;
            }
        }

        /// <summary>
        /// Always starts with a separator, then adds the notes for the code. Every code known to
        /// GetSectorReceiptTitle has a case here, and anything else gets the single default line.
        /// </summary>
        private static void AppendSectorFooterNotes(StringBuilder sb, Sale sale, string sectorCode, BusinessSectorDefinition sec)
        {
            sb.AppendLine("----------------------------------------");
            switch (sectorCode)
            {
                case "RESTAURANT_FAST_FOOD":
                    sb.AppendLine(">> TEMPS ESTIMÉ DE PRÉPARATION : 5-8 MIN <<");
                    sb.AppendLine("Conservez ce ticket pour le retrait comptoir.");
                    sb.AppendLine("Suivez votre commande sur l'écran d'appel !");
                    break;
                case "RESTAURANT_TABLE":
                    sb.AppendLine(">> SERVICE COMPRIS <<");
                    sb.AppendLine("Merci de votre visite et à très bientôt.");
                    break;
                case "BOUTIQUE_PRET_A_PORTER":
                    sb.AppendLine(">> ÉCHANGES & RETOURS SOUS 15 JOURS <<");
                    sb.AppendLine("Sur présentation obligatoire de ce ticket.");
                    sb.AppendLine("Articles non portés avec étiquette d'origine.");
                    sb.AppendLine("*** OPTION TICKET CADEAU DISPONIBLE ***");
                    break;
                case "PHARMACIE_PARAPHARMACIE":
                    sb.AppendLine("Attestation de dépense pour mutuelle/assurance.");
                    sb.AppendLine("Respectez scrupuleusement la posologie.");
                    sb.AppendLine("Médicaments & produits de santé contrôlés.");
                    break;
                case "SERVICES_REPARATION":
                    sb.AppendLine("Garantie réparation : 90 jours pièces et MO.");
                    sb.AppendLine("Présentez obligatoirement ce reçu au retrait.");
                    sb.AppendLine("Appareils non réclamés sous 90j recyclés.");
                    break;
                case "SUPERETTE_ALIMENTATION":
                    // The count is the sum of quantities, not the number of lines. For example,
                    // lines with quantities 3 and 0.5 print "3.5", using the same "0.##" rounding
                    // as the item rows.
                    decimal totalItems = 0;
                    foreach (var i in sale.Items) totalItems += i.Quantity;
                    sb.AppendLine($"Articles scannés : {totalItems:0.##}");
                    // Savings repeat the discount total and print only when it is positive,
                    // matching the discount row above.
                    if (sale.DiscountTotal > 0) sb.AppendLine($"Économies réalisées : {sale.DiscountTotal:0.000} DT");
                    sb.AppendLine("Merci de votre fidélité et à bientôt !");
                    break;
                case "BOULANGERIE_PATISSERIE":
                    sb.AppendLine("Fabrication artisanale au levain et pur beurre.");
                    sb.AppendLine("Commandes de gâteaux et réceptions sur mesure.");
                    break;
                case "COMMERCE_GROS_DISTRIBUTION":
                    sb.AppendLine("Tarifs pro dégressifs appliqués.");
                    sb.AppendLine("Marchandise livrée conforme au bon d'enlèvement.");
                    sb.AppendLine("Clause de réserve de propriété applicable.");
                    break;
                case "PARFUMERIE_BEAUTE":
                    sb.AppendLine("Cosmétique de luxe & parfums authentiques.");
                    sb.AppendLine("Échantillons et emballage cadeau offerts.");
                    break;
                case "SALON_COIFFURE_BEAUTE":
                    sb.AppendLine("Prestations de coiffure & soins experts.");
                    sb.AppendLine("Prenez rendez-vous pour votre prochaine coupe !");
                    break;
                case "HOTEL_HEBERGEMENT":
                    sb.AppendLine("Consommations rattachées à votre séjour.");
                    sb.AppendLine("Nous vous souhaitons un excellent séjour !");
                    break;
                case "FLEURISTE_JARDINERIE":
                    sb.AppendLine("Fleurs fraîches & créations botaniques.");
                    sb.AppendLine("Conseils d'arrosage et conservation offerts.");
                    break;
                case "QUICAILLERIE_BRICOLAGE":
                    sb.AppendLine("Outillage pro et quincaillerie industrielle.");
                    sb.AppendLine("Garantie constructeur sur présentation du ticket.");
                    break;
                case "PRESTATAIRE_SERVICES_B2B":
                    sb.AppendLine("Prestation de conseil et ingénierie.");
                    sb.AppendLine("Retenue à la source (RS) conforme législation.");
                    break;
                case "CAFE_SALON_THE":
                    sb.AppendLine("Cafés d'exception, thés fins et gourmandises.");
                    sb.AppendLine("Service en terrasse et au comptoir.");
                    break;
                default:
                    sb.AppendLine("Conservez ce ticket de caisse.");
                    break;
            }
        }

        /// <summary>
        /// Renders an interim session snapshot purely from the supplied ReportXData. Nothing is
        /// summed or checked here, so figures such as expected cash appear exactly as the caller
        /// computed them. Every number except the two counts uses three decimals.
        /// </summary>
        public static string GenerateReportX(ReportXData data)
        {
            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("         RAPPORT X (INSTANTANÉ)         ");
            sb.AppendLine("       Ne clôture pas la session        ");
            sb.AppendLine("========================================");
            sb.AppendLine($"Rapport N° : {data.ReportNumber}");
            sb.AppendLine($"Session    : {data.SessionNumber}");
            sb.AppendLine($"Magasin    : {data.StoreName}");
            sb.AppendLine($"Terminal   : {data.TerminalName}");
            sb.AppendLine($"Opérateur  : {data.UserName}");
            sb.AppendLine($"Ouverture  : {data.OpeningAt:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Date Réf.  : {data.GeneratedAt:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Fond de Caisse Initial: {data.OpeningFloat,15:0.000} DT");
            sb.AppendLine($"Nombre de Ventes      : {data.TotalSalesCount,15}");
            sb.AppendLine($"Nombre d'Articles     : {data.TotalItemsSold,15}");
            sb.AppendLine($"Chiffre d'Affaires TTC: {data.GrossTurnover,15:0.000} DT");
            sb.AppendLine($"Total Remises         : {data.TotalDiscounts,15:0.000} DT");
            sb.AppendLine($"Total TVA             : {data.TotalTaxAmount,15:0.000} DT");
            // The refunds row appears only for a positive total. Its count sits inside the label,
            // so counts of different widths shift the amount column.
            if (data.TotalRefunds > 0)
                sb.AppendLine($"Remboursements ({data.TotalRefundsCount})   : {data.TotalRefunds,15:0.000} DT");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("RÈGLEMENTS COLLECTÉS :");
            // PaymentsByMethod must be non-null. Rows print in collection order, with a
            // 18-character method name, the transaction count in parentheses and a 10-character
            // amount.
            foreach (var p in data.PaymentsByMethod)
            {
                sb.AppendLine($" - {p.MethodName,-18} ({p.TransactionCount}): {p.TotalAmount,10:0.000} DT");
            }
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Dépenses & Décaissements: {data.TotalExpenses,13:0.000} DT");
            sb.AppendLine($"Versements Bancaires    : {data.TotalBankDeposits,13:0.000} DT");
            sb.AppendLine("----------------------------------------");
            // Expected cash is printed as supplied; this method does not derive it from the float,
            // cash payments, expenses or deposits.
            sb.AppendLine($"Espèces en Caisse   : {data.ExpectedCashInDrawer,17:0.000} DT");
            sb.AppendLine("========================================");
            sb.AppendLine("      DOCUMENT NON COMPTABLE            ");
            sb.AppendLine("========================================");
            return sb.ToString();
        }

        /// <summary>
        /// Renders the closing report from ReportZData in the same style as the X report. It adds
        /// company and tax identifiers, closing time, final status, net turnover, counted cash and
        /// the variance block.
        /// </summary>
        public static string GenerateReportZ(ReportZData data)
        {
            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("         RAPPORT DE CLÔTURE (Z)         ");
            sb.AppendLine("         DOCUMENT FINAL & AUDIT         ");
            sb.AppendLine("========================================");
            sb.AppendLine($"Rapport Z N° : {data.ReportNumber}");
            sb.AppendLine($"Session      : {data.SessionNumber}");
            sb.AppendLine($"Société      : {data.CompanyName}");
            sb.AppendLine($"MF / Tax ID  : {data.CompanyTaxNumber}");
            sb.AppendLine($"Magasin      : {data.StoreName} | {data.TerminalName}");
            sb.AppendLine($"Clôturé par  : {data.UserName}");
            sb.AppendLine($"Ouverture    : {data.OpeningAt:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Clôture      : {data.ClosedAt:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Statut Final : {data.SessionFinalStatus}");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Fond Initial         : {data.OpeningFloat,16:0.000} DT");
            sb.AppendLine($"Nombre de Ventes     : {data.TotalSalesCount,16}");
            sb.AppendLine($"Chiffre Affaires Brut: {data.GrossTurnover,16:0.000} DT");
            sb.AppendLine($"Total Remises        : {data.TotalDiscounts,16:0.000} DT");
            sb.AppendLine($"Chiffre Affaires Net : {data.NetTurnover,16:0.000} DT");
            sb.AppendLine($"TVA Collectée        : {data.TotalTaxAmount,16:0.000} DT");
            // Unlike the X report, the refunds row here omits the refund count.
            if (data.TotalRefunds > 0)
                sb.AppendLine($"Remboursements       : {data.TotalRefunds,16:0.000} DT");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("RÈGLEMENTS COLLECTÉS :");
            foreach (var p in data.PaymentsByMethod)
            {
                sb.AppendLine($" - {p.MethodName,-18} ({p.TransactionCount}): {p.TotalAmount,10:0.000} DT");
            }
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Dépenses & Décaissements: {data.TotalExpenses,13:0.000} DT");
            sb.AppendLine($"Versements Bancaires    : {data.TotalBankDeposits,13:0.000} DT");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Espèces Théoriques   : {data.ExpectedCashInDrawer,16:0.000} DT");
            sb.AppendLine($"Espèces Comptées     : {data.CountedCashInDrawer,16:0.000} DT");
            // The tag comes from the sign of the supplied Difference, which is not recomputed from
            // expected and counted cash. For example, 0 gives [EXACT], 2.5 gives [EXCÉDENT] and
            // -1.25 gives [MANQUANT].
            sb.AppendLine($"ÉCART DE CAISSE      : {data.Difference,16:0.000} DT {(data.Difference == 0 ? "[EXACT]" : (data.Difference > 0 ? "[EXCÉDENT]" : "[MANQUANT]"))}");
            // The justification row prints only when a variance reason was supplied, whatever the
            // size of the difference.
            if (!string.IsNullOrEmpty(data.VarianceReason))
            {
                sb.AppendLine($"Justification écart  : {data.VarianceReason}");
            }
            sb.AppendLine("========================================");
            sb.AppendLine("      SIGNATURE DU CAISSIER / GÉRANT    ");
            // AppendLine("\n\n") emits two embedded line breaks plus its own, leaving blank lines
            // for handwritten signatures.
            sb.AppendLine("\n\n");
            sb.AppendLine("========================================");
            return sb.ToString();
        }

        /// <summary>
        /// Renders one expense voucher from the Expense fields. The store name is upper-cased, so
        /// it must be non-null, and a null ReceiptNumber prints as "-".
        /// </summary>
        public static string GenerateExpenseSlip(BravoLia.Core.Models.Expense exp, string storeName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("         BON DE DÉPENSE / CAISSE        ");
            sb.AppendLine($"           {storeName.ToUpper()}");
            sb.AppendLine("========================================");
            sb.AppendLine($"Bon N°      : {exp.ExpenseNumber}");
            sb.AppendLine($"Date        : {exp.CreatedAt:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Catégorie   : {exp.CategoryName}");
            sb.AppendLine($"Bénéficiaire: {exp.Beneficiary}");
            sb.AppendLine($"N° Reçu/Fact: {exp.ReceiptNumber ?? "-"}");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"Description : {exp.Description}");
            sb.AppendLine("----------------------------------------");
            // The amount uses the invariant culture, so it always has a dot separator. Receipt and
            // report amounts use the current culture instead.
            sb.AppendLine($"MONTANT PAYÉ: {exp.Amount.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} DT");
            sb.AppendLine($"Statut       : {exp.Status}");
            sb.AppendLine($"Enregistré par: {exp.UserName}");
            // The approver line appears only when an approver name is set; the recording user is
            // always printed.
            if (!string.IsNullOrEmpty(exp.ApprovedByUserName))
            {
                sb.AppendLine($"Approuvé par : {exp.ApprovedByUserName}");
            }
            sb.AppendLine("========================================");
            sb.AppendLine("Signature Bénéficiaire    Signature Caissier");
            sb.AppendLine("\n\n");
            sb.AppendLine("========================================");
            return sb.ToString();
        }

        /// <summary>
        /// Renders one bank deposit slip from the BankDeposit fields. The amount is formatted with
        /// the invariant culture, as in the expense slip, and the signature area again uses three
        /// line breaks.
        /// </summary>
        public static string GenerateBankDepositSlip(BravoLia.Core.Models.BankDeposit dep, string storeName)
        {
            var sb = new StringBuilder();
            sb.AppendLine("========================================");
            sb.AppendLine("     BORDEREAU DE VERSEMENT BANCAIRE    ");
            sb.AppendLine($"           {storeName.ToUpper()}");
            sb.AppendLine("========================================");
            sb.AppendLine($"Versement N°: {dep.DepositNumber}");
            sb.AppendLine($"Date / Heure: {dep.CreatedAt:dd/MM/yyyy HH:mm}");
            sb.AppendLine($"Banque      : {dep.BankName}");
            sb.AppendLine($"Compte N°   : {dep.AccountNumber}");
            sb.AppendLine($"N° Bordereau: {dep.ReferenceSlip}");
            sb.AppendLine($"Nature Fonds: {dep.PaymentNature}");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine($"MONTANT VERSÉ: {dep.Amount.ToString("0.000", System.Globalization.CultureInfo.InvariantCulture)} DT");
            sb.AppendLine($"Opérateur    : {dep.UserName}");
            // Notes print only when non-empty; the other fields print even when blank.
            if (!string.IsNullOrEmpty(dep.Notes))
                sb.AppendLine($"Notes        : {dep.Notes}");
            sb.AppendLine("========================================");
            sb.AppendLine("Tampon Banque / Reçu     Signature Dépositaire");
            sb.AppendLine("\n\n");
            sb.AppendLine("========================================");
            return sb.ToString();
        }

        /// <summary>
        /// Renders a preparation ticket with no prices for a restaurant order. The header shows the
        /// upper-cased station, and the item list is filtered by station before printing.
        /// </summary>
        public static string GenerateKitchenTicket(RestaurantOrder order, string station = "CUISINE", string storeName = "RESTAURANT")
        {
            var sb = new StringBuilder();
            // A null or empty station is shown as "CUISINE". The filter below treats the same case
            // as "print everything".
            string displayStation = string.IsNullOrEmpty(station) ? "CUISINE" : station.ToUpperInvariant();
            sb.AppendLine("========================================");
            sb.AppendLine($"           {storeName.ToUpper()}");
            sb.AppendLine($"     *** BON DE COMMANDE {displayStation} ***   ");
            sb.AppendLine("     DOCUMENT DE PRÉPARATION INTERNE    ");
            sb.AppendLine("        (AUCUNE VALEUR DE PAIEMENT)     ");
            sb.AppendLine("========================================");
            sb.AppendLine($"TABLE    : Table {order.TableNumber}");
            // The order reference is the first 8 characters of Id's string form, upper-cased; a
            // string shorter than 8 characters throws ArgumentOutOfRangeException.
            sb.AppendLine($"COMMANDE : {order.Id.ToString().Substring(0, 8).ToUpper()}");
            sb.AppendLine($"SERVEUR  : {order.WaiterName}");
            // The timestamp is the local clock at print time, not the order's creation time, so a
            // reprint shows a new time.
            sb.AppendLine($"DATE/H.  : {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
            sb.AppendLine($"COUVERTS : {order.GuestCount} personnes");
            sb.AppendLine("----------------------------------------");
            sb.AppendLine("Qté   Désignation / Cuisson & Notes");
            sb.AppendLine("----------------------------------------");

            // Print all matching or all items
            var relevantItems = order.Items.Where(i => string.IsNullOrEmpty(station) || i.Station == station || station == "CUISINE" || station == "ALL").ToList();
            // The filter keeps every item when station is empty, "CUISINE" or "ALL", and otherwise
            // keeps only items whose Station matches exactly and case-sensitively. If nothing
            // matches, the whole order is printed. For example, "BAR" with items at "BAR" and
            // "GRILL" prints one item, while "bar" prints both.
            if (!relevantItems.Any()) relevantItems = order.Items;

            foreach (var item in relevantItems)
            {
                // The quantity is right-aligned in three characters with up to two decimals, so 2
                // prints "  2" and 0.5 prints "0.5".
                sb.AppendLine($"{item.Quantity,3:0.##} x {item.ProductName}");
                if (!string.IsNullOrWhiteSpace(item.Notes))
                {
                    sb.AppendLine($"      >> NOTE: {item.Notes.Trim()}");
                }
            }
            // The order-level customer note follows the items under its own separator and appears
            // only when it is not blank.
            if (!string.IsNullOrWhiteSpace(order.CustomerNotes))
            {
                sb.AppendLine("----------------------------------------");
                sb.AppendLine($"NOTE COMMANDE: {order.CustomerNotes.Trim()}");
            }
            sb.AppendLine("========================================");
            sb.AppendLine("    TRANSMIS VIA POS SERVEUR RESTAURANT  ");
            sb.AppendLine("========================================");
            return sb.ToString();
        }
    }
}
