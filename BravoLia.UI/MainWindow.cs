/*
 * Saves the customer form and drives the customer dossier, ledger and debt-settlement screens.
 * Saving validates the form, fills in defaults, and then either creates a new Customer or updates
 * _editingCustomer, with null meaning create. It saves through _customerService and then refreshes
 * each customer list that is already loaded elsewhere in the window. _selectedCustomerForDossier
 * is shared by the dossier button, the ledger and dossier loaders, and settlement. The two loaders
 * fall back to the first customer when it is unset.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BravoLia.Core.Models;

namespace BravoLia.UI
{
    public partial class MainWindow
    {
        private void BtnSaveCustomerModal_Click(object sender, RoutedEventArgs e)
        {
            string custName = TxtCustName.Text.Trim();
            // The name is the only field that blocks saving outright. Focus returns to it.
            if (string.IsNullOrWhiteSpace(custName))
            {
                MessageBox.Show("Veuillez saisir le nom du client ou la raison sociale.", "Champ Requis", MessageBoxButton.OK, MessageBoxImage.Warning);
                TxtCustName.Focus();
                return;
            }

            string custPhone = TxtCustPhone.Text.Trim();
            // A blank phone is stored as "--" rather than left empty.
            if (string.IsNullOrWhiteSpace(custPhone))
                custPhone = "--";

            bool isPro = RadioCustPro.IsChecked == true;
            // A tax id is read only for professional customers. A missing one blocks saving only
            // if the user answers No.
            string? taxId = isPro ? TxtCustTaxId.Text.Trim() : null;

            if (isPro && string.IsNullOrWhiteSpace(taxId))
            {
                if (MessageBox.Show("Le Matricule Fiscal (MF) n'a pas été renseigné pour ce client Professionnel.\nSouhaitez-vous quand même enregistréer sans MF ?", "Matricule Fiscal Optionnel", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.No)
                {
                    TxtCustTaxId.Focus();
                    return;
                }
            }

            // "DT" is stripped before parsing. If parsing fails, creditLimit stays 0, and zero or
            // negative values fall back to 2000 for professional or 200 for individual customers.
            // For example, "350 DT" gives 350, while "abc" gives 200 for an individual.
            decimal.TryParse(TxtCustCreditLimit.Text.Replace("DT", "").Trim(), out decimal creditLimit);
            if (creditLimit <= 0)
                creditLimit = isPro ? 2000m : 200m;

            // With no tier selected, the tier defaults to "BRONZE".
            string tierName = (CmbCustTier.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "BRONZE";

            // Mode Création ou Modification ?
            if (_editingCustomer == null)
            {
                // Create new customer
                int currentCount = _customerService.GetCustomers().Count();
                // The code is the current customer count plus one, padded to three digits, so 41
                // existing customers give CLT-042. Starting loyalty points follow the tier: VIP
                // 500, GOLD 300, SILVER 100, and 0 otherwise.
                var newCust = new Customer
                {
                    Id = Guid.NewGuid(),
                    TenantId = _tenantId,
                    Code = $"CLT-{(currentCount + 1):D3}",
                    Name = custName,
                    CustomerType = isPro ? "PROFESSIONNEL" : "PARTICULIER",
                    TaxId = string.IsNullOrWhiteSpace(taxId) ? null : taxId,
                    Phone = custPhone,
                    Email = string.IsNullOrWhiteSpace(TxtCustEmail.Text) ? null : TxtCustEmail.Text.Trim(),
                    Address = string.IsNullOrWhiteSpace(TxtCustAddress.Text) ? null : TxtCustAddress.Text.Trim(),
                    MaxCreditLimit = creditLimit,
                    LoyaltyTierName = tierName,
                    LoyaltyPoints = tierName == "VIP" ? 500 : (tierName == "GOLD" ? 300 : (tierName == "SILVER" ? 100 : 0)),
                    DebtBalance = 0m,
                    IsActive = true
                };

                _customerService.SaveCustomer(newCust);

                MessageBox.Show($"Client {(isPro ? "Professionnel" : "Particulier")} '{newCust.Name}' enregistré avec succès !\nCode attribué : {newCust.Code}", "Client Enregistré", MessageBoxButton.OK, MessageBoxImage.Information);

                // Auto-select this new customer in POS context
                SetPosCustomer(newCust);

                // Auto refresh and select in Document Dialog ComboBox
                if (ModalDocumentForm.Visibility == Visibility.Visible)
                {
                    // The lookup list is rebuilt so the new customer exists in it before being
                    // selected by Id.
                    var custLookup = _customerService.GetCustomers().Select(c => new CustomerLookupItem { Id = c.Id, Code = c.Code, Name = c.Name, Customer = c, DisplayName = $"{c.Name} ({c.Code}) - Tel: {c.Phone}" }).ToList();
                    CmbDocFormCustomer.ItemsSource = custLookup;
                    CmbDocFormCustomer.SelectedValue = newCust.Id;
                }

                // Refresh quick intake list inside View POS
                if (_allPosCustomers != null)
                {
                    // The list is refreshed only when it has already been loaded, that is, when it
                    // is non-null.
                    _allPosCustomers = _customerService.GetCustomers().ToList();
                    if (GridPosCustomers != null)
                        GridPosCustomers.ItemsSource = _allPosCustomers;
                }

                // Auto refresh and select in Sales Orders Creation view (ComboBox)
                if (CmbOrderFormCustomer != null)
                {
                    CmbOrderFormCustomer.ItemsSource = _customerService.GetCustomers().ToList();
                }

                // If settling a Loyalty program new enrollment
                if (_isCreatingCustomerFromLoyalty)
                {
                    // The flag is reset first so later saves take the normal path. The card number
                    // is "FID-", the UTC year, and a random value from 1000 to 9998, since Next
                    // excludes its upper bound.
                    _isCreatingCustomerFromLoyalty = false;
                    var custs = _customerService.GetCustomers().ToList();
                    CmbLoyaltyCardCustomer.ItemsSource = custs.Select(c => new { Id = c.Id, DisplayName = $"{c.Code} - {c.Name}" }).ToList();
                    CmbLoyaltyCardCustomer.SelectedValue = newCust.Id;
                    TxtLoyaltyCardNumber.Text = $"FID-{DateTime.UtcNow:yyyy}-{new Random().Next(1000, 9999)}";
                    
                    ModalCustomerForm.Visibility = Visibility.Collapsed;
                    ModalLoyaltyCardForm.Visibility = Visibility.Visible;
                }
            }
            else
            {
                // Update existing customer
                _editingCustomer.Name = custName;
                // Editing never changes Code, LoyaltyPoints or DebtBalance. Only the form fields
                // are copied back.
                _editingCustomer.CustomerType = isPro ? "PROFESSIONNEL" : "PARTICULIER";
                _editingCustomer.TaxId = string.IsNullOrWhiteSpace(taxId) ? null : taxId;
                _editingCustomer.Phone = custPhone;
                _editingCustomer.Email = string.IsNullOrWhiteSpace(TxtCustEmail.Text) ? null : TxtCustEmail.Text.Trim();
                _editingCustomer.Address = string.IsNullOrWhiteSpace(TxtCustAddress.Text) ? null : TxtCustAddress.Text.Trim();
                _editingCustomer.MaxCreditLimit = creditLimit;
                _editingCustomer.LoyaltyTierName = tierName;

                // The same SaveCustomer call serves both creation and update.
                _customerService.SaveCustomer(_editingCustomer);

                MessageBox.Show($"Fiche du client '{_editingCustomer.Name}' mise à jour avec succès !", "Modification validée", MessageBoxButton.OK, MessageBoxImage.Information);

                // Refresh Document Dialog ComboBox list if visible and keep current customer selected
                if (ModalDocumentForm.Visibility == Visibility.Visible)
                {
                    var custLookup = _customerService.GetCustomers().Select(c => new CustomerLookupItem { Id = c.Id, Code = c.Code, Name = c.Name, Customer = c, DisplayName = $"{c.Name} ({c.Code}) - Tel: {c.Phone}" }).ToList();
                    CmbDocFormCustomer.ItemsSource = custLookup;
                    CmbDocFormCustomer.SelectedValue = _editingCustomer.Id;
                }

                // Refresh quick intake list inside View POS
                if (_allPosCustomers != null)
                {
                    _allPosCustomers = _customerService.GetCustomers().ToList();
                    if (GridPosCustomers != null)
                        GridPosCustomers.ItemsSource = _allPosCustomers;
                }

                // Refresh Sales Orders ComboBox
                if (CmbOrderFormCustomer != null)
                {
                    CmbOrderFormCustomer.ItemsSource = _customerService.GetCustomers().ToList();
                }
            }

            // Both paths close the customer modal and reload the customer list. In the loyalty
            // path, this repeats the collapse done above.
            ModalCustomerForm.Visibility = Visibility.Collapsed;
            LoadCustomersList();
        }

        private void BtnOpenCustomerDossier_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.DataContext is Customer cust)
            {
                // The customer is stored before the tab is checked, so code that reacts to the tab
                // can read it.
                _selectedCustomerForDossier = cust;
                TabClientDossier.IsChecked = true;
            }
        }

        private void LoadCustomerLedger()
        {
            // With no dossier customer, the first customer is used. With no customers at all, the
            // ledger fields keep their previous content.
            var cust = _selectedCustomerForDossier ?? _customerService.GetCustomers().FirstOrDefault();
            if (cust != null)
            {
                TxtLedgerClientName.Text = $"Grand Livre : {cust.Name} ({cust.Code})";
                TxtLedgerClientBalance.Text = $"Solde Dûbiteur Actuel : {cust.DebtBalance:0.000} DT";
                GridCustomerAccountEntries.ItemsSource = _customerService.GetCustomerAccountEntries(cust.Id).ToList();
            }
        }

        private void LoadCustomerDossierView()
        {
            // A null TaxId is shown as "N/A".
            var cust = _selectedCustomerForDossier ?? _customerService.GetCustomers().FirstOrDefault();
            if (cust != null)
            {
                TxtDossierTitle.Text = $"Dossier 360° du Client : {cust.Name} ({cust.Code}) — Matricule : {cust.TaxId ?? "N/A"}";
                var dossier = _customerService.GetCustomerDossier(cust.Id);
                GridDossierInvoices.ItemsSource = dossier.Invoices;
                GridDossierQuotes.ItemsSource = dossier.Quotes;
                GridDossierBL.ItemsSource = dossier.DeliveryNotes;
                GridDossierSales.ItemsSource = dossier.Sales;
            }
        }

        private void BtnSettleSelectedCustomer_Click(object sender, RoutedEventArgs e)
        {
            // A row selected in the grid takes priority over the dossier customer.
            var cust = GridCustomers.SelectedItem as Customer ?? _selectedCustomerForDossier;
            if (cust == null)
            {
                MessageBox.Show("Veuillez sélectionner un client dans la liste.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // A zero or negative balance means nothing is settled.
            if (cust.DebtBalance <= 0)
            {
                MessageBox.Show($"Le client {cust.Name} n'a aucune dette en cours.", "Information", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The full balance is settled in one cash payment using the method code "ESPECES".
            _customerService.SettleDebt(cust.Id, cust.DebtBalance, "ESPECES", "Règlement intégral comptoir");
            MessageBox.Show($"Règlement de {cust.DebtBalance:0.000} DT validé pour {cust.Name}.\nSolde ramené é 0.000 DT.", "Règlement Client Validé", MessageBoxButton.OK, MessageBoxImage.Information);
            LoadCustomersList();
            
            // The ledger is reloaded only when its tab is the one shown.
            if (TabClientGrandLivre.IsChecked == true)
            {
                LoadCustomerLedger();
            }
        }
    }
}
