/*
 * Runs the normal-sale screen of the main window: it fills a customer picker, searches stocked
 * products into a suggestion popup, turns picked products into sale lines, and keeps the totals
 * and the document number current. Every way of picking a product (Enter in the search box, a
 * click or Enter in the list, the add button) ends in AddProductToNormalSale. That method changes
 * the shared _normalSaleItems collection, refreshes the grid bound to it, and recomputes the
 * totals. The chosen customer and product are held in _selectedNormalSaleCustomer and
 * _selectedNormalSaleProduct between events.
 */
using BravoLia.Application;
using BravoLia.Backup;
using BravoLia.Core.Models;
using BravoLia.Hardware;
using BravoLia.Persistence.Repositories;
using BravoLia.Printing;
using BravoLia.Security;
using BravoLia.Sync;
using Dapper;
using Microsoft.Extensions.DependencyInjection;
using QRCoder;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace BravoLia.UI
{
    public partial class MainWindow : Window
    {
        private void InitNormalSaleView()
        {
            try
            {
                if (CmbNormalSaleCustomer != null)
                {
                    // A missing customer service or a null result gives an empty list, so the
                    // picker stays empty and no customer is preselected.
                    var customersList = _customerService?.GetCustomers()?.ToList() ?? new List<Customer>();
                    var customerItems = customersList.Select(c => new CustomerLookupItem
                    {
                        Id = c.Id,
                        Name = c.Name,
                        Code = c.Code,
                        Phone = c.Phone,
                        CurrentDebt = c.DebtBalance,
                        Customer = c,
                        DisplayName = $"{c.Name} ({c.Code}) - Tel: {c.Phone}"
                    }).ToList();

                    // ItemsSource is set before the index so that index 0 refers to these items;
                    // the first customer becomes the default and its balance is shown straight
                    // away.
                    CmbNormalSaleCustomer.ItemsSource = customerItems;
                    if (customerItems.Any())
                    {
                        CmbNormalSaleCustomer.SelectedIndex = 0;
                        _selectedNormalSaleCustomer = customerItems[0].Customer;
                        if (TxtNormalSaleCustBalance != null)
                        {
                            TxtNormalSaleCustBalance.Text = $"Solde D : {customerItems[0].CurrentDebt:N3} DT";
                        }
                    }
                }

                // The number is replaced only when the box is blank or still holds the literal
                // default, so a number already in progress survives a later call to this method.
                if (string.IsNullOrWhiteSpace(TxtNormalSaleDocNumber?.Text) || TxtNormalSaleDocNumber.Text == "VNT-2026-0001")
                {
                    if (TxtNormalSaleDocNumber != null)
                    {
                        TxtNormalSaleDocNumber.Text = NextNormalSaleNumber();
                    }
                }

                if (GridNormalSaleLines != null)
                {
                    GridNormalSaleLines.ItemsSource = _normalSaleItems;
                }

                // Any exception in the setup is swallowed, leaving the view filled only as far as
                // it got.
                UpdateNormalSaleTotals();
            }
            catch (Exception)
            {
            }
        }

        private void CmbNormalSaleCustomer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Items without a Customer are ignored, so the previous selection and balance text
            // stay.
            if (CmbNormalSaleCustomer?.SelectedItem is CustomerLookupItem item && item.Customer != null)
            {
                _selectedNormalSaleCustomer = item.Customer;
                if (TxtNormalSaleCustBalance != null)
                {
                    TxtNormalSaleCustBalance.Text = $"Solde D : {item.Customer.DebtBalance:N3} DT";
                }
            }
        }

        private void BtnNormalSaleNewCustomer_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                BtnNewCustomer_Click(sender, e);
            }
            catch { }
        }

        private void TxtNormalSaleSearchProduct_TextChanged(object sender, TextChangedEventArgs e)
        {
            try
            {
                var query = TxtNormalSaleSearchProduct?.Text?.Trim();
                // An emptied box closes the popup instead of querying for everything.
                if (string.IsNullOrWhiteSpace(query))
                {
                    if (PopupNormalSaleProductSuggestions != null)
                        PopupNormalSaleProductSuggestions.IsOpen = false;

                    return;
                }

                // At most 20 matches are shown while typing; the focus and click path shows 15.
                var suggestions = _productRepo.GetProductsWithStock(_storeId, query)?.Take(20).ToList();
                if (suggestions != null && suggestions.Any())
                {
                    if (ListNormalSaleProductSuggestions != null)
                        ListNormalSaleProductSuggestions.ItemsSource = suggestions;

                    if (PopupNormalSaleProductSuggestions != null)
                    {
                        PopupNormalSaleProductSuggestions.PlacementTarget = TxtNormalSaleSearchProduct;
                        PopupNormalSaleProductSuggestions.IsOpen = true;
                    }
                }
                else
                {
                    if (PopupNormalSaleProductSuggestions != null)
                        PopupNormalSaleProductSuggestions.IsOpen = false;
                }
            }
            catch { }
        }

        private void TxtNormalSaleSearchProduct_GotFocus(object sender, RoutedEventArgs e)
        {
            ShowNormalSaleSuggestionsIfApplicable();
        }

        private void TxtNormalSaleSearchProduct_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            ShowNormalSaleSuggestionsIfApplicable();
        }

        /// <summary>
        /// Shared by focus and mouse-down: a blank box passes null as the query, so the popup opens
        /// whenever the repository returns any products at all. Unlike the typing handler, it never
        /// closes an open popup when nothing matches.
        /// </summary>
        private void ShowNormalSaleSuggestionsIfApplicable()
        {
            try
            {
                var query = TxtNormalSaleSearchProduct?.Text?.Trim();
                var suggestions = _productRepo.GetProductsWithStock(_storeId, string.IsNullOrWhiteSpace(query) ? null : query)?.Take(15).ToList();

                if (suggestions != null && suggestions.Any())
                {
                    if (ListNormalSaleProductSuggestions != null)
                        ListNormalSaleProductSuggestions.ItemsSource = suggestions;

                    if (PopupNormalSaleProductSuggestions != null)
                    {
                        PopupNormalSaleProductSuggestions.PlacementTarget = TxtNormalSaleSearchProduct;
                        PopupNormalSaleProductSuggestions.IsOpen = true;
                    }
                }
            }
            catch { }
        }

        private void TxtNormalSaleSearchProduct_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                // Enter adds the repository's first match for the typed text, not the item
                // highlighted in the list; the box is cleared only when a product is found.
                if (!string.IsNullOrWhiteSpace(TxtNormalSaleSearchProduct?.Text))
                {
                    var query = TxtNormalSaleSearchProduct.Text.Trim();
                    var p = _productRepo.GetProductsWithStock(_storeId, query)?.FirstOrDefault();
                    if (p != null)
                    {
                        AddProductToNormalSale(p);
                        TxtNormalSaleSearchProduct.Text = "";
                        if (PopupNormalSaleProductSuggestions != null)
                            PopupNormalSaleProductSuggestions.IsOpen = false;
                    }
                }
            }
        }

        private void TxtNormalSaleSearchProduct_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (PopupNormalSaleProductSuggestions != null)
                    PopupNormalSaleProductSuggestions.IsOpen = false;

                // Marked handled so the key goes no further once the popup is closed.
                e.Handled = true;
            }
            else if (e.Key == Key.Down)
            {
                // Down only moves into the list while the popup is open; otherwise the key is left
                // to the text box.
                if (PopupNormalSaleProductSuggestions != null && PopupNormalSaleProductSuggestions.IsOpen)
                {
                    if (ListNormalSaleProductSuggestions != null)
                    {
                        ListNormalSaleProductSuggestions.Focus();
                        // Selecting the first row gives the list's Enter handler an item to add
                        // right away.
                        if (ListNormalSaleProductSuggestions.Items.Count > 0 && ListNormalSaleProductSuggestions.SelectedIndex < 0)
                        {
                            ListNormalSaleProductSuggestions.SelectedIndex = 0;
                        }
                    }
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// This only remembers the highlighted product for the add button; adding happens on click
        /// or Enter.
        /// </summary>
        private void ListNormalSaleProductSuggestions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListNormalSaleProductSuggestions?.SelectedItem is Product p)
            {
                _selectedNormalSaleProduct = p;
            }
        }

        private void ListNormalSaleProductSuggestions_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                DependencyObject? dp = e.OriginalSource as DependencyObject;
                // Walks up from the clicked visual element to its row. It stops at the list itself
                // so clicks on a scrollbar or empty space add nothing.
                while (dp != null && !(dp is ListBoxItem) && dp != ListNormalSaleProductSuggestions)
                {
                    dp = System.Windows.Media.VisualTreeHelper.GetParent(dp);
                }

                if (dp is ListBoxItem item)
                {
                    if (item.DataContext is Product p)
                    {
                        _selectedNormalSaleProduct = p;
                        if (PopupNormalSaleProductSuggestions != null)
                            PopupNormalSaleProductSuggestions.IsOpen = false;

                        AddProductToNormalSale(p);

                        if (TxtNormalSaleSearchProduct != null)
                            TxtNormalSaleSearchProduct.Text = "";

                        // Clearing the selection also clears the remembered highlight path, so
                        // picking the same product again still raises SelectionChanged.
                        ListNormalSaleProductSuggestions.SelectedItem = null;

                        TxtNormalSaleSearchProduct?.Focus();
                        e.Handled = true;
                    }
                }
            }
            catch { }
        }

        private void ListNormalSaleProductSuggestions_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                if (PopupNormalSaleProductSuggestions != null)
                    PopupNormalSaleProductSuggestions.IsOpen = false;

                TxtNormalSaleSearchProduct?.Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter)
            {
                // Enter with no selected row does nothing and is not marked handled.
                if (ListNormalSaleProductSuggestions?.SelectedItem is Product p)
                {
                    _selectedNormalSaleProduct = p;
                    if (PopupNormalSaleProductSuggestions != null)
                        PopupNormalSaleProductSuggestions.IsOpen = false;

                    AddProductToNormalSale(p);

                    if (TxtNormalSaleSearchProduct != null)
                        TxtNormalSaleSearchProduct.Text = "";

                    ListNormalSaleProductSuggestions.SelectedItem = null;
                    TxtNormalSaleSearchProduct?.Focus();
                    e.Handled = true;
                }
            }
        }

        private void AddProductToNormalSale(Product prod)
        {
            if (prod == null) return;

            // A MinStock of zero or less falls back to 5. Example: MinStock 0 and CurrentStock 4
            // warns, because 4 <= 5. Products whose type is "Service" never warn.
            var minStock = prod.MinStock > 0m ? prod.MinStock : 5m;
            var currentStock = prod.CurrentStock;
            if (prod.ProductType != "Service" && currentStock <= minStock)
            {
                ShowLowStockToast(prod.Name, prod.Sku ?? prod.Barcode, currentStock, minStock);
            }

            // Lines are merged by product id, so adding a product already present raises that
            // line's quantity by one instead of adding a duplicate row.
            var existing = _normalSaleItems.FirstOrDefault(x => x.ProductId == prod.Id);
            if (existing != null)
            {
                existing.Quantity += 1m;
            }
            else
            {
                // SellingPrice is taken as tax-inclusive and the pre-tax price is backed out to 3
                // decimals. Example: 11.900 at a TaxRate of 19 gives 11.9 / 1.19 = 10.000. A zero
                // or negative price gives 0.
                var htPrice = prod.SellingPrice > 0m
                    ? Math.Round(prod.SellingPrice / (1m + (prod.TaxRate / 100m)), 3)
                    : 0m;

                _normalSaleItems.Add(new NormalSaleItemViewModel
                {
                    ProductId = prod.Id,
                    ProductSku = prod.Sku ?? prod.Barcode ?? "",
                    Name = prod.Name,
                    Quantity = 1m,
                    UnitPrice = prod.SellingPrice,
                    UnitPriceHT = htPrice,
                    TaxRate = prod.TaxRate,
                    DiscountPercent = 0m
                });
            }

            if (GridNormalSaleLines != null)
            {
                // Refresh makes the grid re-read every line, which covers an in-place quantity
                // change as well as a new row.
                GridNormalSaleLines.Items.Refresh();
            }

            UpdateNormalSaleTotals();
        }

        private void UpdateNormalSaleTotals()
        {
            try
            {
                // Both sums come from each line's own TotalHT and TotalTTC, and VAT is their
                // difference rather than a separate sum. Example: HT 100.000 and TTC 119.000 give
                // VAT 19.000.
                decimal netHT = _normalSaleItems.Sum(i => i.TotalHT);
                decimal totalTTC = _normalSaleItems.Sum(i => i.TotalTTC);
                decimal totalTVA = totalTTC - netHT;
                // A fixed stamp of 1.000 is added to the payable total even when there are no
                // lines, so an empty sale shows 1.000 DT.
                decimal timbre = 1.000m;

                if (TxtNormalSaleSubTotal != null)
                    TxtNormalSaleSubTotal.Text = $"{netHT:N3} DT";

                if (TxtNormalSaleNetHT != null)
                    TxtNormalSaleNetHT.Text = $"{netHT:N3} DT";

                if (TxtNormalSaleTva != null)
                    TxtNormalSaleTva.Text = $"{totalTVA:N3} DT";

                if (TxtNormalSaleStamp != null)
                    TxtNormalSaleStamp.Text = $"{timbre:N3} DT";

                // Continuing the example, the total and the prefilled paid amount both show
                // 120.000 DT; the paid box is overwritten on every recalculation.
                if (TxtNormalSaleTotalTTC != null)
                    TxtNormalSaleTotalTTC.Text = $"{(totalTTC + timbre):N3} DT";

                if (TxtNormalSalePaidAmount != null)
                    TxtNormalSalePaidAmount.Text = $"{(totalTTC + timbre):N3} DT";
            }
            catch { }
        }

        private void BtnNormalSaleAddProduct_Click(object sender, RoutedEventArgs e)
        {
            // Without a remembered suggestion, the button falls back to the first product of the
            // unfiltered stock list; if there is none, nothing is added.
            if (_selectedNormalSaleProduct != null)
            {
                AddProductToNormalSale(_selectedNormalSaleProduct);
            }
            else
            {
                var prod = _productRepo.GetProductsWithStock(_storeId, null)?.FirstOrDefault();
                if (prod != null)
                {
                    AddProductToNormalSale(prod);
                }
            }
        }

        private void BtnNormalSaleReset_Click(object sender, RoutedEventArgs e)
        {
            // Only the lines and the number are reset; the chosen customer and the remembered
            // product stay.
            _normalSaleItems.Clear();
            if (GridNormalSaleLines != null)
            {
                GridNormalSaleLines.Items.Refresh();
            }

            if (TxtNormalSaleDocNumber != null)
            {
                // The new number is read from stored sales, so a number shown on a cleared but
                // unsaved sale is offered again.
                TxtNormalSaleDocNumber.Text = NextNormalSaleNumber();
            }

            UpdateNormalSaleTotals();
        }

        /// <summary>
        /// The year's next normal-sale number: the highest stored VNT-yyyy- counter plus one,
        /// e.g. "VNT-2026-0042".
        /// </summary>
        private string NextNormalSaleNumber()
        {
            // The year comes from UTC time, so around midnight on New Year it can differ from the
            // local year.
            string prefix = $"VNT-{DateTime.UtcNow:yyyy}-";
            using var conn = _sqliteContext.CreateConnection();
            // SQLite's substr is 1-based, so start is the prefix length plus one, the first
            // character after "VNT-yyyy-". LIKE restricts the rows to this year's prefix. With no
            // matching rows MAX is NULL, which becomes 0, so the first number ends in 0001.
            int last = conn.ExecuteScalar<int?>("SELECT MAX(CAST(substr(document_number, @start) AS INTEGER)) FROM sales WHERE document_number LIKE @pattern;", new { start = prefix.Length + 1, pattern = prefix + "%" }) ?? 0;
            // D4 pads to four digits; a counter above 9999 simply prints more digits.
            return $"{prefix}{last + 1:D4}";
        }
    }
}
