/*
 * Gives the purchasing screens access to PurchaseRepository for invoices, orders, receipts,
 * supplier returns, supplier payments and the supplier account statement. Each method hands its
 * arguments to the repository method of the same name and returns its result, so this class adds
 * no filtering, checks or state of its own.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class PurchaseService
    {
        /// <summary>
        /// The only dependency; every call goes through it.
        /// </summary>
        private readonly PurchaseRepository _repo;

        public PurchaseService(PurchaseRepository repo)
        {
            _repo = repo;
        }

        // Purchase Invoices
        public IEnumerable<PurchaseInvoice> GetPurchaseInvoices(Guid storeId, string? status = null, string? query = null)
            => _repo.GetPurchaseInvoices(storeId, status, query);

        /// <summary>
        /// The result is nullable, so callers must check for null before using it.
        /// </summary>
        public PurchaseInvoice? GetPurchaseInvoiceDetail(Guid id)
            => _repo.GetPurchaseInvoiceDetail(id);

        /// <summary>
        /// The whole invoice object is passed on without any check here.
        /// </summary>
        public void SavePurchaseInvoice(PurchaseInvoice invoice)
            => _repo.SavePurchaseInvoice(invoice);

        // Purchase Orders
        public IEnumerable<PurchaseOrder> GetPurchaseOrders(Guid storeId, string? status = null, string? query = null)
            => _repo.GetPurchaseOrders(storeId, status, query);

        public PurchaseOrder? GetPurchaseOrderDetail(Guid id)
            => _repo.GetPurchaseOrderDetail(id);

        public void SavePurchaseOrder(PurchaseOrder order)
            => _repo.SavePurchaseOrder(order);

        // Purchase Receipts
        public IEnumerable<PurchaseReceipt> GetPurchaseReceipts(Guid storeId, string? query = null)
            => _repo.GetPurchaseReceipts(storeId, query);

        /// <summary>
        /// Receipts and supplier returns can be listed by store and text query but, unlike invoices
        /// and orders, not by status.
        /// </summary>
        public void SavePurchaseReceipt(PurchaseReceipt receipt)
            => _repo.SavePurchaseReceipt(receipt);

        // Supplier Returns
        public IEnumerable<SupplierReturn> GetSupplierReturns(Guid storeId, string? query = null)
            => _repo.GetSupplierReturns(storeId, query);

        public void SaveSupplierReturn(SupplierReturn ret)
            => _repo.SaveSupplierReturn(ret);

        // Supplier Payments
        public IEnumerable<SupplierPayment> GetSupplierPayments(Guid storeId, Guid? supplierId = null)
            => _repo.GetSupplierPayments(storeId, supplierId);

        /// <summary>
        /// Payments above can be narrowed to one supplier within a store; the statement entries
        /// below are keyed by supplier alone, with no store id.
        /// </summary>
        public void SaveSupplierPayment(SupplierPayment payment)
            => _repo.SaveSupplierPayment(payment);

        // Supplier Account Entries (Statement)
        public IEnumerable<SupplierAccountEntry> GetSupplierAccountEntries(Guid supplierId)
            => _repo.GetSupplierAccountEntries(supplierId);
    }
}
