/*
 * Drives a store's chain of sales documents. Quotes become sales orders, delivery notes or
 * invoices; sales orders become delivery notes or invoices; delivery notes and till sales become
 * invoices; and invoices become credit notes. Each conversion loads its source through
 * CommercialRepository, copies customer, totals and lines into a new document with fresh ids,
 * saves it, and only then gives the source a transformed status. Invoices, payments and credit
 * notes also go through this class's save paths, so that entries are posted when an accounting
 * service was supplied. Accounting failures are swallowed after the repository write has finished.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class CommercialService
    {
        private readonly CommercialRepository _repo;
        /// <summary>
        /// Optional. When it is null, every accounting call below is skipped through the
        /// null-conditional operator, and documents are saved without journal entries.
        /// </summary>
        private readonly IAccountingIntegrationService? _accountingService;
        private readonly ProductRepository? _productRepo;
        private readonly StockRepository? _stockRepo;

        /// <summary>
        /// Only the commercial repository is required; the other dependencies default to null.
        /// </summary>
        public CommercialService(CommercialRepository repo, IAccountingIntegrationService? accountingService = null, ProductRepository? productRepo = null, StockRepository? stockRepo = null)
        {
            _repo = repo;
            _accountingService = accountingService;
            _productRepo = productRepo;
            _stockRepo = stockRepo;
        }

        // DEVIS
        public IEnumerable<Quote> GetQuotes(Guid storeId, string? status = null, string? query = null)
        {
            return _repo.GetQuotes(storeId, status, query);
        }

        public Quote GetQuoteDetail(Guid quoteId)
        {
            return _repo.GetQuoteDetail(quoteId);
        }

        public void SaveQuote(Quote quote)
        {
            _repo.SaveQuote(quote);
        }

        public void UpdateQuoteStatus(Guid quoteId, string status)
        {
            _repo.UpdateQuoteStatus(quoteId, status);
        }

        /// <summary>
        /// Copies the quote's header totals as they stand, without recomputing them from the lines.
        /// Each line gets a new id but keeps its product, quantity, price, discount, tax rate and
        /// line total.
        /// </summary>
        public SalesOrder ConvertQuoteToSalesOrder(Guid quoteId, Guid userId)
        {
            var q = _repo.GetQuoteDetail(quoteId);
            // A missing quote stops the conversion before anything is written, so no order is
            // saved and the quote status stays unchanged.
            if (q == null) throw new InvalidOperationException("Devis introuvable");

            var so = new SalesOrder
            {
                Id = Guid.NewGuid(),
                TenantId = q.TenantId,
                StoreId = q.StoreId,
                QuoteId = q.Id,
                CustomerId = q.CustomerId,
                CustomerName = q.CustomerName,
                SubTotal = q.SubTotal,
                DiscountTotal = q.DiscountTotal,
                TaxTotal = q.TaxTotal,
                TotalAmount = q.TotalAmount,
                Status = "EN_ATTENTE",
                Notes = $"Généré depuis Devis {q.DocumentNumber}",
                UserId = userId,
                Items = q.Items.Select(i => new SalesOrderItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    DiscountAmount = i.DiscountAmount,
                    TaxRate = i.TaxRate,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            // The order is saved first, and only then is the quote marked TRANSFORMÉ_COMMANDE, so
            // a throwing save leaves the quote in its previous status.
            _repo.SaveSalesOrder(so);
            _repo.UpdateQuoteStatus(quoteId, "TRANSFORMÉ_COMMANDE");
            return so;
        }

        /// <summary>
        /// Unlike the order conversion, discounts are not carried over. The delivery note takes
        /// subtotal, tax and total from the quote but neither DiscountTotal nor any line
        /// DiscountAmount.
        /// </summary>
        public DeliveryNote ConvertQuoteToDeliveryNote(Guid quoteId, Guid userId)
        {
            var q = _repo.GetQuoteDetail(quoteId);
            if (q == null) throw new InvalidOperationException("Devis introuvable");

            var bl = new DeliveryNote
            {
                Id = Guid.NewGuid(),
                TenantId = q.TenantId,
                StoreId = q.StoreId,
                QuoteId = q.Id,
                CustomerId = q.CustomerId,
                CustomerName = q.CustomerName,
                SubTotal = q.SubTotal,
                TaxTotal = q.TaxTotal,
                TotalAmount = q.TotalAmount,
                Status = "EN_PRÉPARATION",
                Notes = $"Généré depuis Devis {q.DocumentNumber}",
                UserId = userId,
                Items = q.Items.Select(i => new DeliveryNoteItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    TaxRate = i.TaxRate,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            // Stock deduction is requested when the note is saved, matching the default of
            // SaveDeliveryNote, and the quote is marked TRANSFORMÉ_BL only afterwards.
            _repo.SaveDeliveryNote(bl, true);
            _repo.UpdateQuoteStatus(quoteId, "TRANSFORMÉ_BL");
            return bl;
        }

        public Invoice ConvertQuoteToInvoice(Guid quoteId, Guid userId)
        {
            var q = _repo.GetQuoteDetail(quoteId);
            if (q == null) throw new InvalidOperationException("Devis introuvable");

            // A fixed stamp tax of 1.000 is stored separately and added on top of the copied quote
            // total; for example, a quote total of 119.000 gives an invoice total of 120.000.
            // PaidAmount starts at 0, the status is NON_PAYÉE and the due date is 30 days after
            // the current UTC time. Each line's TaxAmount is TotalLine × TaxRate / 100, so 50.000
            // at 19 gives 9.500, while the header TaxTotal is copied rather than summed from the
            // lines.
            var inv = new Invoice
            {
                Id = Guid.NewGuid(),
                TenantId = q.TenantId,
                StoreId = q.StoreId,
                QuoteId = q.Id,
                CustomerId = q.CustomerId,
                CustomerName = q.CustomerName,
                SubTotal = q.SubTotal,
                DiscountTotal = q.DiscountTotal,
                TaxTotal = q.TaxTotal,
                StampTax = 1.000m, // Timbre fiscal automatique de 1.000 TND
                TotalAmount = q.TotalAmount + 1.000m,
                PaidAmount = 0m,
                Status = "NON_PAYÉE",
                DueDate = DateTime.UtcNow.AddDays(30),
                Notes = $"Facturation directe depuis Devis {q.DocumentNumber}",
                UserId = userId,
                Items = q.Items.Select(i => new InvoiceItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    DiscountAmount = i.DiscountAmount,
                    TaxRate = i.TaxRate,
                    TaxAmount = (i.TotalLine * i.TaxRate) / 100m,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            // Goes through SaveInvoice rather than the repository so that the invoice entry is
            // posted, and it passes true to request stock deduction.
            SaveInvoice(inv, true);
            _repo.UpdateQuoteStatus(quoteId, "TRANSFORMÉ_FACTURE");
            return inv;
        }

        // BONS DE COMMANDE
        public IEnumerable<SalesOrder> GetSalesOrders(Guid storeId, string? status = null, string? query = null)
        {
            return _repo.GetSalesOrders(storeId, status, query);
        }

        public SalesOrder GetSalesOrderDetail(Guid orderId)
        {
            return _repo.GetSalesOrderDetail(orderId);
        }

        public void SaveSalesOrder(SalesOrder order)
        {
            _repo.SaveSalesOrder(order);
        }

        public void UpdateSalesOrderStatus(Guid orderId, string status)
        {
            _repo.UpdateSalesOrderStatus(orderId, status);
        }

        /// <summary>
        /// Built from the order, so QuoteId stays unset. A null delivery address becomes an empty
        /// string.
        /// </summary>
        public DeliveryNote ConvertSalesOrderToDeliveryNote(Guid salesOrderId, Guid userId)
        {
            var so = _repo.GetSalesOrderDetail(salesOrderId);
            if (so == null) throw new InvalidOperationException("Bon de commande introuvable");

            var bl = new DeliveryNote
            {
                Id = Guid.NewGuid(),
                TenantId = so.TenantId,
                StoreId = so.StoreId,
                CustomerId = so.CustomerId,
                CustomerName = so.CustomerName,
                DeliveryAddress = so.DeliveryAddress ?? "",
                SubTotal = so.SubTotal,
                TaxTotal = so.TaxTotal,
                TotalAmount = so.TotalAmount,
                Status = "EN_PRÉPARATION",
                Notes = $"Généré depuis Bon de Commande {so.DocumentNumber}",
                UserId = userId,
                Items = so.Items.Select(i => new DeliveryNoteItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    TaxRate = i.TaxRate,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            // Stock deduction is requested on save, and the order is marked TRANSFORMÉ_BL only
            // after the note has been written.
            _repo.SaveDeliveryNote(bl, true);
            _repo.UpdateSalesOrderStatus(salesOrderId, "TRANSFORMÉ_BL");
            return bl;
        }

        /// <summary>
        /// Builds the invoice the same way as from a quote, with the same stamp tax, 30-day due
        /// date and line tax formula, and additionally copies the order's customer tax number.
        /// </summary>
        public Invoice ConvertSalesOrderToInvoice(Guid salesOrderId, Guid userId)
        {
            var so = _repo.GetSalesOrderDetail(salesOrderId);
            if (so == null) throw new InvalidOperationException("Bon de commande introuvable");

            var inv = new Invoice
            {
                Id = Guid.NewGuid(),
                TenantId = so.TenantId,
                StoreId = so.StoreId,
                CustomerId = so.CustomerId,
                CustomerName = so.CustomerName,
                CustomerTaxNumber = so.CustomerTaxNumber,
                SubTotal = so.SubTotal,
                DiscountTotal = so.DiscountTotal,
                TaxTotal = so.TaxTotal,
                StampTax = 1.000m,
                TotalAmount = so.TotalAmount + 1.000m,
                PaidAmount = 0m,
                Status = "NON_PAYÉE",
                DueDate = DateTime.UtcNow.AddDays(30),
                Notes = $"Facturation directe du Bon de Commande {so.DocumentNumber}",
                UserId = userId,
                Items = so.Items.Select(i => new InvoiceItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    DiscountAmount = i.DiscountAmount,
                    TaxRate = i.TaxRate,
                    TaxAmount = (i.TotalLine * i.TaxRate) / 100m,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            // Saved through SaveInvoice with stock deduction requested; the order becomes
            // TRANSFORMÉ_FACTURE only after that save.
            SaveInvoice(inv, true);
            _repo.UpdateSalesOrderStatus(salesOrderId, "TRANSFORMÉ_FACTURE");
            return inv;
        }

        // BONS DE LIVRAISON / SORTIE
        public IEnumerable<DeliveryNote> GetDeliveryNotes(Guid storeId, string? status = null, string? query = null)
        {
            return _repo.GetDeliveryNotes(storeId, status, query);
        }

        public DeliveryNote GetDeliveryNoteDetail(Guid id)
        {
            return _repo.GetDeliveryNoteDetail(id);
        }

        /// <summary>
        /// Defaults to deducting stock, whereas SaveInvoice defaults to not deducting, so callers
        /// saving a note whose stock was already handled must pass false.
        /// </summary>
        public void SaveDeliveryNote(DeliveryNote bl, bool deductStock = true)
        {
            _repo.SaveDeliveryNote(bl, deductStock);
        }

        /// <summary>
        /// Invoices a delivery note without any discount: DiscountTotal and every line
        /// DiscountAmount are set to 0, and DeliveryNoteId links the invoice back to the note.
        /// </summary>
        public Invoice ConvertDeliveryNoteToInvoice(Guid deliveryNoteId, Guid userId)
        {
            var bl = _repo.GetDeliveryNoteDetail(deliveryNoteId);
            if (bl == null) throw new InvalidOperationException("BL introuvable");

            var inv = new Invoice
            {
                Id = Guid.NewGuid(),
                TenantId = bl.TenantId,
                StoreId = bl.StoreId,
                DeliveryNoteId = bl.Id,
                CustomerId = bl.CustomerId,
                CustomerName = bl.CustomerName,
                SubTotal = bl.SubTotal,
                DiscountTotal = 0m,
                TaxTotal = bl.TaxTotal,
                StampTax = 1.000m,
                TotalAmount = bl.TotalAmount + 1.000m,
                PaidAmount = 0m,
                Status = "NON_PAYÉE",
                DueDate = DateTime.UtcNow.AddDays(30),
                Notes = $"Facturation du Bon de Livraison {bl.DocumentNumber}",
                UserId = userId,
                Items = bl.Items.Select(i => new InvoiceItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    DiscountAmount = 0m,
                    TaxRate = i.TaxRate,
                    TaxAmount = (i.TotalLine * i.TaxRate) / 100m,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            SaveInvoice(inv, false); // Quantités déjà déstockées lors de la sauvegarde du BL
            // The loaded note is marked FACTURÉ and saved again with deduction off, so the status
            // change requests no second stock movement for the same lines.
            bl.Status = "FACTURÉ";
            _repo.SaveDeliveryNote(bl, false);
            return inv;
        }

        // FACTURES
        public IEnumerable<Invoice> GetInvoices(Guid storeId, string? status = null, string? query = null)
        {
            return _repo.GetInvoices(storeId, status, query);
        }

        public Invoice GetInvoiceDetail(Guid id)
        {
            return _repo.GetInvoiceDetail(id);
        }

        /// <summary>
        /// The repository write runs first, and the accounting post happens only after it returns;
        /// if the write throws, no entry is posted.
        /// </summary>
        public void SaveInvoice(Invoice inv, bool deductStock = false)
        {
            _repo.SaveInvoice(inv, deductStock);

            // Comptabilité : Écriture de facturation
            try
            {
                // Any exception from the accounting service is caught and dropped, so the invoice
                // stays saved even when its journal entry fails.
                _accountingService?.GenerateAndPostEntriesForInvoice(inv);
            }
            catch { /* Journal non bloquant en cas d'erreur comptable */ }
        }

        public void RecordInvoicePayment(Guid invoiceId, InvoicePayment payment)
        {
            // The payment is stored first. The invoice is then reloaded so that the accounting
            // service receives the invoice as read back after the payment.
            _repo.RecordInvoicePayment(invoiceId, payment);

            // Comptabilité : Règlement de facture
            try
            {
                var inv = _repo.GetInvoiceDetail(invoiceId);
                // A null reload skips the payment entry, but the recorded payment stays stored.
                if (inv != null)
                {
                    _accountingService?.GenerateAndPostEntriesForPayment(payment, inv);
                }
            }
            catch { /* Journal non bloquant en cas d'erreur comptable */ }
        }

        /// <summary>
        /// Turns a till sale into an invoice already settled in full. A null or blank customer name
        /// becomes "Client Passager", and a null item list yields an invoice with no lines.
        /// TotalAmount and PaidAmount both equal the sale total plus the 1.000 stamp tax, so a sale
        /// of 35.500 gives 36.500. The status is PAYÉE and the due date is now.
        /// </summary>
        public Invoice? ConvertPosSaleToInvoice(Sale sale, Guid? customerId, string? customerName, string? customerTaxNumber, Guid userId)
        {
            if (sale == null) throw new ArgumentNullException(nameof(sale));

            var inv = new Invoice
            {
                Id = Guid.NewGuid(),
                TenantId = sale.TenantId,
                StoreId = sale.StoreId,
                CustomerId = customerId,
                CustomerName = string.IsNullOrWhiteSpace(customerName) ? "Client Passager" : customerName,
                CustomerTaxNumber = customerTaxNumber,
                SubTotal = sale.SubTotal,
                DiscountTotal = sale.DiscountTotal,
                TaxTotal = sale.TaxTotal,
                StampTax = 1.000m, // Timbre fiscal automatique de 1.000 TND
                TotalAmount = sale.TotalAmount + 1.000m,
                PaidAmount = sale.TotalAmount + 1.000m,
                Status = "PAYÉE",
                DueDate = DateTime.UtcNow,
                Notes = $"Facture officielle pour Vente Caisse {sale.DocumentNumber}",
                UserId = userId,
                Items = (sale.Items ?? new List<SaleItem>()).Select(l => new InvoiceItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = l.ProductId,
                    ProductName = l.ProductName,
                    Quantity = l.Quantity,
                    UnitPrice = l.UnitPrice,
                    DiscountAmount = l.DiscountAmount,
                    TaxRate = l.TaxRate,
                    TaxAmount = (l.TotalLine * l.TaxRate) / 100m,
                    TotalLine = l.TotalLine
                }).ToList()
            };

            SaveInvoice(inv, false); // Déstockage déjà fait à l'encaissement POS
            // Runs after SaveInvoice so that the payment is recorded against an invoice that has
            // already been written. The payment covers the full invoice total and falls back to
            // CASH when the sale has no payment method. A payment entry therefore follows the
            // invoice entry.
            RecordInvoicePayment(inv.Id, new InvoicePayment
            {
                InvoiceId = inv.Id,
                Method = sale.PaymentMethod ?? "CASH",
                Amount = inv.TotalAmount,
                Reference = $"Vente {sale.DocumentNumber}",
                UserId = userId
            });

            return inv;
        }

        // AVOIRS
        public CreditNote CreateCreditNoteFromInvoice(Guid invoiceId, string reason, bool restock, Guid userId)
        {
            var inv = _repo.GetInvoiceDetail(invoiceId);
            if (inv == null) throw new InvalidOperationException("Facture introuvable");

            // Covers the whole invoice: every line is copied, and subtotal and tax total are kept.
            // The total leaves out the stamp tax, so a 120.000 invoice with a 1.000 stamp gives a
            // 119.000 credit note. The restock choice is stored in RestockArticles.
            var cn = new CreditNote
            {
                Id = Guid.NewGuid(),
                TenantId = inv.TenantId,
                StoreId = inv.StoreId,
                OriginalInvoiceId = inv.Id,
                CustomerId = inv.CustomerId,
                CustomerName = inv.CustomerName,
                SubTotal = inv.SubTotal,
                TaxTotal = inv.TaxTotal,
                TotalAmount = inv.TotalAmount - inv.StampTax, // le timbre fiscal de la facture n'est pas remboursé
                RestockArticles = restock,
                Status = "ACTIF",
                Reason = reason,
                UserId = userId,
                Items = inv.Items.Select(i => new CreditNoteItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    ProductName = i.ProductName,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    TaxRate = i.TaxRate,
                    TotalLine = i.TotalLine
                }).ToList()
            };
            // The credit note is saved before the invoice changes, so a throwing save leaves the
            // invoice status as it was.
            _repo.SaveCreditNote(cn);

            // Annuler ou solder la facture
            inv.Status = "AVOIRISÉE";
            // Saved through the repository directly rather than SaveInvoice, so the change to
            // AVOIRISÉE posts no further invoice entry and requests no stock deduction.
            _repo.SaveInvoice(inv, false);

            // Comptabilité : Avoir client
            try
            {
                // Only the credit note entry is posted, and any failure is silently ignored, as in
                // SaveCreditNote.
                _accountingService?.GenerateAndPostEntriesForCreditNote(cn);
            }
            catch { }

            return cn;
        }

        public IEnumerable<CreditNote> GetCreditNotes(Guid storeId, string? query = null)
        {
            return _repo.GetCreditNotes(storeId, query);
        }

        public void SaveCreditNote(CreditNote cn)
        {
            // Saves, then posts the credit note entry, swallowing accounting errors. Unlike
            // CreateCreditNoteFromInvoice, it leaves every invoice status untouched.
            _repo.SaveCreditNote(cn);
            try
            {
                _accountingService?.GenerateAndPostEntriesForCreditNote(cn);
            }
            catch { }
        }

        // SORTIES STOCK & RETOURS
        public IEnumerable<StockOutNote> GetStockOutNotes(Guid storeId, string? query = null)
        {
            return _repo.GetStockOutNotes(storeId, query);
        }

        /// <summary>
        /// Stock-out notes and customer returns are forwarded to the repository, and this class
        /// posts no accounting entry for them.
        /// </summary>
        public void SaveStockOutNote(StockOutNote bs)
        {
            _repo.SaveStockOutNote(bs);
        }

        public IEnumerable<ReturnRecord> GetCustomerReturns(Guid storeId, string? query = null)
        {
            return _repo.GetCustomerReturns(storeId, query);
        }

        public void SaveCustomerReturn(ReturnRecord ret)
        {
            _repo.SaveCustomerReturn(ret);
        }
    }
}
