/*
 * Handles the cashier screens for voiding a ticket, credit sales and the credit ledger, and the
 * forms that create loyalty cards, rewards, rules and tiers. Voiding writes the new status
 * straight to SQLite, then records a refund cash movement, and puts the old status back if that
 * fails. The credit ledger keeps one loaded list in _creditSales; the search box and the type
 * filter each build the grid from that full list, so the latest filter replaces the other.
 * Handlers that act on one credit entry use _selectedCreditEntry, while the row print button uses
 * its own DataContext. Each loyalty save hands a new object to the loyalty service and reloads
 * that panel's grid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Dapper;
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using BravoLia.Sync;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Voids the ticket found earlier. It needs a selected sale that is not already voided,
        /// plus an explicit Yes from the user. An error at any step ends in one error message.
        /// </summary>
        private void BtnConfirmVoidTicket_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (_selectedSaleForVoid == null)
                {
                    MessageBox.Show("Veuillez d'abord rechercher et sélectionner un ticket valide à annuler.", "Attention", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // Compares the exact string "VOIDED", so a status with any other casing would not
                // be caught here.
                if (_selectedSaleForVoid.Status == "VOIDED")
                {
                    MessageBox.Show("Ce ticket a déjà été annulé précédemment.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }

                var confirm = MessageBox.Show($"Êtes-vous sûr de vouloir ANNULER DÉFINITIVEMENT le ticket {_selectedSaleForVoid.InvoiceNumber} d'un montant de {_selectedSaleForVoid.TotalAmount:N3} DT ?\nCette opération est irréversible et sera enregistrée dans l'audit.", "Confirmation Annulation", MessageBoxButton.YesNo, MessageBoxImage.Warning);
                if (confirm != MessageBoxResult.Yes) return;

                using var conn = _sqliteContext.CreateConnection();
                // The status update and the refund movement below run as separate calls with no
                // shared transaction; if recording the refund fails, the previous status is
                // restored before the catch reports the error.
                conn.Execute("UPDATE sales SET status = 'VOIDED', voided_at = @Now WHERE id = @Id;", new { Id = _selectedSaleForVoid.Id.ToString(), Now = DateTime.UtcNow.ToString("o") });

                try
                {
                    // The refund movement is only recorded while a cash session is open. With no
                    // session, the sale is still voided but the drawer gets no matching OUT
                    // movement.
                    if (_currentSession != null)
                    {
                        // Refunds the full ticket total as one OUT movement, with the invoice
                        // number as its document number.
                        _sessionService.RecordCashMovement(new CashMovement
                        {
                            TenantId = _tenantId,
                            StoreId = _storeId,
                            TerminalId = _terminalId,
                            SessionId = _currentSession.Id,
                            UserId = _cashierId,
                            UserName = _currentUser?.DisplayName ?? "Caissier",
                            Type = "REFUND",
                            Direction = "OUT",
                            Amount = _selectedSaleForVoid.TotalAmount,
                            Reason = "Annulation ticket " + _selectedSaleForVoid.InvoiceNumber,
                            DocumentNumber = _selectedSaleForVoid.InvoiceNumber,
                            Status = "ACTIVE",
                            CreatedAt = DateTime.UtcNow
                        });
                    }
                }
                catch
                {
                    // The restore values come from _selectedSaleForVoid, which still holds the
                    // state from before the void because only the database row was changed. A null
                    // VoidedAt is passed as a null parameter. The rethrow then sends control to
                    // the outer catch.
                    conn.Execute("UPDATE sales SET status = @Status, voided_at = @VoidedAt WHERE id = @Id;", new { Id = _selectedSaleForVoid.Id.ToString(), Status = _selectedSaleForVoid.Status, VoidedAt = _selectedSaleForVoid.VoidedAt?.ToString("o") });
                    throw;
                }

                MessageBox.Show("Le ticket " + _selectedSaleForVoid.InvoiceNumber + " a été annulé avec succès.", "Ticket Annulé", MessageBoxButton.OK, MessageBoxImage.Information);
                // Reuses the close handler to hide the void modal, only after the status and the
                // refund have both succeeded.
                BtnCloseVoidTicketModal_Click(sender, e);
                // Asks for a cloud sync only after a successful void. The call is skipped when no
                // sync service exists.
                _cloudSyncService?.TriggerInstantSync("VoidSale");
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'annulation : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Does two jobs. With items in the cart it runs a credit sale; with an empty or null cart
        /// it opens the credit ledger.
        /// </summary>
        private void BtnPosVenteCredit_Click(object sender, RoutedEventArgs e)
        {
            if (_cartItems != null && _cartItems.Any())
            {
                if (_posSelectedCustomer == null)
                {
                    var res = MessageBox.Show("Une vente à crédit nécessite d'associer un compte client.\n\nSouhaitez-vous rechercher ou sélectionner un client maintenant ?", "Sélection Client Requise", MessageBoxButton.YesNo, MessageBoxImage.Question);
                    // Opens the customer search but still returns, so the cashier has to press the
                    // credit button again once a customer is chosen.
                    if (res == MessageBoxResult.Yes) BtnPosSearchCustomer_Click(sender, e);
                    return;
                }

                // The amount shown is the sum of Quantity × UnitPrice over the cart. For example,
                // 2 × 1.500 plus 1 × 3.250 gives 6.250, shown with three decimals.
                var confirm = MessageBox.Show($"Valider la vente à crédit de {_cartItems.Sum(i => i.Quantity * i.UnitPrice):N3} DT pour le client {_posSelectedCustomer.Name} ?", "Confirmation Vente à Crédit", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (confirm == MessageBoxResult.Yes)
                {
                    ProcessPayment("CREDIT");
                }
                return;
            }
            NavEspaceCredit_Click(sender, e);
        }

        private void BtnRefreshEspaceCredit_Click(object sender, RoutedEventArgs e)
        {
            RefreshEspaceCredit();
        }

        private void BtnCloseEspaceCredit_Click(object sender, RoutedEventArgs e)
        {
            HideAllViews();
            // Hides every view first, then shows the POS view. If ViewPos is null, all views stay
            // hidden.
            if (ViewPos != null) ViewPos.Visibility = Visibility.Visible;
        }

        private void RefreshEspaceCredit()
        {
            try
            {
                // Sales are reloaded on every refresh so new credit entries appear.
                LoadCreditSales();
                // Looks up the selected entry again by Id in the new list, so later actions use
                // the fresh amounts. If the entry is gone, the selection becomes null.
                if (_selectedCreditEntry != null) _selectedCreditEntry = _creditSales?.FirstOrDefault(c => c.Id == _selectedCreditEntry.Id);
                if (GridEspaceCredit != null)
                {
                    // Setting ItemsSource to null first makes the grid rebind, even when
                    // LoadCreditSales kept the same list reference.
                    GridEspaceCredit.ItemsSource = null;
                    GridEspaceCredit.ItemsSource = _creditSales;
                }
            }
            catch { }
        }

        private void TxtSearchCredit_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (GridEspaceCredit == null || _creditSales == null) return;
            // The search ignores case and matches any part of the customer name, document number
            // or details. A null field counts as no match, so "dup" finds "Dupont".
            var q = (sender as TextBox)?.Text?.Trim().ToLowerInvariant() ?? "";
            // An empty query brings back the full list, and with it any rows the type filter had
            // hidden.
            if (string.IsNullOrEmpty(q))
            {
                GridEspaceCredit.ItemsSource = _creditSales;
                return;
            }
            GridEspaceCredit.ItemsSource = _creditSales.Where(c =>
                (c.CustomerName?.ToLowerInvariant().Contains(q) ?? false) ||
                (c.DocumentNumber?.ToLowerInvariant().Contains(q) ?? false) ||
                (c.Details?.ToLowerInvariant().Contains(q) ?? false)
            ).ToList();
        }

        private void CmbCreditTypeFilter_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (GridEspaceCredit == null || _creditSales == null) return;
            // The filter is chosen from the visible text of the selected ComboBoxItem, not from a
            // Tag.
            var f = (CmbCreditTypeFilter?.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "";

            // "Non" is tested before "Réglé", so a label holding both words, such as "Non réglé",
            // lists the unpaid entries. If no word matches, the grid keeps what it shows.
            if (f.Contains("Tous") || string.IsNullOrEmpty(f))
                GridEspaceCredit.ItemsSource = _creditSales;
            else if (f.Contains("Non"))
                GridEspaceCredit.ItemsSource = _creditSales.Where(c => c.RemainingAmount > 0).ToList();
            else if (f.Contains("Réglé"))
                GridEspaceCredit.ItemsSource = _creditSales.Where(c => c.RemainingAmount <= 0).ToList();
        }

        private void GridEspaceCredit_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Only a CreditSaleEntry replaces the selection. Clearing the grid selection keeps the
            // previous entry in _selectedCreditEntry.
            if (GridEspaceCredit?.SelectedItem is CreditSaleEntry c) _selectedCreditEntry = c;
        }

        private void BtnNouveauCreditManuel_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (ModalNouveauCreditManuel != null)
                {
                    // Fills the customer and product choices again each time the form opens, so it
                    // shows the current data.
                    PopulateManuelCreditTiers();
                    PopulateManuelCreditProducts();
                    // The product lines from the last form are cleared before the list and sum are
                    // rebuilt, so a new form starts empty.
                    _manuelCreditProduitsList.Clear();
                    UpdateManuelCreditListAndSum();
                    if (TxtManuelCreditTotal != null) TxtManuelCreditTotal.Text = "0.000";
                    if (TxtManuelCreditAcompte != null) TxtManuelCreditAcompte.Text = "0.000";
                    // The default due date is 30 days after the local current date.
                    if (DpManuelCreditEcheance != null) DpManuelCreditEcheance.SelectedDate = DateTime.Now.AddDays(30);
                    if (TxtManuelCreditNote != null) TxtManuelCreditNote.Text = "";
                    if (TxtManuelCreditProduitQte != null) TxtManuelCreditProduitQte.Text = "1";
                    ModalNouveauCreditManuel.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void BtnAjouterProduitCreditManuel_Click(object sender, RoutedEventArgs e) => MessageBox.Show("Article ajouté© au dossier crédit.", "Article", MessageBoxButton.OK, MessageBoxImage.Information);

        private void BtnEnregistrerPaiementCredit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With nothing selected, the first entry that still has RemainingAmount > 0 is
                // used. If every entry is settled, the selection stays null and the warning
                // appears. An entry that is already selected is used as it is.
                if (_selectedCreditEntry == null && _creditSales != null && _creditSales.Any())
                    _selectedCreditEntry = _creditSales.FirstOrDefault(c => c.RemainingAmount > 0);
                if (_selectedCreditEntry == null) { MessageBox.Show("Veuillez sélectionner un dossier crédit non soldé dans la liste.", "Sélection Requise", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
                if (ModalPaiementCredit != null)
                {
                    if (TxtPaiementCreditInfo != null) TxtPaiementCreditInfo.Text = $"Client : {_selectedCreditEntry.CustomerName} | Reste dû : {_selectedCreditEntry.RemainingAmount:N3} DT";
                    // Fills in the whole remaining amount with three decimals as the default
                    // payment, so 125.5 becomes "125.500".
                    if (TxtMontantPaiementCredit != null) TxtMontantPaiementCredit.Text = _selectedCreditEntry.RemainingAmount.ToString("0.000");
                    ModalPaiementCredit.Visibility = Visibility.Visible;
                }
            }
            catch (Exception ex) { MessageBox.Show("Erreur : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void BtnPrintAllCredits_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Works on a copy of the loaded list. A null list is treated as empty and ends
                // with the empty-report message.
                var list = _creditSales?.ToList() ?? new List<CreditSaleEntry>();
                if (!list.Any()) { MessageBox.Show("Aucun dossier de crédit à imprimer.", "Rapport Vide", MessageBoxButton.OK, MessageBoxImage.Information); return; }
                var lines = new List<DocumentLineItem>();
                int idx = 1;
                // Three running totals over all entries. For example, totals 100 and 50 with 30
                // and 50 paid give tHt 150, tPaid 80, and tRem summed from the stored remaining
                // amounts.
                decimal tHt = 0, tPaid = 0, tRem = 0;
                foreach (var c in list)
                {
                    tHt += c.TotalAmount; tPaid += c.AmountPaid; tRem += c.RemainingAmount;
                    // Each credit entry becomes one line with quantity 1, where the unit price, HT
                    // total and TTC total all equal the entry total.
                    lines.Add(new DocumentLineItem { LineIndex = idx++, Reference = c.DocumentNumber, Designation = $"{c.CustomerName} - {c.ProductSummary} (Échéance: {c.DueDate:dd/MM/yyyy})", Quantity = 1, UnitPriceHT = c.TotalAmount, TotalHT = c.TotalAmount, TotalTTC = c.TotalAmount });
                }
                // TotalTTC equals tHt, so no tax is added. The report number uses the local date
                // and time to the minute, so two reports made in the same minute get the same
                // number.
                var doc = new UnifiedDocument { DocumentType = "RAPPORT_CREDITS", DocumentTitle = "RELEVÉ GLOBAL DES CRÉDITS & DETTES", DocumentNumber = $"REL-CRD-{DateTime.Now:yyyyMMdd-HHmm}", DocumentDate = DateTime.Now, Company = GetCurrentCompanyDocumentSettings(), Status = "GÉNÉRÉ", Lines = lines, SubTotalHT = tHt, TotalTTC = tHt, PaidAmount = tPaid, RemainingAmount = tRem, Notes = $"• Total Créances/Dettes : {tHt:N3} DT\n• Total Encaissé/Réglé : {tPaid:N3} DT\n• Solde Reste Dûû Global : {tRem:N3} DT" };
                var prev = new DocumentPreviewWindow(doc) { Owner = this };
                prev.ShowDialog();
            }
            catch (Exception ex) { MessageBox.Show("Erreur lors de la génération de l'impression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void BtnPrintSingleCredit_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The entry comes from the clicked row button's DataContext, not from the grid
                // selection. Any other sender does nothing.
                if (sender is Button b && b.DataContext is CreditSaleEntry c)
                {
                    // Calls ToUpperInvariant on Status, so a null status throws. The catch below
                    // then shows it as a print error.
                    var doc = new UnifiedDocument { DocumentType = "FICHE_CREDIT", DocumentTitle = "DOSSIER DE CRÉDIT - " + c.DocumentNumber, DocumentNumber = c.DocumentNumber, DocumentDate = c.CreatedAt, DueDate = c.DueDate, Customer = new DocumentParty { Name = c.CustomerName, Phone = c.CustomerPhone, CurrentDebtBalance = c.RemainingAmount }, Company = GetCurrentCompanyDocumentSettings(), Status = c.Status.ToUpperInvariant(), Lines = new List<DocumentLineItem> { new() { LineIndex = 1, Reference = c.DocumentNumber, Designation = c.ProductSummary, Quantity = 1, UnitPriceHT = c.TotalAmount, TotalHT = c.TotalAmount, TotalTTC = c.TotalAmount } }, SubTotalHT = c.TotalAmount, TotalTTC = c.TotalAmount, PaidAmount = c.AmountPaid, RemainingAmount = c.RemainingAmount, Notes = $"Dossier de crédit archivé. Date d'échéance : {c.DueDate:dd/MM/yyyy}. Reste à recouvrer : {c.RemainingAmount:N3} DT." };
                    var prev = new DocumentPreviewWindow(doc) { Owner = this };
                    prev.ShowDialog();
                }
            }
            catch (Exception ex) { MessageBox.Show("Erreur d'impression : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Does the same reload as the ledger refresh button.
        /// </summary>
        private void BtnRefreshLedger_Click(object sender, RoutedEventArgs e) => RefreshEspaceCredit();

        private void LoadLoyaltyDashboard() { }
        /// <summary>
        /// The loyalty forms below store what is typed through the loyalty service and reload
        /// their grid. An unreadable number counts as 0, like an empty one (ParsePriceInput).
        /// </summary>
        private void BtnNewCard_Click(object sender, RoutedEventArgs e)
        {
            // Each item is an anonymous object with Id and a "code - name" label. Saving only goes
            // on when the combobox's SelectedValue is a Guid.
            CmbLoyaltyCardCustomer.ItemsSource = _customerService.GetCustomers().Select(c => new { Id = c.Id, DisplayName = $"{c.Code} - {c.Name}" }).ToList();
            // Suggests a number made of "FID-", the UTC year and a random value from 1000 to 9998,
            // because Next's upper bound is exclusive. A clash with an existing card is not
            // checked here.
            TxtLoyaltyCardNumber.Text = $"FID-{DateTime.UtcNow:yyyy}-{new Random().Next(1000, 9999)}";
            if (ModalLoyaltyCardForm != null) ModalLoyaltyCardForm.Visibility = Visibility.Visible;
        }
        private void BtnCloseLoyaltyCardForm_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyCardForm != null) ModalLoyaltyCardForm.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// The card starts from the customer's stored points and tier, since saving a card also
        /// writes its balance and tier onto the customer.
        /// </summary>
        private void BtnSaveLoyaltyCard_Click(object sender, RoutedEventArgs e)
        {
            // A missing selection, or a value that is not a Guid, stops the save with a warning.
            if (CmbLoyaltyCardCustomer.SelectedValue is not Guid customerId)
            {
                MessageBox.Show("Veuillez choisir le client de la carte.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            string number = TxtLoyaltyCardNumber.Text.Trim();
            // A number cleared by the user is generated again in the same way as the suggested
            // one.
            if (string.IsNullOrEmpty(number)) number = $"FID-{DateTime.UtcNow:yyyy}-{new Random().Next(1000, 9999)}";
            // This lookup is outside the try below. If it returns null, the card starts at 0
            // points with tier "BRONZE".
            var customer = _customerService.GetCustomerById(customerId);
            try
            {
                // The barcode is the card number itself, and both point counters start at the
                // customer's current points.
                _loyaltyService.SaveCard(new LoyaltyCard { TenantId = _tenantId, CustomerId = customerId, CardNumber = number, Barcode = number, CurrentPoints = customer?.LoyaltyPoints ?? 0, LifetimePoints = customer?.LoyaltyPoints ?? 0, Tier = customer?.LoyaltyTierName ?? "BRONZE" });
            }
            catch (Exception ex) { MessageBox.Show("Erreur lors de l'enregistrement de la carte : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            MessageBox.Show("✔ Carte de fidélité créée et activée avec succès !", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
            if (ModalLoyaltyCardForm != null) ModalLoyaltyCardForm.Visibility = Visibility.Collapsed;
            // Reloads only the cards panel. It runs only after a successful save, because the
            // catch returns first.
            PopulateLoyaltySubPanelData("PanelLoyaltyCards");
        }
        private void BtnNewReward_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyRewardForm != null) ModalLoyaltyRewardForm.Visibility = Visibility.Visible; }
        private void BtnCloseLoyaltyRewardForm_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyRewardForm != null) ModalLoyaltyRewardForm.Visibility = Visibility.Collapsed; }
        private void BtnSaveLoyaltyReward_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtLoyaltyRewardName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom de la récompense.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A failed parse leaves 0 points. Because the field is an int, both "abc" and "12.5"
            // give 0.
            int.TryParse(TxtLoyaltyRewardPointsCost.Text.Trim(), out int pointsCost);
            // SaveReward is not inside a try, so an exception leaves the modal open and goes out
            // of this handler.
            _loyaltyService.SaveReward(new LoyaltyReward { Name = name, PointsCost = pointsCost, RewardValueDT = ParsePriceInput(TxtLoyaltyRewardValue.Text) });
            MessageBox.Show("✔ Récompense fidélité enregistrée !", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information); if (ModalLoyaltyRewardForm != null) ModalLoyaltyRewardForm.Visibility = Visibility.Collapsed;
            PopulateLoyaltySubPanelData("PanelLoyaltyRewards");
        }
        private void BtnNewRule_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyRuleForm != null) ModalLoyaltyRuleForm.Visibility = Visibility.Visible; }
        private void BtnCloseLoyaltyRuleForm_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyRuleForm != null) ModalLoyaltyRuleForm.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// The day is matched with the French day name of the sale (lundi ... dimanche).
        /// </summary>
        private void BtnSaveLoyaltyRule_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtLoyaltyRuleName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom de la règle.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A bonus that is empty or can't be read becomes 0 points.
            int.TryParse(TxtLoyaltyRuleBonusPoints.Text.Trim(), out int bonusPoints);
            string day = TxtLoyaltyRuleDayOfWeek.Text.Trim();
            // The rule type comes from the Tag of the selected item. It falls back to
            // "DAY_MULTIPLIER" when nothing is selected or the item has no Tag.
            _loyaltyService.SaveRule(new LoyaltyRule
            {
                TenantId = _tenantId, Name = name, RuleType = (CmbLoyaltyRuleType.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "DAY_MULTIPLIER",
                Multiplier = ParsePriceInput(TxtLoyaltyRuleMultiplier.Text), BonusPoints = bonusPoints, DayOfWeek = day == "" ? null : day, MinSpend = ParsePriceInput(TxtLoyaltyRuleMinSpend.Text)
            });
            MessageBox.Show("✔ Règle d'accumulation de points enregistrée !", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information); if (ModalLoyaltyRuleForm != null) ModalLoyaltyRuleForm.Visibility = Visibility.Collapsed;
            PopulateLoyaltySubPanelData("PanelLoyaltyRules");
        }
        private void BtnNewTier_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyTierForm != null) ModalLoyaltyTierForm.Visibility = Visibility.Visible; }
        private void BtnCloseLoyaltyTierForm_Click(object sender, RoutedEventArgs e) { if (ModalLoyaltyTierForm != null) ModalLoyaltyTierForm.Visibility = Visibility.Collapsed; }
        private void BtnSaveLoyaltyTier_Click(object sender, RoutedEventArgs e)
        {
            string name = TxtLoyaltyTierName.Text.Trim();
            if (string.IsNullOrEmpty(name))
            {
                MessageBox.Show("Veuillez saisir le nom du palier.", "Validation", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A minimum that can't be read becomes 0, so the tier applies from the first point.
            int.TryParse(TxtLoyaltyTierMinPoints.Text.Trim(), out int minPoints);
            string color = TxtLoyaltyTierColor.Text.Trim();
            try
            {
                // An empty colour field is stored as "#CD7F32".
                _loyaltyService.SaveTier(new LoyaltyTier { Name = name, MinPointsRequired = minPoints, DiscountRatePercent = ParsePriceInput(TxtLoyaltyTierDiscount.Text), Color = color == "" ? "#CD7F32" : color });
            }
            catch (Exception ex) { MessageBox.Show("Erreur lors de l'enregistrement du palier : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error); return; }
            MessageBox.Show("✔ Palier VIP / Fidélité enregistré !", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information); if (ModalLoyaltyTierForm != null) ModalLoyaltyTierForm.Visibility = Visibility.Collapsed;
            PopulateLoyaltySubPanelData("PanelLoyaltyTiers");
        }
        private void BtnDeleteTier_Click(object sender, RoutedEventArgs e)
        {
            // Runs only for a Button whose DataContext is a LoyaltyTier, meaning the row's own
            // tier. Any other sender returns without asking.
            if (sender is not Button { DataContext: LoyaltyTier tier }) return;
            if (MessageBox.Show("Êtes-vous sûr de vouloir supprimer ce palier ?", "Confirmation", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Deletes by Id with no try, so a failure goes out of the handler before the success
            // message.
            _loyaltyService.DeleteTier(tier.Id);
            MessageBox.Show("Palier supprimé.", "Fidélité", MessageBoxButton.OK, MessageBoxImage.Information);
            PopulateLoyaltySubPanelData("PanelLoyaltyTiers");
        }

        private void BtnPreviewLoyaltyCard_Click(object sender, RoutedEventArgs e)
        {
            // Only shows the preview modal. This handler fills in no card data.
            if (ModalLoyaltyCardPreview != null) ModalLoyaltyCardPreview.Visibility = Visibility.Visible;
        }

        private void BtnCloseLoyaltyCardPreview_Click(object sender, RoutedEventArgs e)
        {
            // Hides the preview modal. Nothing else about the loyalty panels changes.
            if (ModalLoyaltyCardPreview != null) ModalLoyaltyCardPreview.Visibility = Visibility.Collapsed;
        }
    }
}
