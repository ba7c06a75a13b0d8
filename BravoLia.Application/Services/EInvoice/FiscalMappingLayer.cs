/*
 * Turns a stored invoice and its tenant into a TeifInvoiceModel ready for XML generation. Header
 * fields are copied with fallbacks for missing values. Each item becomes a numbered line, with HT,
 * VAT and TTC recomputed when not stored, while running sums and a per-rate dictionary collect
 * totals. Stored invoice totals win when positive, and the per-rate sums become tax breakdowns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;

namespace BravoLia.Application.Services.EInvoice
{
    public static class FiscalMappingLayer
    {
        public static TeifInvoiceModel MapToTeif(Invoice invoice, Tenant tenant, string teifVersion = "2.0")
        {
            if (invoice == null) throw new ArgumentNullException(nameof(invoice));
            if (tenant == null) throw new ArgumentNullException(nameof(tenant));

            // A non-positive StampTax becomes 1.000, and a default DueDate becomes CreatedAt plus
            // 30 days. Only the first payment's method is used, with CASH when there are no
            // payments.
            var teif = new TeifInvoiceModel
            {
                InvoiceNumber = invoice.DocumentNumber ?? ("FAC-" + invoice.Id.ToString("N").Substring(0, 8).ToUpperInvariant()),
                IssueDate = invoice.CreatedAt,
                Currency = tenant.Currency ?? "TND",
                
                // Émetteur
                SellerName = !string.IsNullOrWhiteSpace(tenant.CompanyName) ? tenant.CompanyName : tenant.Name,
                SellerTaxId = CleanTaxId(tenant.TaxNumber),
                SellerAddress = tenant.Address ?? "Tunisie",
                SellerCity = !string.IsNullOrWhiteSpace(tenant.City) ? tenant.City : "Tunis",
                SellerPostalCode = !string.IsNullOrWhiteSpace(tenant.PostalCode) ? tenant.PostalCode : "1000",
                SellerRne = tenant.LegalId ?? string.Empty,

                // Client
                BuyerName = !string.IsNullOrWhiteSpace(invoice.CustomerName) ? invoice.CustomerName : "Client Passager",
                BuyerTaxId = CleanTaxId(invoice.CustomerTaxNumber),

                TotalDiscount = invoice.DiscountTotal,
                StampTaxAmount = invoice.StampTax > 0 ? invoice.StampTax : 1.000m,
                PaymentMethod = invoice.Payments?.FirstOrDefault()?.Method ?? "CASH",
                DueDate = invoice.DueDate != default ? invoice.DueDate : invoice.CreatedAt.AddDays(30)
            };

            int lineNumber = 1;
            decimal calcTotalHt = 0m;
            decimal calcTotalTva = 0m;

            // Accumulates HT and VAT per exact tax rate; the entries later become the breakdown
            // list.
            var taxGroups = new Dictionary<decimal, (decimal totalHt, decimal totalTva)>();

            foreach (var item in invoice.Items ?? Enumerable.Empty<InvoiceItem>())
            {
                // Example: price 10, quantity 2 and discount 2 give netHt 18. At rate 19 the
                // computed VAT is 3.42 and the TTC 21.42, used only when the item's stored
                // TaxAmount or TotalLine is not positive.
                decimal netHt = (item.UnitPrice * item.Quantity) - item.DiscountAmount;
                decimal taxRate = item.TaxRate;
                // Math.Round on decimal rounds half to even, so 0.0125 becomes 0.012.
                decimal taxAmt = item.TaxAmount > 0 ? item.TaxAmount : Math.Round(netHt * (taxRate / 100m), 3);
                decimal lineTtc = item.TotalLine > 0 ? item.TotalLine : Math.Round(netHt + taxAmt, 3);

                calcTotalHt += netHt;
                calcTotalTva += taxAmt;

                // Creates the entry on the first sight of a rate, then replaces the whole tuple,
                // since a tuple stored in a dictionary cannot be changed in place.
                if (!taxGroups.ContainsKey(taxRate)) taxGroups[taxRate] = (0m, 0m);
                var current = taxGroups[taxRate];
                taxGroups[taxRate] = (current.totalHt + netHt, current.totalTva + taxAmt);

                // Sku takes the first 8 characters of the product id's string form. A non-positive
                // quantity is written as 1, and an empty name as Article.
                teif.Lines.Add(new TeifInvoiceLine
                {
                    LineNumber = lineNumber++,
                    Sku = item.ProductId.ToString().Substring(0, 8),
                    Description = !string.IsNullOrWhiteSpace(item.ProductName) ? item.ProductName : "Article",
                    Quantity = item.Quantity > 0 ? item.Quantity : 1m,
                    UnitPriceHt = item.UnitPrice,
                    DiscountAmount = item.DiscountAmount,
                    TotalLineHt = netHt,
                    TaxRate = taxRate,
                    TaxAmount = taxAmt,
                    TotalLineTtc = lineTtc
                });
            }

            // Stored totals are kept when positive, and a zero falls back to the line sums.
            // Example: with no stored totals, HT 18, VAT 3.42 and the default 1.000 stamp give a
            // TotalTtc of 22.42.
            teif.TotalHt = invoice.SubTotal > 0 ? invoice.SubTotal : calcTotalHt;
            teif.TotalTva = invoice.TaxTotal > 0 ? invoice.TaxTotal : calcTotalTva;
            teif.TotalTtc = invoice.TotalAmount > 0 ? invoice.TotalAmount : Math.Round(teif.TotalHt + teif.TotalTva + teif.StampTaxAmount, 3);

            // Breakdowns are rounded to 3 decimals and listed by descending rate, for example 19,
            // then 7, then 0.
            foreach (var kvp in taxGroups.OrderByDescending(k => k.Key))
            {
                teif.TaxBreakdowns.Add(new TeifTaxBreakdown
                {
                    TaxRate = kvp.Key,
                    BaseAmountHt = Math.Round(kvp.Value.totalHt, 3),
                    TaxAmount = Math.Round(kvp.Value.totalTva, 3)
                });
            }

            return teif;
        }

        /// <summary>
        /// Removes spaces and hyphens and upper-cases the rest; null or whitespace becomes empty.
        /// </summary>
        private static string CleanTaxId(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            return raw.Replace(" ", "").Replace("-", "").ToUpperInvariant();
        }
    }
}
