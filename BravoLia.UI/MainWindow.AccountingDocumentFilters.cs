/*
 * Filters the central accounting-documents grid and keeps its KPI counters and summary line in
 * step with the filtered rows. ApplyCentralDocumentFilters starts from the full in-memory list
 * _allCentralAccountingDocuments. It narrows that list by flow, type, status, date range and free
 * text, and writes the result to the grid's ItemsSource. The combo box, date picker, search box,
 * quick-date and reset handlers each change the filter controls and then call it again. CSV export
 * and the preview actions then work only on that filtered list, or on a row's Tag item, so they
 * always reflect the current selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Rebuilds the grid contents and every KPI from scratch on each call; nothing is cached
        /// between calls, so the order in which handlers fire does not matter. Each missing control
        /// is tolerated: a null combo box counts as index 0 and a null text block is skipped.
        /// </summary>
        private void ApplyCentralDocumentFilters()
        {
            // Without the grid there is nowhere to show results, so the method returns before
            // touching any other control.
            if (GridCentralAccountingDocuments == null) return;

            // The steps below only chain deferred Where clauses; nothing is evaluated until
            // ToList, so the filters are applied together in one pass over the list.
            var query = _allCentralAccountingDocuments.AsEnumerable();

            // 1. Direction de flux
            var selectedFlow = CmbCentralDocFlowFilter?.SelectedIndex ?? 0;
            // The index-to-value mapping must stay in step with the order of the items in the
            // combo box. Index 0, and any other unmapped index such as -1 when nothing is
            // selected, leaves the query unfiltered.
            query = selectedFlow switch
            {
                1 => query.Where(d => d.FlowDirection == "VENTE"),
                2 => query.Where(d => d.FlowDirection == "ACHAT"),
                3 => query.Where(d => d.FlowDirection == "LOGISTIQUE"),
                _ => query
            };

            // 2. Type de pièce
            var selectedType = CmbCentralDocTypeFilter?.SelectedIndex ?? 0;
            // Indexes 1 to 10 compare DocumentType with exact, case-sensitive codes. Index 11
            // instead filters on OriginModule, so it selects fleet documents of any type.
            query = selectedType switch
            {
                1 => query.Where(d => d.DocumentType == "FACTURE"),
                2 => query.Where(d => d.DocumentType == "FACTURE_ACHAT"),
                3 => query.Where(d => d.DocumentType == "BL"),
                4 => query.Where(d => d.DocumentType == "BR"),
                5 => query.Where(d => d.DocumentType == "BS"),
                6 => query.Where(d => d.DocumentType == "DEVIS"),
                7 => query.Where(d => d.DocumentType == "COMMANDE"),
                8 => query.Where(d => d.DocumentType == "COMMANDE_ACHAT"),
                9 => query.Where(d => d.DocumentType == "AVOIR"),
                10 => query.Where(d => d.DocumentType == "RETOUR_FOURNISSEUR"),
                11 => query.Where(d => d.OriginModule == "Gestion de Flotte"),
                _ => query
            };

            // 3. Statut
            var selectedStatus = CmbCentralDocStatusFilter?.SelectedIndex ?? 0;
            // Status matching is a case-insensitive substring test on fragments, so several raw
            // statuses fall into one bucket, and one status can land in more than one bucket. For
            // example, "NON_PAYE" contains both "NON" and "PAY", but bucket 1 excludes statuses
            // containing "NON", so it matches only 2. A null
            // status is treated as empty and matches no bucket.
            query = selectedStatus switch
            {
                1 => query.Where(d => ((d.Status ?? "").ToUpper().Contains("PAY") || (d.Status ?? "").ToUpper().Contains("REGL")) && !(d.Status ?? "").ToUpper().Contains("NON")),
                2 => query.Where(d => (d.Status ?? "").ToUpper().Contains("NON") || (d.Status ?? "").ToUpper().Contains("ATTENTE") || (d.Status ?? "").ToUpper().Contains("EN_")),
                3 => query.Where(d => (d.Status ?? "").ToUpper().Contains("VALID") || (d.Status ?? "").ToUpper().Contains("ACTIF")),
                4 => query.Where(d => (d.Status ?? "").ToUpper().Contains("BROUILLON") || (d.Status ?? "").ToUpper().Contains("DRAFT")),
                5 => query.Where(d => (d.Status ?? "").ToUpper().Contains("ANNUL")),
                _ => query
            };

            // 4. Plage de dates (période)
            if (DpCentralDocStart?.SelectedDate.HasValue == true)
            {
                // The picked date is truncated to midnight and captured in a local before the
                // lambda, because the lambda runs later, during ToList.
                DateTime startDate = DpCentralDocStart.SelectedDate.Value.Date;
                // Together with the end-date test, this keeps a document whose period overlaps the
                // chosen range. A document without period bounds falls back to its DocumentDate on
                // both sides. For example, a period running from the 10th to the 20th passes a
                // start date of the 15th, because its end (the 20th) is not before the 15th.
                query = query.Where(d => (d.PeriodEndDate ?? d.DocumentDate).Date >= startDate);
            }
            // Both date bounds are optional and independent. With only an end date, every document
            // whose period starts on or before it is kept.
            if (DpCentralDocEnd?.SelectedDate.HasValue == true)
            {
                DateTime endDate = DpCentralDocEnd.SelectedDate.Value.Date;
                // Compares the period start (or DocumentDate) with the chosen end. A document
                // starting on the end day itself is kept, since both sides are compared as dates
                // without time.
                query = query.Where(d => (d.PeriodStartDate ?? d.DocumentDate).Date <= endDate);
            }

            // 5. Recherche textuelle
            var searchQuery = TxtCentralDocSearch?.Text?.Trim()?.ToLowerInvariant();
            // An empty, null or whitespace-only search box skips text filtering entirely.
            // Otherwise the trimmed, invariant-lowercased text is used as the needle.
            if (!string.IsNullOrWhiteSpace(searchQuery))
            {
                // A row matches if any of the six text fields contains the needle after invariant
                // lowercasing; null fields simply do not match. For example, "dupont" finds a row
                // whose ThirdPartyName is "DUPONT SARL" or whose Notes mention Dupont.
                query = query.Where(d =>
                    (d.DocumentNumber != null && d.DocumentNumber.ToLowerInvariant().Contains(searchQuery)) ||
                    (d.ThirdPartyName != null && d.ThirdPartyName.ToLowerInvariant().Contains(searchQuery)) ||
                    (d.DocumentTypeLabel != null && d.DocumentTypeLabel.ToLowerInvariant().Contains(searchQuery)) ||
                    (d.OriginModule != null && d.OriginModule.ToLowerInvariant().Contains(searchQuery)) ||
                    (d.Status != null && d.Status.ToLowerInvariant().Contains(searchQuery)) ||
                    (d.Notes != null && d.Notes.ToLowerInvariant().Contains(searchQuery)));
            }

            // Materialises the query once as a List. The grid, every KPI below and the CSV export
            // (which casts ItemsSource back to List) all use this same list.
            var filtered = query.ToList();
            // Setting ItemsSource replaces the grid contents with the new list.
            GridCentralAccountingDocuments.ItemsSource = filtered;

            // Mise à jour des compteurs KPI
            if (TxtKpiCentralDocTotalCount != null)
                TxtKpiCentralDocTotalCount.Text = filtered.Count.ToString();

            // Only VENTE rows count as invoiced and only ACHAT rows as purchases. Rows with a null
            // AmountTtc are skipped, so they neither add to nor fail the sum.
            decimal totalInvoiced = filtered.Where(d => d.FlowDirection == "VENTE" && d.AmountTtc.HasValue).Sum(d => d.AmountTtc!.Value);
            // Summed the same way as the invoiced total; LOGISTIQUE rows take part in neither
            // total.
            decimal totalPurchases = filtered.Where(d => d.FlowDirection == "ACHAT" && d.AmountTtc.HasValue).Sum(d => d.AmountTtc!.Value);
            // For example, sales of 1500 and purchases of 400 give a balance of 1100, shown as
            // "+1,100.000 DT" (grouping depends on the current culture).
            decimal balance = totalInvoiced - totalPurchases;

            // Amounts are shown with three decimals and the DT suffix.
            if (TxtKpiCentralDocTotalInvoiced != null)
                TxtKpiCentralDocTotalInvoiced.Text = $"{totalInvoiced:N3} DT";

            if (TxtKpiCentralDocTotalPurchases != null)
                TxtKpiCentralDocTotalPurchases.Text = $"{totalPurchases:N3} DT";

            if (TxtKpiCentralDocNetBalance != null)
            {
                // The "+" is added only for zero or positive balances, because a negative value
                // already carries its minus sign from N3 formatting. For example, -200 is shown as
                // "-200.000 DT".
                TxtKpiCentralDocNetBalance.Text = $"{(balance >= 0 ? "+" : "")}{balance:N3} DT";
                // Zero counts as positive here: it gets the plus sign and the first colour, while
                // negative balances get the second colour.
                TxtKpiCentralDocNetBalance.Foreground = new SolidColorBrush(balance >= 0 ? Color.FromRgb(52, 211, 153) : Color.FromRgb(248, 113, 113));
            }

            // This counter groups BL and BR rows together.
            if (TxtKpiCentralDocBlCount != null)
                TxtKpiCentralDocBlCount.Text = filtered.Count(d => d.DocumentType == "BL" || d.DocumentType == "BR").ToString();

            // Only exact BS document types are counted here.
            if (TxtKpiCentralDocBsCount != null)
                TxtKpiCentralDocBsCount.Text = filtered.Count(d => d.DocumentType == "BS").ToString();

            // Mise à jour du résumé
            if (TxtCentralDocFilterSummary != null)
            {
                // A start or end date that is not set appears as "..." in the summary, so an open
                // range reads as "Du ... jusqu'au ...".
                string dateStartStr = DpCentralDocStart?.SelectedDate.HasValue == true ? DpCentralDocStart.SelectedDate.Value.ToString("dd/MM/yyyy") : "...";
                string dateEndStr = DpCentralDocEnd?.SelectedDate.HasValue == true ? DpCentralDocEnd.SelectedDate.Value.ToString("dd/MM/yyyy") : "...";
                TxtCentralDocFilterSummary.Text = $"{filtered.Count} pièces affichées (Période : Du {dateStartStr} jusqu'au {dateEndStr})";
            }
        }

        /// <summary>
        /// This handler is shared by the flow, type and status combo boxes.
        /// </summary>
        private void CmbCentralDocFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ApplyCentralDocumentFilters();
        }

        /// <summary>
        /// This handler is shared by both date pickers.
        /// </summary>
        private void DpCentralDocDate_Changed(object sender, SelectionChangedEventArgs e)
        {
            ApplyCentralDocumentFilters();
        }

        /// <summary>
        /// The filter is recomputed on each keystroke.
        /// </summary>
        private void TxtCentralDocSearch_TextChanged(object sender, TextChangedEventArgs e)
        {
            ApplyCentralDocumentFilters();
        }

        /// <summary>
        /// The quick-date buttons set both pickers and then refilter explicitly, so the grid
        /// updates even when no picker event handler runs.
        /// </summary>
        private void BtnQuickDateToday_Click(object sender, RoutedEventArgs e)
        {
            // DateTime.Today has no time part, and both bounds set to it select documents whose
            // period includes today.
            var today = DateTime.Today;
            if (DpCentralDocStart != null) DpCentralDocStart.SelectedDate = today;
            if (DpCentralDocEnd != null) DpCentralDocEnd.SelectedDate = today;
            ApplyCentralDocumentFilters();
        }

        private void BtnQuickDateMonth_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // Sets a range from the first day of the current month to today. For example, on the
            // 17th the range runs from the 1st to the 17th.
            var startOfMonth = new DateTime(today.Year, today.Month, 1);
            if (DpCentralDocStart != null) DpCentralDocStart.SelectedDate = startOfMonth;
            if (DpCentralDocEnd != null) DpCentralDocEnd.SelectedDate = today;
            ApplyCentralDocumentFilters();
        }

        private void BtnQuickDateQuarter_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // Sets a rolling three months back from today, not a calendar quarter. AddMonths
            // clamps the day when needed, so on the 31st of a month the start may fall on the 30th
            // or earlier.
            if (DpCentralDocStart != null) DpCentralDocStart.SelectedDate = today.AddMonths(-3);
            if (DpCentralDocEnd != null) DpCentralDocEnd.SelectedDate = today;
            ApplyCentralDocumentFilters();
        }

        private void BtnQuickDateYear_Click(object sender, RoutedEventArgs e)
        {
            var today = DateTime.Today;
            // Sets a range from January 1 of the current year to today.
            if (DpCentralDocStart != null) DpCentralDocStart.SelectedDate = new DateTime(today.Year, 1, 1);
            if (DpCentralDocEnd != null) DpCentralDocEnd.SelectedDate = today;
            ApplyCentralDocumentFilters();
        }

        private void BtnQuickDateAll_Click(object sender, RoutedEventArgs e)
        {
            // Clearing both pickers removes both date filters, so every period passes.
            if (DpCentralDocStart != null) DpCentralDocStart.SelectedDate = null;
            if (DpCentralDocEnd != null) DpCentralDocEnd.SelectedDate = null;
            ApplyCentralDocumentFilters();
        }

        /// <summary>
        /// Puts every filter control back to its neutral state, then refilters once at the end so
        /// the grid shows the full list.
        /// </summary>
        private void BtnCentralDocResetFilters_Click(object sender, RoutedEventArgs e)
        {
            if (CmbCentralDocFlowFilter != null) CmbCentralDocFlowFilter.SelectedIndex = 0;
            if (CmbCentralDocTypeFilter != null) CmbCentralDocTypeFilter.SelectedIndex = 0;
            if (CmbCentralDocStatusFilter != null) CmbCentralDocStatusFilter.SelectedIndex = 0;
            if (DpCentralDocStart != null) DpCentralDocStart.SelectedDate = null;
            if (DpCentralDocEnd != null) DpCentralDocEnd.SelectedDate = null;
            // Clearing the search text stops text filtering, because empty text is skipped by the
            // search step.
            if (TxtCentralDocSearch != null) TxtCentralDocSearch.Text = "";
            ApplyCentralDocumentFilters();
        }

        private void BtnAccountingDocsRefresh_Click(object sender, RoutedEventArgs e)
        {
            // Reloading is delegated to RefreshAccountingDocuments.
            RefreshAccountingDocuments();
        }

        /// <summary>
        /// Exports exactly the rows currently shown in the grid, and any exception is reported to
        /// the user in a message box.
        /// </summary>
        private void BtnAccountingDocsExportCsv_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The cast succeeds because ApplyCentralDocumentFilters assigns a List. If
                // ItemsSource is null or of another type, items is null and the empty-selection
                // message is shown instead.
                var items = GridCentralAccountingDocuments?.ItemsSource as List<CentralAccountingDocumentItem>;
                if (items == null || !items.Any())
                {
                    System.Windows.MessageBox.Show("Aucune pièce à exporter pour la sélection actuelle.", "Export CSV", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                // The default file name carries the current local date and time down to the
                // minute.
                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Filter = "Fichiers CSV (*.csv)|*.csv",
                    FileName = $"Pieces_Comptables_POSVEEP_{DateTime.Now:yyyyMMdd_HHmm}.csv"
                };

                // Cancelling the dialog writes nothing and shows no message.
                if (saveFileDialog.ShowDialog() == true)
                {
                    var csv = new System.Text.StringBuilder();
                    // The header uses semicolon separators, matching the ten fields written per
                    // row below.
                    csv.AppendLine("NumeroPiece;Flux;TypePiece;Date_Periode;Tiers;Role;ModuleOrigine;MontantTTC;Statut;Notes");
                    
                    foreach (var doc in items)
                    {
                        // Every field is wrapped in double quotes. In ThirdPartyName and Notes,
                        // embedded double quotes are doubled, as CSV quoting expects. Null amounts
                        // are written as 0, with three decimals.
                        var line = $"\"{doc.DocumentNumber}\";\"{doc.FlowDirectionLabel}\";\"{doc.DocumentTypeLabel}\";\"{doc.DateFormatted}\";\"{doc.ThirdPartyName?.Replace("\"", "\"\"")}\";\"{doc.ThirdPartyRole}\";\"{doc.OriginModule}\";\"{(doc.AmountTtc ?? 0):N3}\";\"{doc.Status}\";\"{doc.Notes?.Replace("\"", "\"\"")}\"";
                        csv.AppendLine(line);
                    }

                    // Encoding.UTF8 makes WriteAllText emit a byte-order mark before the text, and
                    // any existing file at the chosen path is overwritten.
                    System.IO.File.WriteAllText(saveFileDialog.FileName, csv.ToString(), System.Text.Encoding.UTF8);
                    System.Windows.MessageBox.Show($"Export réussi : {items.Count} pièces exportées dans :\n{saveFileDialog.FileName}", "Export Réussi", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show("Erreur lors de l'export CSV : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The clicked button's Tag must hold the row's CentralAccountingDocumentItem; otherwise
        /// the click is ignored.
        /// </summary>
        private void BtnCentralDocView_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is CentralAccountingDocumentItem item)
            {
                ShowCentralDocumentPreview(item);
            }
        }

        /// <summary>
        /// This handler follows the same Tag check and opens the same preview as the view button.
        /// </summary>
        private void BtnCentralDocPrint_Click(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.Button btn && btn.Tag is CentralAccountingDocumentItem item)
            {
                ShowCentralDocumentPreview(item);
            }
        }

        /// <summary>
        /// Builds an A4 HTML rendering chosen by the runtime type of OriginalEntity, and shows it
        /// in a modal preview window owned by this window. Types with no branch only get an
        /// information message.
        /// </summary>
        private void ShowCentralDocumentPreview(CentralAccountingDocumentItem item)
        {
            try
            {
                // The company settings are read once and passed to whichever conversion branch
                // runs.
                var settings = GetCurrentCompanyDocumentSettings();
                string html = "";
                // This label-and-number string is passed to the preview window as its file name.
                string originalFileName = item.DocumentTypeLabel + " - " + item.DocumentNumber;

                if (item.OriginalEntity is Invoice inv)
                {
                    // The full invoice is reloaded by Id through the commercial service. If the
                    // service is null or returns null, the entity held by the row is used as it
                    // is.
                    var detail = _commercialService?.GetInvoiceDetail(inv.Id) ?? inv;
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromInvoice(detail, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is BravoLia.Core.Models.DeliveryNote dn)
                {
                    var detail = _commercialService?.GetDeliveryNoteDetail(dn.Id) ?? dn;
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromDeliveryNote(detail, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is BravoLia.Core.Models.StockOutNote sor)
                {
                    // Stock-out notes are converted directly from the row's entity, with no
                    // reload; credit notes, purchase receipts and supplier returns below are
                    // handled the same way.
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromStockOutNote(sor, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is Quote q)
                {
                    var detail = _commercialService?.GetQuoteDetail(q.Id) ?? q;
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromQuote(detail, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is SalesOrder so)
                {
                    var detail = _commercialService?.GetSalesOrderDetail(so.Id) ?? so;
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromSalesOrder(detail, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is CreditNote cn)
                {
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromCreditNote(cn, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is PurchaseInvoice pi)
                {
                    // Purchase invoices and purchase orders are reloaded through the purchase
                    // service, with the same fallback to the row's entity.
                    var detail = _purchaseService?.GetPurchaseInvoiceDetail(pi.Id) ?? pi;
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromPurchaseInvoice(detail, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is BravoLia.Core.Models.PurchaseReceipt pr)
                {
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromPurchaseReceipt(pr, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is PurchaseOrder po)
                {
                    var detail = _purchaseService?.GetPurchaseOrderDetail(po.Id) ?? po;
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromPurchaseOrder(detail, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is BravoLia.Core.Models.SupplierReturn sr)
                {
                    var docDetail = BravoLia.Printing.DocumentConversionService.FromSupplierReturn(sr, settings);
                    html = BravoLia.Printing.A4DocumentBuilder.BuildHtml(docDetail, null);
                }
                else if (item.OriginalEntity is BravoLia.Core.Models.FleetMission fm)
                {
                    // Fleet missions skip the document conversion and use their own builder, which
                    // takes the settings directly.
                    html = BravoLia.Printing.A4DocumentBuilder.BuildFleetMissionHtml(fm, settings, null);
                }
                else
                {
                    // Autres pièces : simple consultation
                    System.Windows.MessageBox.Show($"Consultation de la pièce {item.DocumentNumber} ({item.DocumentTypeLabel})", "Pièce Comptable", MessageBoxButton.OK, MessageBoxImage.Information);
                    // Returning here skips the preview window, since no HTML was built for this
                    // type.
                    return;
                }

                // An empty HTML result opens no window and shows no message.
                if (!string.IsNullOrEmpty(html))
                {
                    var previewWin = new DocumentPreviewWindow(html, originalFileName, item.Status, item.DocumentNumber)
                    {
                        Owner = this
                    };
                    // ShowDialog blocks until the preview is closed.
                    previewWin.ShowDialog();
                }
            }
            catch (Exception ex)
            {
                // Errors from the service calls, the conversion or the HTML build all end here and
                // are shown to the user.
                System.Windows.MessageBox.Show("Erreur lors de l'affichage de la pièce : " + ex.Message, "Erreur Aperçu", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Switches the main area to the withholding view: all views are hidden, this one is shown
        /// and the user dropdown is closed.
        /// </summary>
        private void NavRetenueSource_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            if (ViewRetenueSource != null) ViewRetenueSource.Visibility = Visibility.Visible;
            if (PopupUserDropdown != null) PopupUserDropdown.IsOpen = false;

            // Définir la date par défaut à aujourd'hui
            if (DpRsDocDate != null && !DpRsDocDate.SelectedDate.HasValue)
            {
                // The date is set only when the picker is empty, so a date chosen on an earlier
                // visit is kept.
                DpRsDocDate.SelectedDate = DateTime.Today;
            }

            // Peupler les listes déroulantes des tiers
            PopulateWithholdingThirdParties();
            // The registry is loaded after the third-party lists are filled.
            LoadWithholdingRegistry();
            // The amounts are calculated last, after the lists and the registry have been loaded.
            CalculateWithholdingAmounts();
        }
    }
}
