/*
 * Drives the order lifecycle on top of an order repository: queries and stats are forwarded, while
 * status changes go through UpdateOrderStatus with a fixed French status code, a readable reason
 * and the acting user. AdvanceOrderStatus walks the status chain one step at a time and branches
 * on whether the order is a delivery or a pickup. Payment, invoicing and delivery-note creation
 * copy the order's amounts and lines into commercial documents saved through the commercial
 * repository, then write the document link back onto the order. ConvertOrderToSale instead hands
 * the order to the sales service as a fully paid checkout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class OrderService
    {
        private readonly OrderRepository _repo;
        /// <summary>
        /// Used only by ConvertOrderToSale to run a POS checkout.
        /// </summary>
        private readonly SalesService _salesService;
        /// <summary>
        /// Receives the invoices and delivery notes built from orders.
        /// </summary>
        private readonly CommercialRepository _commercialRepo;

        public OrderService(OrderRepository repo, SalesService salesService, CommercialRepository commercialRepo)
        {
            _repo = repo;
            _salesService = salesService;
            _commercialRepo = commercialRepo;
        }

        // === Queries & Retrieval ===
        public IEnumerable<Order> GetOrders(Guid tenantId, Guid? storeId = null, string? statusFilter = null, string? paymentFilter = null, string? typeFilter = null, string? search = null, DateTime? startDate = null, DateTime? endDate = null)
        {
            return _repo.GetOrders(tenantId, storeId, statusFilter, paymentFilter, typeFilter, search, startDate, endDate);
        }

        // Backward compat helper for current view code
        public IEnumerable<Order> GetOrders(Guid storeId, string? statusFilter = null, string? query = null)
        {
            // The tenant id is fixed rather than supplied by the caller, and the payment, type and
            // date filters are always passed as null, so this overload filters only by store,
            // status and search text.
            var tId = Guid.Parse("11111111-1111-1111-1111-111111111111");
            return _repo.GetOrders(tId, storeId, statusFilter, null, null, query, null, null);
        }

        public Order? GetOrderDetail(Guid orderId)
        {
            return _repo.GetOrderDetail(orderId);
        }

        public void SaveOrder(Order order)
        {
            _repo.SaveOrder(order);
        }

        // === Workflow & Status Shortcut Transitions ===
        public void UpdateOrderStatus(Guid orderId, string status)
        {
            // Unlike the named transitions below, this one records no reason and attributes the
            // change to a fixed user id with the name "Système" instead of a caller-supplied user.
            _repo.UpdateOrderStatus(orderId, status, null, Guid.Parse("55555555-5555-5555-5555-555555555555"), "Système");
        }

        public void ConfirmOrder(Guid orderId, Guid userId, string userName)
        {
            _repo.UpdateOrderStatus(orderId, "CONFIRMÉE", "Confirmation de la commande et réservation du stock", userId, userName);
        }

        public void StartPreparation(Guid orderId, Guid userId, string userName)
        {
            _repo.UpdateOrderStatus(orderId, "EN_PRÉPARATION", "Mise en préparation de la commande", userId, userName);
        }

        public void MarkOrderReady(Guid orderId, Guid userId, string userName)
        {
            _repo.UpdateOrderStatus(orderId, "PRÊTE", "Commande prête pour retrait ou expédition", userId, userName);
        }

        public void DispatchDelivery(Guid orderId, Guid? driverId, string driverName, Guid userId, string userName)
        {
            // A null or empty driver name becomes "Non assigné", so the reason reads e.g. "Prise
            // en charge par livreur : Non assigné".
            string name = string.IsNullOrEmpty(driverName) ? "Non assigné" : driverName;
            _repo.UpdateOrderStatus(orderId, "EN_LIVRAISON", "Prise en charge par livreur : " + name, userId, userName);
        }

        public void MarkDelivered(Guid orderId, Guid userId, string userName)
        {
            _repo.UpdateOrderStatus(orderId, "LIVRÉE", "Livraison effectuée avec succès au client", userId, userName);
        }

        public void MarkCompleted(Guid orderId, Guid userId, string userName)
        {
            _repo.UpdateOrderStatus(orderId, "TERMINÉE", "Commande finalisée et clôturée", userId, userName);
        }

        // === Search ===
        public IEnumerable<Order> SearchOrdersFast(Guid tenantId, string query, string? statusFilter = null, int limit = 50, string? sourceFilter = null)
        {
            // limit defaults to 50 and is forwarded unchanged with the status and source filters.
            return _repo.SearchOrdersFast(tenantId, query, statusFilter, limit, sourceFilter);
        }

        public int GetPendingOrdersCount(Guid tenantId, Guid? storeId = null)
        {
            return _repo.GetPendingOrdersCount(tenantId, storeId);
        }

        // === Event Tracking ===
        public void LogOrderEvent(OrderEvent evt)
        {
            _repo.LogOrderEvent(evt);
        }

        public IEnumerable<OrderEvent> GetOrderEvents(Guid orderId)
        {
            return _repo.GetOrderEvents(orderId);
        }

        // === Specific Workflow Logic ===
        public void CancelOrder(Guid orderId, string reason, Guid userId, string userName)
        {
            // The caller's reason text is stored as the transition reason as is; this method does
            // not check the current status before moving the order to ANNULÉE.
            _repo.UpdateOrderStatus(orderId, "ANNULÉE", reason, userId, userName);
        }

        public void ProcessOrderPayment(Guid orderId, decimal amount, string paymentMethod, string? reference, Guid cashierId, string cashierName)
        {
            // The order is reloaded after the payment is added, so the completion check reads the
            // amounts as stored after this payment rather than an earlier copy.
            _repo.AddOrderPayment(orderId, amount, paymentMethod, reference, cashierId, cashierName);
            var order = _repo.GetOrderDetail(orderId);
            // Completion triggers only when PaidAmount reaches or exceeds TotalAmount, e.g. 120
            // against 120 passes and 119.99 does not; a null order (unknown id) skips both the
            // invoice and status steps.
            if (order != null && order.PaidAmount >= order.TotalAmount)
            {
                // Generate an Invoice document automatically if not exists
                if (order.LinkedInvoiceId == null)
                {
                    try
                    {
                        // CreateInvoiceFromOrder loads and saves its own copy of the order with
                        // the invoice link, and it throws if the order is already invoiced, which
                        // the surrounding null check avoids.
                        var invoice = CreateInvoiceFromOrder(orderId, cashierId);
                        order.LinkedInvoiceId = invoice.Id;
                        order.LinkedInvoiceNumber = invoice.DocumentNumber;
                    }
                    catch { /* Ignore to keep payment safe */ }
                }

                // Finished or cancelled orders keep their status; any other status jumps straight
                // to TERMINÉE, bypassing the intermediate steps of AdvanceOrderStatus.
                if (order.Status != "TERMINÉE" && order.Status != "ANNULÉE")
                {
                    _repo.UpdateOrderStatus(orderId, "TERMINÉE", "Paiement intégral reçu — Vente réalisée et Facture générée", cashierId, cashierName);
                }
            }
        }

        /// <summary>
        /// Returns the status the order ends in: the next status after a step, or the unchanged
        /// current status when no step applies.
        /// </summary>
        public string AdvanceOrderStatus(Guid orderId, Guid userId, string userName)
        {
            var order = _repo.GetOrderDetail(orderId) ?? throw new InvalidOperationException("Commande introuvable");
            string nextStatus;
            string reason;

            switch (order.Status)
            {
                // Drafts and new orders share the same first step into CONFIRMÉE.
                case "BROUILLON":
                case "NOUVEAU":
                    nextStatus = "CONFIRMÉE";
                    reason = "Validation et confirmation de la commande (réservation du stock)";
                    break;
                case "CONFIRMÉE":
                    nextStatus = "EN_PRÉPARATION";
                    reason = "Mise en préparation de la commande en magasin / entrepôt";
                    break;
                case "EN_PRÉPARATION":
                    // Delivery orders (OrderType LIVRAISON) go to À_LIVRÉER and every other type
                    // goes to PRÊTE, which is why both values are handled by the next case.
                    nextStatus = order.OrderType == "LIVRAISON" ? "À_LIVRÉER" : "PRÊTE";
                    reason = "Préparation achevée — Commande prête pour livraison ou retrait client";
                    break;
                case "À_LIVRÉER":
                case "PRÊTE":
                    // Trace for a delivery order: EN_PRÉPARATION → À_LIVRÉER → EN_LIVRAISON →
                    // LIVRÉE → TERMINÉE; for any other type: EN_PRÉPARATION → PRÊTE → RETIRÉE →
                    // TERMINÉE.
                    if (order.OrderType == "LIVRAISON")
                    {
                        nextStatus = "EN_LIVRAISON";
                        reason = "Prise en charge par le livreur — Course en route";
                    }
                    else
                    {
                        nextStatus = "RETIRÉE";
                        reason = "Remise de la commande au client au comptoir";
                    }
                    break;
                case "EN_LIVRAISON":
                    nextStatus = "LIVRÉE";
                    reason = "Livraison remise au client avec succès";
                    break;
                case "RETIRÉE":
                case "LIVRÉE":
                    nextStatus = "TERMINÉE";
                    reason = "Clôture finale de la commande et validation de la vente";
                    break;
                // TERMINÉE, ANNULÉE and any unrecognised status land here: nothing is written and
                // the current status is returned, so repeated calls on a finished order change
                // nothing.
                default:
                    return order.Status;
            }

            _repo.UpdateOrderStatus(orderId, nextStatus, reason, userId, userName);
            return nextStatus;
        }

        public OrderStats GetOrderStats(Guid tenantId, Guid? storeId = null)
        {
            return _repo.GetOrderStats(tenantId, storeId);
        }

        public bool DeleteOrder(Guid orderId)
        {
            return _repo.DeleteOrder(orderId);
        }

        public Invoice CreateInvoiceFromOrder(Guid orderId, Guid userId)
        {
            var order = _repo.GetOrderDetail(orderId) ?? throw new InvalidOperationException("Commande introuvable");
            // An order can be invoiced only once; a second call fails and quotes the existing
            // invoice number.
            if (order.LinkedInvoiceId != null) throw new InvalidOperationException("Commande déjà facturée : " + order.LinkedInvoiceNumber);
            
            // Header amounts are copied from the order and a fixed stamp tax of 1.0 is added on
            // top, so TotalAmount is the order total plus 1.0. The status compares PaidAmount
            // against that larger total: an order total of 100 with 100 paid gives 101 due and
            // PARTIELLE, 101 paid gives PAYÉE, and 0 paid gives NON_PAYÉE.
            var invoice = new Invoice
            {
                Id = Guid.NewGuid(),
                TenantId = order.TenantId,
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                CustomerName = order.CustomerName,
                CustomerTaxNumber = order.CustomerTaxNumber,
                SubTotal = order.SubTotal,
                DiscountTotal = order.DiscountTotal,
                TaxTotal = order.TaxAmount,
                StampTax = 1.0m,
                TotalAmount = order.TotalAmount + 1.0m,
                PaidAmount = order.PaidAmount,
                Status = order.PaidAmount >= (order.TotalAmount + 1.0m) ? "PAYÉE" : (order.PaidAmount > 0 ? "PARTIELLE" : "NON_PAYÉE"),
                Notes = "Facture générée automatiquement depuis la Commande " + order.OrderNumber,
                UserId = userId,
                Items = order.Items.Select(i => new InvoiceItem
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

            // Save via CommercialRepository
            _commercialRepo.SaveInvoice(invoice, false);

            // Update linked ID on order
            order.LinkedInvoiceId = invoice.Id;
            // DocumentNumber is read after SaveInvoice has run, and the order is saved again so
            // that the link persists.
            order.LinkedInvoiceNumber = invoice.DocumentNumber;
            _repo.SaveOrder(order);

            return invoice;
        }

        public DeliveryNote CreateDeliveryNoteFromOrder(Guid orderId, Guid userId)
        {
            // No check for an existing delivery note is made, so each call creates a new note and
            // points the order's link at it.
            var order = _repo.GetOrderDetail(orderId) ?? throw new InvalidOperationException("Commande introuvable");

            // Amounts and lines are copied without the stamp tax used for invoices, and a missing
            // delivery address or driver name becomes an empty string.
            var dn = new DeliveryNote
            {
                Id = Guid.NewGuid(),
                TenantId = order.TenantId,
                StoreId = order.StoreId,
                CustomerId = order.CustomerId,
                CustomerName = order.CustomerName,
                DeliveryAddress = order.DeliveryAddress ?? "",
                DriverName = order.DeliveryDriverName ?? "",
                SubTotal = order.SubTotal,
                TaxTotal = order.TaxAmount,
                TotalAmount = order.TotalAmount,
                Status = "EN_PRÉPARATION",
                Notes = "Bon de livraison généré automatiquement depuis la Commande " + order.OrderNumber,
                UserId = userId,
                Items = order.Items.Select(i => new DeliveryNoteItem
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

            _commercialRepo.SaveDeliveryNote(dn, true);

            order.LinkedDeliveryNoteId = dn.Id;
            order.LinkedDeliveryNoteNumber = dn.DocumentNumber;
            // Besides the link, the order's delivery status is set to PRETE before the single save
            // below.
            order.DeliveryStatus = "PRETE";
            _repo.SaveOrder(order);

            return dn;
        }

        public Order DuplicateOrder(Guid orderId)
        {
            // The copy is a new unpaid draft: customer, delivery details, amounts and lines carry
            // over, but PaidAmount is 0, the statuses are reset and each line gets a new id, so
            // none of the source's payments or document links follow.
            var order = _repo.GetOrderDetail(orderId) ?? throw new InvalidOperationException("Commande introuvable");

            var duplicate = new Order
            {
                Id = Guid.NewGuid(),
                TenantId = order.TenantId,
                StoreId = order.StoreId,
                TerminalId = order.TerminalId,
                OrderType = order.OrderType,
                CustomerId = order.CustomerId,
                CustomerName = order.CustomerName,
                CustomerPhone = order.CustomerPhone,
                CustomerEmail = order.CustomerEmail,
                CustomerAddress = order.CustomerAddress,
                CustomerTaxNumber = order.CustomerTaxNumber,
                SubTotal = order.SubTotal,
                DiscountTotal = order.DiscountTotal,
                TaxAmount = order.TaxAmount,
                DeliveryFee = order.DeliveryFee,
                TotalAmount = order.TotalAmount,
                PaidAmount = 0,
                Status = "BROUILLON",
                PaymentStatus = "NON_PAYE",
                PaymentMethod = order.PaymentMethod,
                DeliveryStatus = "AUCUNE",
                DeliveryAddress = order.DeliveryAddress,
                DeliveryGovernorate = order.DeliveryGovernorate,
                DeliveryInstructions = order.DeliveryInstructions,
                Notes = "Duplicata de la commande " + order.OrderNumber,
                UserId = order.UserId,
                UserName = order.UserName,
                StoreName = order.StoreName,
                CreatedAt = DateTime.UtcNow,
                Items = order.Items.Select(i => new OrderItem
                {
                    Id = Guid.NewGuid(),
                    ProductId = i.ProductId,
                    Sku = i.Sku,
                    Barcode = i.Barcode,
                    ProductName = i.ProductName,
                    UnitCode = i.UnitCode,
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    DiscountAmount = i.DiscountAmount,
                    TaxRate = i.TaxRate,
                    TaxAmount = i.TaxAmount,
                    TotalLine = i.TotalLine,
                    Notes = i.Notes
                }).ToList()
            };

            _repo.SaveOrder(duplicate);
            return duplicate;
        }

        public Sale ConvertOrderToSale(Guid orderId, Guid terminalId, Guid sessionId, Guid userId, string paymentMethod)
        {
            // An unknown order throws before anything is sent to the sales service.
            var order = _repo.GetOrderDetail(orderId) ?? throw new InvalidOperationException("Commande introuvable");

            // Build checkout request
            var checkoutRequest = new CheckoutRequest
            {
                TenantId = order.TenantId,
                StoreId = order.StoreId,
                TerminalId = terminalId,
                SessionId = sessionId,
                UserId = userId,
                CustomerId = order.CustomerId,
                Items = order.Items.Select(i => new CartItem
                {
                    Product = new Product { Id = i.ProductId, Name = i.ProductName, SellingPrice = i.UnitPrice, TaxRate = i.TaxRate },
                    Quantity = i.Quantity,
                    UnitPrice = i.UnitPrice,
                    DiscountAmount = i.DiscountAmount,
                    TaxRate = i.TaxRate,
                    Notes = i.Notes
                }).ToList(),
                Payments = new List<SalePayment>
                {
                    new SalePayment { Method = paymentMethod, Amount = order.TotalAmount }
                },
                SubTotal = order.SubTotal,
                DiscountTotal = order.DiscountTotal,
                TaxTotal = order.TaxAmount,
                TotalAmount = order.TotalAmount,
                PaidAmount = order.TotalAmount,
                ChangeAmount = 0
            };

            // The checkout is built as fully paid by one payment of the order total in the chosen
            // method, with zero change, and each line's product is rebuilt only from the stored
            // line's id, name, price and tax rate; the order's discounts and taxes are passed as
            // stored, not recalculated here. The order then becomes LIVRÉE under the caller's id
            // with the fixed name "Caissier", but only after ProcessCheckout returns; if it
            // throws, the status stays as it was.
            var result = _salesService.ProcessCheckout(checkoutRequest, null, false);

            // Sync order status
            _repo.UpdateOrderStatus(orderId, "LIVRÉE", "Converti en Vente POS", userId, "Caissier");

            return result;
        }
    }
}
