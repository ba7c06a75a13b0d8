/*
 * Builds a plain-text French sales activity report for the store and handles two accounting
 * navigation actions. BuildCustomReportString reads the report checkboxes, date pickers and
 * cashier combo box, loads detailed sales rows from _reportingService, and appends each enabled
 * section to one StringBuilder in a fixed order: header, totals, payment split, per-cashier
 * figures, ticket detail, footer. All sections work from the same sales list, and a load failure
 * is recorded in the text itself, not thrown. NavComptabilite_Click opens the accounting menu, and
 * NavComptabiliteDocuments_Click shows the accounting documents view with default dates before
 * refreshing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Returns the whole report as one string. Sections appear in a fixed order and are skipped
        /// when unchecked. The sales query runs even if every section is off.
        /// </summary>
        private string BuildCustomReportString()
        {
            var sb = new System.Text.StringBuilder();
            string hr = "================================================\n";
            string dotLine = "------------------------------------------------\n";

            // A missing checkbox, or one whose IsChecked is null, counts as checked, so every
            // section is included by default.
            bool incHeader = ChkRepHeader?.IsChecked ?? true;
            bool incTotals = ChkRepTotals?.IsChecked ?? true;
            bool incPaymentModes = ChkRepPayments?.IsChecked ?? true;
            bool incCashiers = ChkRepCashiers?.IsChecked ?? true;
            bool incDetails = ChkRepDetails?.IsChecked ?? true;
            bool incFooter = ChkRepFooter?.IsChecked ?? true;

            if (incHeader)
            {
                sb.AppendLine(hr);
                sb.AppendLine("                 POSVEEP 2.0                    ");
                sb.AppendLine("          RAPPORT D'ACTIVITE COMMERCIAL          ");
                sb.AppendLine(hr);
                sb.AppendLine("Etablissement : POSVEEP Central Store");
                sb.AppendLine($"Date Impression: {DateTime.Now:dd/MM/yyyy HH:mm:ss}");
                // Same fallbacks as the query filter below: 30 days back to today when no date is
                // picked.
                DateTime start = DpReportStart?.SelectedDate ?? DateTime.Today.AddDays(-30);
                DateTime end = DpReportEnd?.SelectedDate ?? DateTime.Today;
                sb.AppendLine($"Periode du    : {start:dd/MM/yyyy} au {end:dd/MM/yyyy}");
                
                // The filter line is printed only when the selected item carries a non-empty Tag,
                // so an entry without a Tag adds nothing to the header.
                var sel = CmbReportCashierFilter?.SelectedItem as ComboBoxItem;
                if (sel != null && !string.IsNullOrEmpty(sel.Tag?.ToString()))
                {
                    sb.AppendLine($"Filtre Caissier : {sel.Content}");
                }
                
                sb.AppendLine(dotLine);
            }

            var sales = new List<DetailedSaleReportRow>();
            bool loadFailed = false;
            if (_reportingService != null)
            {
                try
                {
                    // The query window defaults match the header: with no start date the
                    // query reaches back 30 days. End gets one extra
                    // day so sales made during the chosen last day are included, e.g. end 10/05
                    // queries up to 11/05.
                    var filter = new UniversalReportFilter
                    {
                        StoreId = _storeId,
                        StartDate = DpReportStart?.SelectedDate ?? DateTime.Today.AddDays(-30),
                        EndDate = (DpReportEnd?.SelectedDate ?? DateTime.Today).AddDays(1)
                    };
                    // A failure from the reporting service is noted in the report, and the
                    // figures below then show zero sales.
                    sales = _reportingService.GetDetailedSalesReport(filter)?.ToList() ?? new List<DetailedSaleReportRow>();
                }
                catch (Exception ex)
                {
                    // loadFailed is read again in the footer, so the closing statement reports the
                    // data as incomplete instead of certified.
                    loadFailed = true;
                    sb.AppendLine($"ERREUR : chargement des ventes impossible ({ex.Message})");
                    sb.AppendLine(dotLine);
                }
            }

            // The amounts are read as tax-inclusive, with a 19% rate. For example, a TTC of
            // 119.000 gives HT 100.000 and TVA 19.000.
            decimal totalTTC = sales.Sum(s => s.TotalAmount);
            decimal totalHT = totalTTC / 1.19m;
            decimal totalTVA = totalTTC - totalHT;
            int transCount = sales.Count;
            // Guards the average against division by zero when no sales were loaded.
            decimal avgPanier = transCount > 0 ? totalTTC / transCount : 0;

            if (incTotals)
            {
                sb.AppendLine(">>> SYNTHESE DES VENTES & TOTAUX <<<");
                sb.AppendLine($"Nombre de Ventes / Tickets : {transCount}");
                sb.AppendLine($"Chiffre d'Affaires HT      : {totalHT:N3} DT");
                sb.AppendLine($"Montant Total TVA (19%)    : {totalTVA:N3} DT");
                sb.AppendLine($"TOTAL CHIFFRE D'AFFAIRES TTC: {totalTTC:N3} DT");
                sb.AppendLine($"Panier Moyen par Transaction: {avgPanier:N3} DT");
                sb.AppendLine(dotLine);
            }

            if (incPaymentModes)
            {
                sb.AppendLine(">>> REPARTITION PAR MODE DE PAIEMENT <<<");
                // Payment methods are matched by case-insensitive substrings of
                // PrimaryPaymentMethod. A null method matches no group.
                decimal cashTotal = sales.Where(s => (s.PrimaryPaymentMethod?.Contains("Espece", StringComparison.OrdinalIgnoreCase) ?? false) || (s.PrimaryPaymentMethod?.Contains("CASH", StringComparison.OrdinalIgnoreCase) ?? false)).Sum(s => s.TotalAmount);
                // Card totals exclude methods that also mention Restaurant, Repas or Pluxee. Those
                // go only to restoTotal, so a meal card is not counted as a bank card too.
                decimal cardTotal = sales.Where(s => ((s.PrimaryPaymentMethod?.Contains("Carte", StringComparison.OrdinalIgnoreCase) ?? false) || (s.PrimaryPaymentMethod?.Contains("TPE", StringComparison.OrdinalIgnoreCase) ?? false)) && !((s.PrimaryPaymentMethod?.Contains("Restaurant", StringComparison.OrdinalIgnoreCase) ?? false) || (s.PrimaryPaymentMethod?.Contains("Repas", StringComparison.OrdinalIgnoreCase) ?? false) || (s.PrimaryPaymentMethod?.Contains("Pluxee", StringComparison.OrdinalIgnoreCase) ?? false))).Sum(s => s.TotalAmount);
                decimal restoTotal = sales.Where(s => (s.PrimaryPaymentMethod?.Contains("Restaurant", StringComparison.OrdinalIgnoreCase) ?? false) || (s.PrimaryPaymentMethod?.Contains("Repas", StringComparison.OrdinalIgnoreCase) ?? false) || (s.PrimaryPaymentMethod?.Contains("Pluxee", StringComparison.OrdinalIgnoreCase) ?? false)).Sum(s => s.TotalAmount);
                decimal checkTotal = sales.Where(s => s.PrimaryPaymentMethod?.Contains("Cheque", StringComparison.OrdinalIgnoreCase) ?? false).Sum(s => s.TotalAmount);
                // Whatever no group matched falls into othersTotal. Each group is summed on its
                // own, so a method matching several keyword groups adds to each of them. The
                // difference can then drop below zero, and it is clamped.
                decimal othersTotal = totalTTC - (cashTotal + cardTotal + restoTotal + checkTotal);
                if (othersTotal < 0) othersTotal = 0;

                sb.AppendLine($"* Especes (Cash)          : {cashTotal:N3} DT");
                sb.AppendLine($"* Carte Bancaire / TPE    : {cardTotal:N3} DT");
                sb.AppendLine($"* Carte Restaurant (Repas): {restoTotal:N3} DT");
                sb.AppendLine($"* Cheques & Virements     : {checkTotal:N3} DT");
                if (othersTotal > 0) sb.AppendLine($"* Autres & Credits        : {othersTotal:N3} DT");
                sb.AppendLine(dotLine);
            }

            if (incCashiers)
            {
                sb.AppendLine(">>> PERFORMANCE PAR CAISSIER / OPERATEUR <<<");
                // Sales with a blank or whitespace user name are gathered under one shared label,
                // not split into separate empty groups.
                var grouped = sales.GroupBy(s => string.IsNullOrWhiteSpace(s.UserName) ? "Caisse Standard" : s.UserName);
                foreach (var g in grouped)
                {
                    // The name is left-aligned in 20 characters and the sale count right-aligned
                    // in 3, so the columns line up in a monospaced font.
                    sb.AppendLine($"* {g.Key,-20} : {g.Count(),3} ventes | {g.Sum(x => x.TotalAmount):N3} DT");
                }
                sb.AppendLine(dotLine);
            }

            if (incDetails)
            {
                sb.AppendLine(">>> DETAIL DES TRANSACTIONS <<<");
                sb.AppendLine("N Ticket      Date        Mode      Total DT");
                sb.AppendLine("---------------------------------------------");
                // Only the first 50 rows, in the order the service returned them, are listed.
                foreach (var s in sales.Take(50))
                {
                    // The fixed widths of 14 and 9 keep the columns under the header line. Longer
                    // values are not truncated and push the columns to the right.
                    string num = (s.DocumentNumber ?? "TKT-").PadRight(14);
                    string date = s.CreatedAt.ToString("dd/MM HH:mm");
                    string mode = (s.PrimaryPaymentMethod ?? "Especes").PadRight(9);
                    sb.AppendLine($"{num} {date}  {mode} {s.TotalAmount,9:N3}");
                }
                // Reports what was left out. For example, 73 sales print 50 rows and then "... et
                // 23 autres transactions."
                if (sales.Count > 50) sb.AppendLine($"... et {sales.Count - 50} autres transactions.");
                sb.AppendLine(dotLine);
            }

            if (incFooter)
            {
                sb.AppendLine(">>> CLOTURE & CONTROLE <<<");
                sb.AppendLine(loadFailed ? "Rapport INCOMPLET : donnees de ventes non chargees." : "Rapport certifie exact et conforme aux registres.");
                sb.AppendLine("\n\nSignature du Responsable :         Cachet Caisse :");
                sb.AppendLine("__________________________         _______________");
                sb.AppendLine("\n          *** FIN DU RAPPORT POSVEEP ***          ");
                sb.AppendLine(hr);
            }

            return sb.ToString();
        }

        private void NavComptabilite_Click(object sender, RoutedEventArgs e)
        {
            // When the clicked element is a Button with a context menu, the menu opens directly
            // below that button.
            if (sender is Button b && b.ContextMenu != null)
            {
                b.ContextMenu.PlacementTarget = b;
                b.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                b.ContextMenu.IsOpen = true;
            }
            else
            {
                // With no menu available, the click goes straight to the retenue source handler.
                NavRetenueSource_Click(sender, e);
            }
        }

        private void NavComptabiliteDocuments_Click(object sender, RoutedEventArgs e)
        {
            // Clears the other views first, so only the accounting documents view ends up visible.
            HideAllViews();
            if (ViewAccountingDocuments != null)
            {
                ViewAccountingDocuments.Visibility = Visibility.Visible;
            }
            if (PopupUserDropdown != null)
            {
                PopupUserDropdown.IsOpen = false;
            }
            // Defaults are set only when no date is picked, so a range the user chose earlier is
            // kept. The default end is tomorrow, so documents from today fall inside the range.
            if (DpCentralDocStart != null && !DpCentralDocStart.SelectedDate.HasValue)
            {
                DpCentralDocStart.SelectedDate = DateTime.Today.AddMonths(-1);
            }
            if (DpCentralDocEnd != null && !DpCentralDocEnd.SelectedDate.HasValue)
            {
                DpCentralDocEnd.SelectedDate = DateTime.Today.AddDays(1);
            }
            // Runs after the dates are set, so the refresh sees the default range on first
            // display.
            RefreshAccountingDocuments();
        }
    }
}
