/*
 * Forwards supplier queries and changes to SupplierRepository, adding no logic of its own;
 * GetSuppliers passes includeInactive as false unless the caller sets it.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class SupplierService
    {
        private readonly SupplierRepository _repo;

        public SupplierService(SupplierRepository repo)
        {
            _repo = repo;
        }

        public IEnumerable<Supplier> GetSuppliers(string? query = null, bool includeInactive = false)
        {
            return _repo.GetSuppliers(query, includeInactive);
        }

        public Supplier? GetSupplierById(Guid id)
        {
            return _repo.GetSupplierById(id);
        }

        public void SaveSupplier(Supplier s)
        {
            _repo.SaveSupplier(s);
        }

        /// <summary>
        /// Takes only the id; this service offers no delete method for suppliers.
        /// </summary>
        public void DeactivateSupplier(Guid id)
        {
            _repo.DeactivateSupplier(id);
        }

        /// <summary>
        /// Takes no store, status or text filter, unlike PurchaseService.GetPurchaseOrders.
        /// </summary>
        public IEnumerable<PurchaseOrder> GetPurchaseOrders()
        {
            return _repo.GetPurchaseOrders();
        }
    }
}
