/*
 * Event handlers and loaders for the window's cash-drawer screens and its restaurant floor. A
 * count by denomination fills the counted-cash box. That box drives a live discrepancy readout and
 * the Z closure. Expenses and bank deposits are checked from text boxes, recorded through services
 * against the current session, shown as printable slips, and then their grids are reloaded. A
 * normal or forced closure produces a Z report, opens a new session straight away and reloads the
 * closure view, so the cash handlers all read _currentSession. Restaurant zone buttons and table
 * tiles are built in code, coloured by status text, and route clicks to table selection.
 */
using BravoLia.Application;
using BravoLia.Core.Models;
using BravoLia.Persistence;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Dapper;
using Microsoft.Data.Sqlite;
using BravoLia.Printing;
using WpfMedia = System.Windows.Media;
using WpfInput = System.Windows.Input;
using WpfShapes = System.Windows.Shapes;
using WpfPoint = System.Windows.Point;
using WpfColor = System.Windows.Media.Color;
using WpfSize = System.Windows.Size;
using WpfRect = System.Windows.Rect;
using WpfLine = System.Windows.Shapes.Line;
using TicketGenerator = BravoLia.Printing.TicketGenerator;
using BravoLia.UI;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        // --- COMPTAGE AVANCé ESPèCES (BILLETS ET PIèCES TND) ---
        private void RecalculateDenominations()
        {
            // Adds up TotalAmount over every denomination row. For example, rows of 20.000 and
            // 5.500 show "25.500 DT", with the N3 group separators of the current culture.
            decimal sum = _denominations.Sum(d => d.TotalAmount);
            TxtDenomTotalComputed.Text = $"{sum:N3} DT";
        }

        private void BtnOpenDenomModal_Click(object sender, RoutedEventArgs e)
        {
            // The total is recalculated before the modal is shown, so it matches the rows as they
            // stand now.
            RecalculateDenominations();
            ModalDenominations.Visibility = Visibility.Visible;
        }

        private void BtnCloseDenomModal_Click(object sender, RoutedEventArgs e)
        {
            ModalDenominations.Visibility = Visibility.Collapsed;
        }

        private void BtnApplyDenominations_Click(object sender, RoutedEventArgs e)
        {
            // The sum is recomputed here rather than read from the modal's label, so the value
            // applied is the exact decimal.
            decimal sum = _denominations.Sum(d => d.TotalAmount);
            // The plain three-decimal format is parsed again by TxtCountedCash_TextChanged and
            // BtnCloseZ_Click. Setting Text raises TextChanged, so the discrepancy readout updates
            // at once.
            TxtCountedCash.Text = $"{sum:0.000}";
            ModalDenominations.Visibility = Visibility.Collapsed;
        }

        // --- DéPENSES & PETITE CAISSE ---
        private void LoadExpensesView()
        {
            // With no expense service nothing is loaded, and the category list and grid keep
            // whatever they held.
            if (_expenseService == null) return;
            var cats = _expenseService.GetCategories().ToList();
            CmbExpenseCategory.ItemsSource = cats;
            // Selecting the first category raises CmbExpenseCategory_SelectionChanged, which fills
            // in the ceiling warning for it.
            if (cats.Any()) CmbExpenseCategory.SelectedIndex = 0;

            // Only expenses of the current session are listed.
            GridExpenses.ItemsSource = _expenseService.GetExpenses(_currentSession!.Id).ToList();
        }

        private void CmbExpenseCategory_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectedItem is null when the selection is cleared, and the previous warning text
            // then stays.
            var cat = CmbExpenseCategory.SelectedItem as Core.Models.ExpenseCategory;
            if (cat != null)
            {
                TxtExpenseWarning.Text = $"ℹ\uFE0F Catégorie '{cat.Name}' : Plafond sans approbation manager = {cat.MaxAllowedWithoutApproval:N3} DT.";
            }
        }

        private void BtnSaveExpense_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in this order: category, amount, beneficiary, description. The first one
            // that fails shows a warning and returns, so nothing is recorded.
            var selectedCat = CmbExpenseCategory.SelectedItem as Core.Models.ExpenseCategory;
            if (selectedCat == null)
            {
                MessageBox.Show("Veuillez sélectionner une catégorie de dûpense.", "Champ Obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // Removes a trailing "DT" so "12.500 DT" parses, using the current culture. Text that
            // is not a number, zero and negative amounts are all rejected.
            if (!decimal.TryParse(TxtExpenseAmount.Text.Replace("DT", "").Trim(), out decimal amount) || amount <= 0m)
            {
                MessageBox.Show("Veuillez saisir un montant valide supérieur é 0.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string beneficiary = TxtExpenseBeneficiary.Text.Trim();
            if (string.IsNullOrWhiteSpace(beneficiary))
            {
                MessageBox.Show("Veuillez saisir le nom du bénéficiaire ou fournisseur.", "Champ Obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string desc = TxtExpenseDescription.Text.Trim();
            if (string.IsNullOrWhiteSpace(desc))
            {
                MessageBox.Show("Veuillez saisir une description ou justification.", "Champ Obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var expense = new Core.Models.Expense
            {
                TenantId = _tenantId,
                StoreId = _storeId,
                TerminalId = _terminalId,
                SessionId = _currentSession!.Id,
                CategoryId = selectedCat.Id,
                CategoryName = selectedCat.Name,
                Amount = amount,
                Beneficiary = beneficiary,
                Description = desc,
                ReceiptNumber = string.IsNullOrWhiteSpace(TxtExpenseReceipt.Text) ? null : TxtExpenseReceipt.Text.Trim(),
                UserId = _cashierId,
                UserName = "Caissier Démo"
            };

            try
            {
                // The form is cleared only after RecordExpense returns, so a failed save keeps the
                // user's input for another try.
                var savedExpense = _expenseService.RecordExpense(expense, false);
                TxtExpenseAmount.Text = "0.000";
                TxtExpenseBeneficiary.Text = "";
                TxtExpenseDescription.Text = "";
                TxtExpenseReceipt.Text = "";

                // The slip is built from the object returned by the service, not from the local
                // expense.
                string slip = TicketGenerator.GenerateExpenseSlip(savedExpense, "CyvaRia Hyper Store");
                ShowReportPreview("Bon de Dûpense Caisse", slip);
                
                // Reloading also resets the category combo to its first entry.
                LoadExpensesView();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de l'enregistréement : " + ex.Message, "Erreur Dûpense", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPrintExpenseSlip_Click(object sender, RoutedEventArgs e)
        {
            // Handles the print buttons inside grid rows. The row's Expense comes from the
            // button's DataContext, and any other sender or context does nothing.
            var btn = sender as Button;
            if (btn != null && btn.DataContext is Core.Models.Expense exp)
            {
                string slip = TicketGenerator.GenerateExpenseSlip(exp, "CyvaRia Hyper Store");
                ShowReportPreview("Bon de Dûpense " + exp.ExpenseNumber, slip);
            }
        }

        private void BtnRefreshExpenses_Click(object sender, RoutedEventArgs e)
        {
            LoadExpensesView();
        }

        // --- VERSEMENTS BANCAIRES ---
        private void LoadBankDepositsView()
        {
            // Without a deposit service the grid is left unchanged.
            if (_depositService == null) return;
            GridBankDeposits.ItemsSource = _depositService.GetDeposits(_currentSession!.Id).ToList();
        }

        private void BtnSaveBankDeposit_Click(object sender, RoutedEventArgs e)
        {
            // Same amount rule as for expenses: "DT" is removed, and the value must parse and be
            // above zero.
            if (!decimal.TryParse(TxtDepositAmount.Text.Replace("DT", "").Trim(), out decimal amount) || amount <= 0m)
            {
                MessageBox.Show("Veuillez saisir un montant de versement valide supérieur é 0.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            string slipRef = TxtDepositSlipRef.Text.Trim();
            // Only the amount and the slip reference are required. Bank name, account, depositor
            // and notes may be empty.
            if (string.IsNullOrWhiteSpace(slipRef))
            {
                MessageBox.Show("Veuillez saisir le numéro de bordereau de remise bancaire.", "Champ Obligatoire", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var deposit = new Core.Models.BankDeposit
            {
                TenantId = _tenantId,
                StoreId = _storeId,
                TerminalId = _terminalId,
                SessionId = _currentSession!.Id,
                BankName = TxtDepositBankName.Text.Trim(),
                AccountNumber = TxtDepositAccountNum.Text.Trim(),
                ReferenceSlip = slipRef,
                Amount = amount,
                DepositorName = TxtDepositDepositor.Text.Trim(),
                Notes = TxtDepositNotes.Text.Trim(),
                UserId = _cashierId,
                UserName = "Caissier Démo"
            };

            try
            {
                // After success only amount, slip reference and notes are cleared. Bank name,
                // account number and depositor stay filled for the next deposit.
                var savedDep = _depositService.RecordDeposit(deposit);
                TxtDepositAmount.Text = "0.000";
                TxtDepositSlipRef.Text = "";
                TxtDepositNotes.Text = "";

                string slip = TicketGenerator.GenerateBankDepositSlip(savedDep, "CyvaRia Hyper Store");
                ShowReportPreview("Bordereau de Versement Bancaire", slip);

                LoadBankDepositsView();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors du versement : " + ex.Message, "Erreur Versement", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnPrintBankDepositSlip_Click(object sender, RoutedEventArgs e)
        {
            // Row print button. It works only when the button's DataContext is a BankDeposit.
            var btn = sender as Button;
            if (btn != null && btn.DataContext is Core.Models.BankDeposit dep)
            {
                var slip = TicketGenerator.GenerateBankDepositSlip(dep, "CyvaRia Hyper Store");
                ShowReportPreview("Bordereau Versement " + dep.DepositNumber, slip);
            }
        }

        private void BtnRefreshBankDeposits_Click(object sender, RoutedEventArgs e)
        {
            LoadBankDepositsView();
        }

        // --- CLôTURE Z ---
        private void LoadClosureView()
        {
            // All closure figures come from a single CalculateMetrics call for the current
            // session.
            var metrics = _sessionService.CalculateMetrics(_currentSession!.Id);
            TxtCloseSessionNum.Text = "Session N° " + _currentSession.SessionNumber;
            TxtCloseOpening.Text = $"{metrics.OpeningAmount:N3} DT";
            TxtCloseCashSales.Text = $"{metrics.CashSalesAmount:N3} DT";
            TxtCloseSalesCount.Text = $"{metrics.TotalSalesCount} vente(s)";
            // Card, check and transfer sales are shown together as one non-cash total.
            TxtCloseCardSales.Text = $"{metrics.CardSalesAmount + metrics.CheckSalesAmount + metrics.TransferSalesAmount:N3} DT";
            // Expenses and bank deposits are shown together as money taken out of the drawer.
            TxtCloseDecaissements.Text = $"{metrics.ExpensesAmount + metrics.BankDepositsAmount:N3} DT";
            TxtCloseExpectedCash.Text = $"{metrics.ExpectedCashInDrawer:N3} DT";
            // The counted cash is prefilled with the expected amount. The resulting TextChanged
            // then shows a zero discrepancy until the user edits it.
            TxtCountedCash.Text = $"{metrics.ExpectedCashInDrawer:0.000}";

            // Calls the movements handler directly to fill the movements grid for this session.
            BtnRefreshMovements_Click(this, new RoutedEventArgs());
        }

        private void TxtCountedCash_TextChanged(object sender, TextChangedEventArgs e)
        {
            // While the text does not parse, for instance during typing, the last discrepancy text
            // and colour stay unchanged.
            if (decimal.TryParse(TxtCountedCash.Text, out decimal counted))
            {
                // Metrics are queried again on each parsed change, so expected cash reflects any
                // movement recorded since the view loaded.
                var metrics = _sessionService.CalculateMetrics(_currentSession!.Id);
                // Example: expected 250.000 and counted 248.500 give -1.500, labelled [MANQUANT]
                // in orange-red. A positive difference is blue and exactly zero is green.
                decimal diff = counted - metrics.ExpectedCashInDrawer;
                TxtDiscrepancy.Text = $"{diff:N3} DT " + (diff == 0 ? "[EXACT]" : (diff > 0 ? "[EXCéDENT]" : "[MANQUANT]"));
                TxtDiscrepancy.Foreground = diff == 0 ? WpfMedia.Brushes.LightGreen : (diff > 0 ? WpfMedia.Brushes.CornflowerBlue : WpfMedia.Brushes.OrangeRed);
            }
        }

        private void BtnReportX_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The X report is generated and previewed, and the session stays open.
                var reportData = _sessionService.GenerateReportX(_currentSession!.Id, _cashierId, "Caissier Démo");
                var rawText = TicketGenerator.GenerateReportX(reportData);
                ShowReportPreview("Rapport X — " + reportData.ReportNumber, rawText);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur générération Rapport X : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCloseZ_Click(object sender, RoutedEventArgs e)
        {
            // Counted cash is read from the text box, which the denomination modal may have
            // filled.
            if (!decimal.TryParse(TxtCountedCash.Text, out decimal cashCounted))
            {
                MessageBox.Show("Veuillez saisir un montant valide d'espèces comptées.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            var metrics = _sessionService.CalculateMetrics(_currentSession!.Id);
            // Expected cash is recalculated at closing time and is not taken from the displayed
            // label.
            decimal discrepancy = cashCounted - metrics.ExpectedCashInDrawer;
            string justification = TxtVarianceReason.Text.Trim();

            // Any non-zero difference needs a reason. For example, counted 100.000 against
            // expected 100.500 gives -0.500, which blocks closure and focuses the reason box until
            // text is entered.
            if (discrepancy != 0m && string.IsNullOrWhiteSpace(justification))
            {
                MessageBox.Show($"Un éÉcart de caisse de {discrepancy:N3} DT a été détecté.\nVous devez obligatoirement saisir une justification pour la clôture Z.", "Justification Requise", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtVarianceReason.Focus();
                return;
            }

            var result = MessageBox.Show("ÊÊtes-vous sûr de vouloir CLÔTURER DûFINITIVEMENT cette session de caisse ?\nUn Rapport Z officiel et immuable sera généréré.",
                "Confirmation Clôture Z", MessageBoxButton.YesNo, MessageBoxImage.Question);

            // Any answer other than Yes leaves the session open.
            if (result != MessageBoxResult.Yes) return;

            try
            {
                // A copy of the current denomination rows is handed to CloseSession.
                var denomList = _denominations.ToList();
                
                var reportZData = _sessionService.CloseSession(
                    _currentSession.Id,
                    cashCounted,
                    justification,
                    _cashierId,
                    "Caissier Démo",
                    denomList);

                // The Z text is produced from the report data returned by CloseSession.
                string zText = TicketGenerator.GenerateReportZ(reportZData);
                ShowReportPreview("Rapport Z Clôture — " + reportZData.ReportNumber, zText);

                // Réouvrir une nouvelle session de caisse après clôture
                _currentSession = _sessionService.OpenSession(_tenantId, _storeId, 150.0m, _terminalId, _cashierId, "Caissier Démo", "Nouvelle session après clôture Z");
                // Reloads the closure view so it shows the figures of the session just opened.
                LoadClosureView();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur lors de la clôture : " + ex.Message, "Erreur Clôture", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnForceClose_Click(object sender, RoutedEventArgs e)
        {
            // Interaction.InputBox returns an empty string when cancelled, and the blank check
            // below then aborts.
            string reason = Microsoft.VisualBasic.Interaction.InputBox(
                "Veuillez saisir le motif impérieux du forçage de clôture (ex: incident technique, dûpart imprévu) :",
                "Forçage Clôture Caisse",
                "Incident de service");

            if (string.IsNullOrWhiteSpace(reason)) return;

            try
            {
                // A forced close passes no counted amount and null in the last position, unlike
                // the normal closure, which passes the count and the denominations.
                var reportZData = _sessionService.ForceCloseSession(
                    _currentSession!.Id,
                    reason,
                    _cashierId,
                    "Gérant / Superviseur",
                    null);

                string zText = TicketGenerator.GenerateReportZ(reportZData);
                ShowReportPreview("Rapport Z (FORCé) — " + reportZData.ReportNumber, zText);

                // As after a normal closure, a new session is opened with the same fixed amount,
                // and the view is reloaded.
                _currentSession = _sessionService.OpenSession(_tenantId, _storeId, 150.0m, _terminalId, _cashierId, "Caissier Démo", "Ouverture session après forçage");
                LoadClosureView();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur forçage : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnRefreshMovements_Click(object sender, RoutedEventArgs e)
        {
            // This guard is needed because the method is also reached from LoadClosureView and
            // from the refresh button.
            if (_currentSession == null) return;

            // The using declaration disposes the connection when the method returns.
            using var cnnMove = _sqliteContext.CreateConnection();
            // The session id is bound as its ToString text. Movements come back newest first.
            var movements = cnnMove.Query<CashMovement>(
                "SELECT * FROM cash_movements WHERE session_id = @sId ORDER BY created_at DESC;",
                new { sId = _currentSession.Id.ToString() }).ToList();

            GridCashMovements.ItemsSource = movements;
        }

        // --- RESTAURANT POS & TABLES ---
        private void LoadRestaurantZones()
        {
            // Existing buttons are cleared first, so calling this again does not duplicate zone
            // buttons.
            PanelRestoZones.Children.Clear();
            var zones = _restaurantService.GetZones().ToList();

            var btnAll = new Button
            {
                Content = "Toutes les Zones",
                Background = new WpfMedia.SolidColorBrush((WpfColor)WpfMedia.ColorConverter.ConvertFromString("#3B82F6")),
                Foreground = WpfMedia.Brushes.White,
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                Padding = new Thickness(10, 5, 10, 5),
                Margin = new Thickness(0, 0, 6, 0),
                Style = (Style)FindResource("TopNavBtn")
            };
            // Passing null as the zone loads the tables of every zone.
            btnAll.Click += (s, e) => LoadRestaurantTables(null);
            PanelRestoZones.Children.Add(btnAll);

            foreach (var z in zones)
            {
                var btn = new Button
                {
                    Content = z.Icon + " " + z.Name,
                    Background = new WpfMedia.SolidColorBrush((WpfColor)WpfMedia.ColorConverter.ConvertFromString("#334155")),
                    Foreground = WpfMedia.Brushes.LightGray,
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 11,
                    Padding = new Thickness(10, 5, 10, 5),
                    Margin = new Thickness(0, 0, 6, 0),
                    Style = (Style)FindResource("TopNavBtn")
                };
                // Each foreach iteration has its own z, so each button loads its own zone.
                btn.Click += (s, e) => LoadRestaurantTables(z.Id);
                PanelRestoZones.Children.Add(btn);
            }
        }

        private void LoadRestaurantTables(Guid? zoneId = null)
        {
            // Tiles are rebuilt from scratch on every call, whether triggered by a zone button or
            // the all-zones button.
            PanelTables.Children.Clear();
            var tables = _restaurantService.GetTables(zoneId).ToList();

            foreach (var table in tables)
            {
                // Statuses are compared as exact strings. Only "LIBRE" counts as free.
                bool isFree = table.Status == "LIBRE";
                bool isOccupied = table.Status == "OCCUPÉE" || table.Status == "EN_ATTENTE" || table.Status == "é_SERVIR";
                bool isBilled = table.Status == "é_PAYER" || table.Status == "FACTURÉE";

                // Free tiles are green and the two billed statuses are blue. Every other status,
                // including unknown text, is red.
                string bgColor = isFree ? "#065F46" : (isBilled ? "#1E40AF" : "#991B1B");

                var border = new Border
                {
                    Width = 175,
                    Height = 125,
                    Background = new WpfMedia.SolidColorBrush((WpfColor)WpfMedia.ColorConverter.ConvertFromString(bgColor)),
                    CornerRadius = new CornerRadius(8),
                    Margin = new Thickness(8),
                    Padding = new Thickness(10),
                    Cursor = System.Windows.Input.Cursors.Hand
                };

                var stack = new StackPanel();
                stack.Children.Add(new TextBlock { Text = "Table " + table.TableNumber, FontSize = 16, FontWeight = FontWeights.Bold, Foreground = WpfMedia.Brushes.White });
                stack.Children.Add(new TextBlock { Text = $"Capacité : {table.Capacity} pers.", FontSize = 11, Foreground = WpfMedia.Brushes.LightGray, Margin = new Thickness(0, 2, 0, 2) });
                stack.Children.Add(new TextBlock { Text = "Statut : " + table.Status, FontSize = 11, FontWeight = FontWeights.Bold, Foreground = WpfMedia.Brushes.White });
                
                // The running total is shown only on tiles that are not free.
                if (!isFree)
                {
                    stack.Children.Add(new TextBlock { Text = $"Total : {table.CurrentTotal:N3} DT", FontSize = 13, FontWeight = FontWeights.Bold, Foreground = WpfMedia.Brushes.Yellow, Margin = new Thickness(0, 2, 0, 0) });
                }

                border.Child = stack;
                // The handler captures the table object loaded here, so selection shows the status
                // as it was when the tiles were built.
                border.MouseLeftButtonDown += (s, e) => SelectRestaurantTable(table);
                PanelTables.Children.Add(border);
            }
        }

        private void SelectRestaurantTable(RestaurantTable table)
        {
            // The selection is stored in _selectedRestoTable for the window's other code to use.
            _selectedRestoTable = table;
            TxtRestoSelectedTableTitle.Text = $"Table {table.TableNumber} ({table.Status})";
            TxtRestoSelectedTableWaiter.Text = $"Serveur : {table.CurrentWaiter ?? "Non assigné"} | Couverts : {table.Capacity}";
            TxtRestoOrderTotal.Text = $"{table.CurrentTotal:N3} DT";

            var order = _restaurantService.GetActiveOrderByTable(table.Id);
            // When the table has no active order, an empty list clears the grid instead of leaving
            // the previous table's items.
            GridRestoOrderItems.ItemsSource = order?.Items ?? new List<RestaurantOrderItem>();
        }

        private void BtnOpenTransferModal_Click(object sender, RoutedEventArgs e)
        {
            // One query feeds both lists: occupied or billed tables as sources and free tables as
            // targets.
            var tables = _restaurantService.GetTables().ToList();
            CmbTransferSourceTable.ItemsSource = tables.Where(t => t.Status != "LIBRE").ToList();
            CmbTransferTargetTable.ItemsSource = tables.Where(t => t.Status == "LIBRE").ToList();
            ModalTableTransfer.Visibility = Visibility.Visible;
        }

        private void BtnCloseTransferModal_Click(object sender, RoutedEventArgs e)
        {
            ModalTableTransfer.Visibility = Visibility.Collapsed;
        }


        // --- GESTION DES TABLES / LIGNES RESTAURANT ---
        private void BtnOpenAddTableModal_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Each control is null-checked before use, and any failure while loading is
                // reported in a message box.
                var zones = _restaurantService.GetZones().ToList();
                if (CmbAddTableZone != null)
                {
                    CmbAddTableZone.ItemsSource = zones;
                    if (zones.Any()) CmbAddTableZone.SelectedIndex = 0;
                }
                
                // The suggested name is the count of all tables plus one. For example, 12 existing
                // tables give "Table 13".
                int nextTableNum = _restaurantService.GetTables().Count() + 1;
                if (TxtAddTableNumber != null) TxtAddTableNumber.Text = $"Table {nextTableNum}";
                // The capacity box defaults to 4.
                if (TxtAddTableCapacity != null) TxtAddTableCapacity.Text = "4";
                
                if (ModalAddRestaurantTable != null) ModalAddRestaurantTable.Visibility = Visibility.Visible;
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur: " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void BtnCloseAddTableModal_Click(object sender, RoutedEventArgs e)
        {
            // Only hides the modal. Its fields keep their values until it is opened again.
            if (ModalAddRestaurantTable != null) ModalAddRestaurantTable.Visibility = Visibility.Collapsed;
        }
    }
}
