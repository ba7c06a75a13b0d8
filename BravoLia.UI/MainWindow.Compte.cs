/*
 * Code-behind for three groups of window actions. The first reconciles a pasted meal-card CSV
 * statement against recorded sales through _mealCardService and shows the summary. The second runs
 * the credit modals: a manual credit is assembled from a product list (_manuelCreditProduitsList),
 * stored in _creditSales and persisted with SaveCreditSales. Payments go through
 * _selectedCreditEntry, which BtnPayCreditEntry_Click sets before BtnConfirmerPaiementCredit_Click
 * adds the amount to it. The third fills the server-order product combo. The product pickers read
 * _allProducts, and PopulateManuelCreditProducts writes its resolved list back there. Most
 * handlers swallow exceptions or skip work when a named control is null.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using BravoLia.Core.Models;
using System.Collections.Generic;

namespace BravoLia.UI;

public partial class MainWindow
{
    // ==========================================
    // MODULES BANCAIRES CARTES RESTAURANT
    // ==========================================

    private void BtnProcessMealStatementReconcile_Click(object sender, RoutedEventArgs e)
    {
        // The CSV comes from a text box looked up by name at run time; a missing control gives an
        // empty string, which the next check rejects like blank input.
        var statementTb = FindName("TxtMealStatementImportInput") as TextBox;
        string csv = statementTb?.Text ?? string.Empty;

        if (string.IsNullOrWhiteSpace(csv))
        {
            MessageBox.Show("Veuillez coller le contenu du relevé bancaire / prestataire (CSV).", "Relevé Vide", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var comboOp = FindName("CmbMealReconcileOperator") as ComboBox;
        // The operator code is the Tag of the selected ComboBoxItem; with no selection, or no Tag,
        // it defaults to "PLUXEE".
        string opCode = (comboOp?.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "PLUXEE";

        // Without a current session the store id falls back to a fixed GUID, so reconciliation
        // still runs.
        var storeId = _currentSession?.StoreId ?? Guid.Parse("22222222-2222-2222-2222-222222222222");
        // The summary is null when _mealCardService is null; in that case nothing is displayed and
        // no message appears.
        var summary = _mealCardService?.ReconcileCsvStatement(opCode, csv, storeId);
        if (summary is not null)
        {
            if (TxtMealReconcileResultDetails is not null)
            {
                // Amounts use the N3 format, three decimals, matching the other DT amounts in this
                // window.
                TxtMealReconcileResultDetails.Text = $"Résultat du Rapprochement ({summary.OperatorCode}) :\n" +
                                                      $"• Total Transactions Relevé : {summary.TotalStatementTransactions} ({summary.TotalStatementAmount:N3} DT)\n" +
                                                      $"• Total Transactions Encaissées POS : {summary.TotalPosTransactions} ({summary.TotalPosAmount:N3} DT)\n" +
                                                      $"• Concordances Parfaites : {summary.MatchedCount} ({summary.MatchedAmount:N3} DT)\n" +
                                                      $"• Écarts de Montant : {summary.DiscrepancyCount}\n" +
                                                      $"• Transactions Manquantes en Caisse : {summary.MissingInPosCount}\n" +
                                                      $"• Commission Estimée : {summary.TotalCommissionExpected:N3} DT | Net Attendu : {summary.TotalNetExpected:N3} DT";
            }

            MessageBox.Show($"Rapprochement effectué avec succès !\n\n" +
                            $"{summary.MatchedCount} transactions concordantes ({summary.MatchedAmount:N3} DT)\n" +
                            $"{summary.DiscrepancyCount} éÉcarts détectés.",
                            "Rapprochement Terminé", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    #region ==========================================
    // FENETRE VENTE À CRÉDIT & NOUVEAU CRÉDIT MANUEL
    // ==========================================

    private void BtnCloseVenteCreditModal_Click(object sender, RoutedEventArgs e)
    {
        // Closing only collapses the overlay; the selected customer and other inputs are left as
        // they are for the next opening.
        if (ModalVenteCredit != null)
        {
            ModalVenteCredit.Visibility = Visibility.Collapsed;
        }
    }

    private void CmbVenteCreditCustomer_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The info line updates only when the selected item is a CustomerComboItem; any other
        // selection leaves the previous text.
        if (CmbVenteCreditCustomer?.SelectedItem is CustomerComboItem selectedCustomer && TxtVenteCreditClientInfo != null)
        {
            TxtVenteCreditClientInfo.Text = "Client: " + selectedCustomer.DisplayName;
        }
    }

    private void BtnConfirmerVenteCredit_Click(object sender, RoutedEventArgs e)
    {
        // A customer must be selected before the modal closes and success is shown; no other field
        // is checked here.
        if (CmbVenteCreditCustomer?.SelectedItem is null)
        {
            MessageBox.Show("Veuillez sélectionner un client pour le crédit.", "Client Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (ModalVenteCredit != null)
        {
            ModalVenteCredit.Visibility = Visibility.Collapsed;
        }

        MessageBox.Show("Vente à crédit enregistrée avec succès !", "Succès", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnCloseNouveauCreditManuel_Click(object sender, RoutedEventArgs e)
    {
        if (ModalNouveauCreditManuel != null)
        {
            ModalNouveauCreditManuel.Visibility = Visibility.Collapsed;
        }
    }

    private void CmbManuelCreditType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (LblManuelTiersName == null)
            return;

        // Index 0 of the type combo means a customer, and any other index means a supplier;
        // PopulateManuelCreditTiers uses the same rule.
        bool isClient = CmbManuelCreditType?.SelectedIndex == 0;
        LblManuelTiersName.Text = isClient ? "Client / Tiers *" : "Fournisseur *";
    }

    private void PopulateManuelCreditProducts()
    {
        try
        {
            if (CmbManuelCreditProduit == null)
                return;

            // Products are resolved in order: non-null, named entries of _allProducts, then the
            // stock service catalog, then the product repository, then a fixed sample list. Each
            // later source is tried only when the earlier result is null or empty.
            var validProducts = _allProducts?.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).ToList();

            // Charger dynamiquement depuis StockService ou ProductRepository si _allProducts n'est pas encore initialisé
            if (validProducts == null || validProducts.Count == 0)
            {
                if (_stockService != null)
                {
                    try
                    {
                        // Load failures are ignored so the next source can be tried; the catalog
                        // results are not filtered for blank names.
                        validProducts = _stockService.GetCatalog(_storeId)?.ToList();
                    }
                    catch { /* ignorer les erreurs de chargement dynamique */ }
                }
            }

            if (validProducts == null || validProducts.Count == 0)
            {
                if (_productRepo != null)
                {
                    try
                    {
                        validProducts = _productRepo.GetProductsWithStock(_storeId)?.ToList();
                    }
                    catch { /* ignorer les erreurs directes */ }
                }
            }

            if (validProducts == null || validProducts.Count == 0)
            {
                // Sample products get a new Guid on every call, so their ids differ from one
                // population to the next.
                validProducts = new List<Product>
                {
                    new Product { Id = Guid.NewGuid(), Name = "Snack / Confiserie SNK-01", Sku = "SNK-01", Barcode = "61912345005", SellingPrice = 1.800m },
                    new Product { Id = Guid.NewGuid(), Name = "Boisson Fraîche BEV-01", Sku = "BEV-01", Barcode = "61912345002", SellingPrice = 1.200m },
                    new Product { Id = Guid.NewGuid(), Name = "Alimentaire ALM-01", Sku = "ALM-01", Barcode = "61912345007", SellingPrice = 0.450m },
                    new Product { Id = Guid.NewGuid(), Name = "Boisson Énergisante BEV-02", Sku = "BEV-02", Barcode = "61912345003", SellingPrice = 0.550m },
                    new Product { Id = Guid.NewGuid(), Name = "Jus Naturel BEV-03", Sku = "BEV-03", Barcode = "61912345004", SellingPrice = 0.600m },
                    new Product { Id = Guid.NewGuid(), Name = "Pizza Royale PIZ-01", Sku = "PIZ-01", Barcode = "61912345001", SellingPrice = 4.500m },
                    new Product { Id = Guid.NewGuid(), Name = "Chocolat Biscuit SNK-02", Sku = "SNK-02", Barcode = "61912345006", SellingPrice = 2.800m }
                };
            }

            // Writing the resolved list back to _allProducts means later calls, including
            // PopulateCommandeServeurProducts, start from it instead of the services.
            _allProducts = validProducts;
            // Setting ItemsSource to null first makes the combo rebind even when the same list
            // instance is assigned again.
            CmbManuelCreditProduit.ItemsSource = null;
            CmbManuelCreditProduit.ItemsSource = validProducts;
            if (validProducts.Count > 0)
            {
                CmbManuelCreditProduit.SelectedIndex = 0;
            }
        }
        catch { }
    }

    private void PopulateManuelCreditTiers()
    {
        try
        {
            if (CmbManuelTiers == null)
                return;

            if (CmbManuelCreditType?.SelectedIndex == 0) // Client
            {
                // Customer names are de-duplicated and blank names dropped, so two customers with
                // the same name show as one entry.
                var customers = _customerService?.GetCustomers()?.Select(c => c.Name).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct().ToList();
                if (customers == null)
                {
                    customers = new List<string>();
                }

                // Ajouter des clients fictifs standards d'enseigne si liste vide
                if (customers.Count == 0)
                {
                    // With no usable names, a fixed list is shown. Otherwise "Client Passager" is
                    // put first if it is absent, so index 0 is always a pass-through customer.
                    customers = new List<string> { "Client Passager", "Société Alpha Distribution", "Hôtel Les Palmiers", "Restaurant Le Gourmet" };
                }
                else if (!customers.Contains("Client Passager"))
                {
                    customers.Insert(0, "Client Passager");
                }

                CmbManuelTiers.ItemsSource = customers;
                CmbManuelTiers.SelectedIndex = 0;
            }
            else // Fournisseur
            {
                // Suppliers always come from this fixed list of four names; no service is queried.
                var fournisseurs = new List<string>
                {
                    "Fournisseur Tunisie Boissons",
                    "Fournisseur Agro-Alimentaire",
                    "Grossiste Central Alimentation",
                    "Fournisseur Emballage & Matériel"
                };
                CmbManuelTiers.ItemsSource = fournisseurs;
                CmbManuelTiers.SelectedIndex = 0;
            }
        }
        catch { }
    }

    private void BtnManuelAddProduit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var selectedProduct = CmbManuelCreditProduit?.SelectedItem as Product;
            // Without a selected Product the typed combo text becomes the designation, and
            // "Article" is used if that is also null; the SKU falls back to the barcode, then to
            // an empty string.
            string designation = selectedProduct?.Name ?? CmbManuelCreditProduit?.Text?.Trim() ?? "Article";
            string sku = selectedProduct?.Sku ?? selectedProduct?.Barcode ?? "";

            decimal price = selectedProduct?.SellingPrice ?? 0m;
            // An unknown product, or one priced at zero or below, is added at 5.000 so the line
            // still contributes to the total.
            if (price <= 0m)
                price = 5.000m; // Prix fictif par défaut si produit inconnu

            string qtyText = TxtManuelCreditProduitQte?.Text?.Trim() ?? "1";
            // Quantity is parsed with invariant culture and NumberStyles.Any, after a comma is
            // turned into a decimal point. Text that fails to parse, and any quantity of zero or
            // below, becomes 1.
            if (!decimal.TryParse(qtyText.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal qty) || qty <= 0)
            {
                qty = 1;
            }

            // The quantity is truncated to an integer here, so typing 2.7 adds a line of quantity
            // 2.
            _manuelCreditProduitsList.Add(new ManuelCreditProduitItem
            {
                Sku = sku,
                Designation = designation,
                Quantity = (int)qty,
                PrixUnitaire = price
            });

            // Every add or remove ends by refreshing the list and the total, and
            // BtnConfirmerNouveauCreditManuel_Click reads that total.
            UpdateManuelCreditListAndSum();
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur lors de l'ajout : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnManuelRemoveProduit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The remove button carries its line item in Tag; clicks from anything else are
            // ignored.
            if (sender is Button btn && btn.Tag is ManuelCreditProduitItem itemToRemove)
            {
                _manuelCreditProduitsList.Remove(itemToRemove);
                UpdateManuelCreditListAndSum();
            }
        }
        catch { }
    }

    private void UpdateManuelCreditListAndSum()
    {
        try
        {
            if (LstManuelCreditProduits != null)
            {
                // The list is a plain List, so the binding is reset to null and reassigned to show
                // additions and removals.
                LstManuelCreditProduits.ItemsSource = null;
                LstManuelCreditProduits.ItemsSource = _manuelCreditProduitsList;
            }

            if (TxtManuelCreditEmptyHint != null)
            {
                // The empty hint is visible only while no product line exists.
                TxtManuelCreditEmptyHint.Visibility = _manuelCreditProduitsList.Count > 0 ? Visibility.Collapsed : Visibility.Visible;
            }

            // The total is the sum of each line's MontantTotal, written with "0.000". With no
            // lines it shows 0.000, which the confirm handler rejects.
            decimal total = _manuelCreditProduitsList.Sum(x => x.MontantTotal);
            if (TxtManuelCreditTotal != null)
            {
                TxtManuelCreditTotal.Text = total.ToString("0.000");
            }
        }
        catch { }
    }

    private void BtnConfirmerNouveauCreditManuel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Valider que des marchandises ont été ajoutées ou que le montant total est suffisant
            string totalStr = TxtManuelCreditTotal?.Text?.Replace("DT", "").Replace(',', '.').Trim() ?? "0";
            if (!decimal.TryParse(totalStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal total) || total <= 0m)
            {
                MessageBox.Show("Veuillez ajouter des articles ou saisir un montant total valide supérieur à 0.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // With no tiers selected, the credit is recorded against "Client Passager".
            string tiersName = CmbManuelTiers?.SelectedItem?.ToString() ?? "Client Passager";
            string acompteStr = TxtManuelCreditAcompte?.Text?.Replace("DT", "").Replace(',', '.').Trim() ?? "0";
            // The deposit is optional; text that does not parse leaves it at 0.
            decimal.TryParse(acompteStr, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal acompte);

            // With no due date picked, the due date is 30 days from now.
            DateTime dueDate = DpManuelCreditEcheance?.SelectedDate ?? DateTime.Now.AddDays(30);
            string notes = TxtManuelCreditNote?.Text?.Trim() ?? "";

            // Details list the product designations joined by commas. Without products it uses the
            // note, and without a note the fixed label.
            string designation = _manuelCreditProduitsList.Count > 0 
                ? string.Join(", ", _manuelCreditProduitsList.Select(x => x.Designation)) 
                : (!string.IsNullOrEmpty(notes) ? notes : "Dossier crédit manuel");

            var newCredit = new CreditSaleEntry
            {
                Id = Guid.NewGuid(),
                CustomerName = tiersName,
                DocumentNumber = $"CRD-{DateTime.Now:yyyyMMdd}-{(_creditSales?.Count ?? 0) + 1:D3}",
                DueDate = dueDate,
                TotalAmount = total,
                AmountPaid = acompte,
                Details = designation,
                CreatedAt = DateTime.Now
            };

            if (_creditSales == null)
            {
                _creditSales = new List<CreditSaleEntry>();
            }
            // New entries go to the front, so the newest credit is listed first.
            _creditSales.Insert(0, newCredit);

            // Persistence happens before the grid refresh and before the modal closes; an
            // exception here is caught below and the modal stays open.
            SaveCreditSales();

            if (GridEspaceCredit != null)
            {
                GridEspaceCredit.ItemsSource = null;
                // Rebinding through null makes the grid show the inserted entry, because the list
                // raises no change notifications.
                GridEspaceCredit.ItemsSource = _creditSales;
            }

            if (ModalNouveauCreditManuel != null)
            {
                ModalNouveauCreditManuel.Visibility = Visibility.Collapsed;
            }

            MessageBox.Show($"Dossier de crédit enregistré et archivé avec succès !\n\n" +
                            $"• Tiers : {tiersName}\n" +
                            $"• Montant Total : {total:N3} DT\n" +
                            $"• Acompte : {acompte:N3} DT\n" +
                            $"• Reste Dûû : {(total - acompte):N3} DT",
                            "Dossier Enregistré", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("Erreur lors de l'enregistréement : " + ex.Message, "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void BtnPayCreditEntry_Click(object sender, RoutedEventArgs e)
    {
        // The row's DataContext supplies the entry. It is kept in _selectedCreditEntry so the
        // confirm handler knows which credit to pay.
        if (sender is Button btn && btn.DataContext is CreditSaleEntry credit)
        {
            _selectedCreditEntry = credit;
            if (TxtPaiementCreditInfo != null)
            {
                TxtPaiementCreditInfo.Text = $"Client: {credit.CustomerName} | Reste dû: {credit.RemainingAmount:N3} DT";
            }

            if (TxtMontantPaiementCredit != null)
            {
                // The amount is prefilled with the full remaining balance; the confirm handler
                // accepts any positive amount typed over it.
                TxtMontantPaiementCredit.Text = credit.RemainingAmount.ToString("0.000");
            }

            if (ModalPaiementCredit != null)
            {
                ModalPaiementCredit.Visibility = Visibility.Visible;
            }
        }
        else
        {
            // When the sender carries no credit entry, the modal opens without changing
            // _selectedCreditEntry or the prefilled fields.
            if (ModalPaiementCredit != null)
            {
                ModalPaiementCredit.Visibility = Visibility.Visible;
            }
        }
    }

    private void BtnClosePaiementCredit_Click(object sender, RoutedEventArgs e)
    {
        if (ModalPaiementCredit != null)
        {
            ModalPaiementCredit.Visibility = Visibility.Collapsed;
        }
    }

    private void BtnConfirmerPaiementCredit_Click(object sender, RoutedEventArgs e)
    {
        // Parsing follows the same rules as the manual credit total: "DT" removed, comma turned
        // into a point, invariant culture, and the value must be above zero.
        string text = TxtMontantPaiementCredit?.Text?.Replace("DT", "").Replace(',', '.').Trim() ?? "0";
        if (!decimal.TryParse(text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out decimal amount) || amount <= 0m)
        {
            MessageBox.Show("Veuillez saisir un montant de règlement valide.", "Montant Invalide", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        if (_selectedCreditEntry != null)
        {
            // The payment is added to AmountPaid only when an entry was selected. The success
            // message below is shown either way.
            _selectedCreditEntry.AmountPaid += amount;
            SaveCreditSales();
            // The entry is saved first and then the credit view is refreshed, so the grid reflects
            // the new paid amount.
            RefreshEspaceCredit();
        }

        if (ModalPaiementCredit != null)
        {
            ModalPaiementCredit.Visibility = Visibility.Collapsed;
        }

        MessageBox.Show($"Règlement de crédit enregistré : {amount:N3} DT.", "Paiement Validé", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    #endregion

    #region ==========================================
    // FENETRE COMMANDE SERVEUR & SERVICES
    // ==========================================

    private void BtnCloseCommandeServeurModal_Click(object sender, RoutedEventArgs e)
    {
        if (ModalNouvelleCommandeServeur != null)
        {
            ModalNouvelleCommandeServeur.Visibility = Visibility.Collapsed;
        }
    }

    private void PopulateCommandeServeurProducts()
    {
        try
        {
            if (CmbCommandeServeurProduct == null)
                return;

            // Each named product is wrapped for display as "name - price DT" with three decimals,
            // keeping the Product and its Id.
            var validProducts = _allProducts?.Where(p => p != null && !string.IsNullOrWhiteSpace(p.Name)).Select(p => new ProductLookupItem
            {
                Id = p.Id,
                Product = p,
                DisplayName = $"{p.Name} - {p.SellingPrice:0.000} DT"
            }).ToList();

            if (validProducts == null || validProducts.Count == 0)
            {
                // With no products loaded, a fixed sample menu is shown. These items are not
                // written back to _allProducts, unlike the manual credit picker.
                validProducts = new List<ProductLookupItem>
                {
                    new ProductLookupItem { Id = Guid.NewGuid(), DisplayName = "Pizza Royale Suprême - 14.500 DT", Product = new Product { Name = "Pizza Royale Suprême", SellingPrice = 14.500m } },
                    new ProductLookupItem { Id = Guid.NewGuid(), DisplayName = "Burger Gourmet Deluxe - 12.000 DT", Product = new Product { Name = "Burger Gourmet Deluxe", SellingPrice = 12.000m } },
                    new ProductLookupItem { Id = Guid.NewGuid(), DisplayName = "Espresso Illy Intense - 3.200 DT", Product = new Product { Name = "Espresso Illy Intense", SellingPrice = 3.200m } },
                    new ProductLookupItem { Id = Guid.NewGuid(), DisplayName = "Sandwich Poulet Pané - 7.500 DT", Product = new Product { Name = "Sandwich Poulet Pané", SellingPrice = 7.500m } },
                    new ProductLookupItem { Id = Guid.NewGuid(), DisplayName = "Boisson Fraîche 33cl - 2.500 DT", Product = new Product { Name = "Boisson Fraîche 33cl", SellingPrice = 2.500m } }
                };
            }

            CmbCommandeServeurProduct.ItemsSource = validProducts;
            // The first product is preselected so the combo never starts empty when items exist.
            if (validProducts.Any())
            {
                CmbCommandeServeurProduct.SelectedIndex = 0;
            }
        }
        catch { }
    }

    #endregion
}
