/*
 * Passes customer lookups, saves, deactivation, debt settlement, account entries and dossiers
 * straight through to one customer repository, and sends loyalty history to a separate loyalty
 * repository. No method adds logic or state of its own, so the behaviour on unknown ids or bad
 * amounts is whatever the repositories do.
 */
using System;
using System.Collections.Generic;
using BravoLia.Core.Models;
using BravoLia.Persistence.Repositories;

namespace BravoLia.Application
{
    public class CustomerService
    {
        private readonly CustomerRepository _repo;
        private readonly LoyaltyRepository _loyaltyRepo;

        public CustomerService(CustomerRepository repo, LoyaltyRepository loyaltyRepo)
        {
            _repo = repo;
            _loyaltyRepo = loyaltyRepo;
        }

        public IEnumerable<Customer> GetCustomers(string? query = null, bool includeInactive = false) =>
            _repo.GetCustomers(query, includeInactive);

        public Customer? GetCustomerById(Guid id) => _repo.GetCustomerById(id);

        public void SaveCustomer(Customer customer) => _repo.SaveCustomer(customer);

        public void DeactivateCustomer(Guid id) => _repo.DeactivateCustomer(id);

        /// <summary>
        /// paymentMethod defaults to "CASH" and notes defaults to null when callers omit them; both
        /// are forwarded unchanged together with the amount.
        /// </summary>
        public void SettleDebt(Guid customerId, decimal amount, string paymentMethod = "CASH", string? notes = null) => 
            _repo.SettleDebt(customerId, amount, paymentMethod, notes);

        public IEnumerable<CustomerAccountEntry> GetCustomerAccountEntries(Guid customerId) => 
            _repo.GetCustomerAccountEntries(customerId);

        public CustomerDossier GetCustomerDossier(Guid customerId) => _repo.GetCustomerDossier(customerId);

        public IEnumerable<LoyaltyLedger> GetLoyaltyHistory(Guid customerId) => _loyaltyRepo.GetCustomerHistory(customerId);
    }
}
