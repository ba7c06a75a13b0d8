/*
 * Stores and reads customer records in SQLite through Dapper, together with their account
 * movements and a consolidated view of their related documents. Each method opens its own
 * connection from the shared context and disposes it before returning. Guids are passed to SQL as
 * strings and booleans as 1 or 0, so the text and integer columns compare against values written
 * in the same form. SaveCustomer decides between insert and update by first counting rows with the
 * given id. SettleDebt is the only method that groups its statements in a transaction: it reads
 * the balance, writes the reduced balance and adds a ledger entry on one connection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using BravoLia.Core.Models;

namespace BravoLia.Persistence.Repositories
{
    public class CustomerRepository
    {
        /// <summary>
        /// Shared factory for connections and transactions, set once by the constructor and never
        /// replaced.
        /// </summary>
        private readonly SqliteDatabaseContext _context;

        public CustomerRepository(SqliteDatabaseContext context)
        {
            _context = context;
        }

        /// <summary>
        /// Récupère l'ensemble des clients avec un filtre de recherche optionnel (nom, téléphone, code).
        /// </summary>
        public IEnumerable<Customer> GetCustomers(string query = null, bool includeInactive = false)
        {
            // Dapper buffers query results by default, so the rows are already read into memory
            // when the connection is disposed at the end of the method.
            using var conn = _context.CreateConnection();
            // A null query turns off the text filter, while an empty string becomes '%%' and
            // matches every row. For example, "06" matches a customer whose name, phone or code
            // contains "06". Results are sorted by name.
            string sql = @"
                SELECT * FROM customers 
                WHERE (is_active = 1 OR @includeInactive = 1)
                  AND (@query IS NULL OR name LIKE '%' || @query || '%' OR phone LIKE '%' || @query || '%' OR code LIKE '%' || @query || '%')
                ORDER BY name ASC;";
            
            // The flag is sent as 1 or 0 because the SQL compares it with the integer 1.
            return conn.Query<Customer>(sql, new { query, includeInactive = includeInactive ? 1 : 0 });
        }

        /// <summary>
        /// Récupère un client par son identifiant.
        /// </summary>
        public Customer GetCustomerById(Guid id)
        {
            using var conn = _context.CreateConnection();
            string sql = "SELECT * FROM customers WHERE id = @id;";
            // Returns null when no row matches, and a deactivated customer is still found here.
            return conn.QueryFirstOrDefault<Customer>(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Enregistre ou met à jour un client (création si inexistant).
        /// </summary>
        public void SaveCustomer(Customer c)
        {
            using var conn = _context.CreateConnection();
            string checkSql = "SELECT COUNT(*) FROM customers WHERE id = @id;";
            // The existence check decides between INSERT and UPDATE, so a caller can pass either a
            // new or a loaded customer.
            bool exists = conn.ExecuteScalar<int>(checkSql, new { id = c.Id.ToString() }) > 0;
            // The round-trip "o" format gives UTC ISO 8601 text, which sorts in time order as long
            // as every value is written the same way.
            string now = DateTime.UtcNow.ToString("o");

            if (!exists)
            {
                if (string.IsNullOrEmpty(c.Code))
                {
                    // The count includes inactive customers, because deactivation keeps the row.
                    // With 41 rows the new code is "CLT-0042"; D4 pads to four digits and uses
                    // more digits from 10000 onward.
                    int count = conn.ExecuteScalar<int>("SELECT COUNT(*) FROM customers;") + 1;
                    // The generated code is written back onto the passed object, so the caller
                    // sees it after the save.
                    c.Code = $"CLT-{count:D4}";
                }
                string sql = @"
                    INSERT INTO customers (id, tenant_id, code, name, phone, email, address, tax_id, customer_type, debt_balance, loyalty_points, loyalty_tier_name, max_credit_limit, notes, is_active, created_at)
                    VALUES (@Id, @TenantId, @Code, @Name, @Phone, @Email, @Address, @TaxId, @CustomerType, @DebtBalance, @LoyaltyPoints, @LoyaltyTierName, @MaxCreditLimit, @Notes, @IsActive, @CreatedAt);";
                // created_at always takes the current UTC time, not any value already on the
                // customer.
                conn.Execute(sql, new {
                    Id = c.Id.ToString(),
                    TenantId = c.TenantId.ToString(),
                    Code = c.Code,
                    Name = c.Name,
                    Phone = c.Phone,
                    Email = c.Email,
                    Address = c.Address,
                    TaxId = c.TaxId,
                    CustomerType = c.CustomerType,
                    DebtBalance = c.DebtBalance,
                    LoyaltyPoints = c.LoyaltyPoints,
                    LoyaltyTierName = c.LoyaltyTierName,
                    MaxCreditLimit = c.MaxCreditLimit,
                    Notes = c.Notes,
                    IsActive = c.IsActive ? 1 : 0,
                    CreatedAt = now
                });
            }
            else
            {
                // code is never changed here. The loyalty fields are written back as LoyaltyService
                // sets them, debt_balance as a credit sale (normal sale) raises it.
                string sql = @"
                    UPDATE customers 
                    SET name = @Name, phone = @Phone, email = @Email, address = @Address, tax_id = @TaxId, 
                        customer_type = @CustomerType, max_credit_limit = @MaxCreditLimit, notes = @Notes, is_active = @IsActive,
                        loyalty_points = @LoyaltyPoints, loyalty_tier_name = @LoyaltyTierName, debt_balance = @DebtBalance
                    WHERE id = @Id;";
                // tenant_id and created_at are not part of this SET list, so they keep the values
                // written at insert.
                conn.Execute(sql, new {
                    Id = c.Id.ToString(),
                    Name = c.Name,
                    Phone = c.Phone,
                    Email = c.Email,
                    Address = c.Address,
                    TaxId = c.TaxId,
                    CustomerType = c.CustomerType,
                    MaxCreditLimit = c.MaxCreditLimit,
                    Notes = c.Notes,
                    IsActive = c.IsActive ? 1 : 0,
                    LoyaltyPoints = c.LoyaltyPoints,
                    LoyaltyTierName = c.LoyaltyTierName,
                    DebtBalance = c.DebtBalance
                });
            }
        }

        /// <summary>
        /// Désactive un client (soft-delete).
        /// </summary>
        public void DeactivateCustomer(Guid id)
        {
            // The row is kept, and GetCustomers hides it unless includeInactive is true. An
            // unknown id updates zero rows without any error.
            using var conn = _context.CreateConnection();
            string sql = "UPDATE customers SET is_active = 0 WHERE id = @id;";
            conn.Execute(sql, new { id = id.ToString() });
        }

        /// <summary>
        /// Enregistre un règlement (versement) sur le compte client, réduit la dette et inscrit une écriture.
        /// </summary>
        public void SettleDebt(Guid customerId, decimal amountPaid, string paymentMethod = "CASH", string notes = null)
        {
            _context.RunTransaction((conn, tran) =>
            {
                // Every statement receives tran, so the read, the balance update and the ledger
                // insert all run in the same transaction.
                var cust = conn.QueryFirstOrDefault<Customer>("SELECT * FROM customers WHERE id = @id;", new { id = customerId.ToString() }, tran);
                if (cust == null) return false;

                // The balance stops at zero. With a debt of 150, a payment of 60 leaves 90, while
                // a payment of 200 leaves 0.
                decimal newBalance = Math.Max(0m, cust.DebtBalance - amountPaid);
                string updSql = "UPDATE customers SET debt_balance = @newBalance WHERE id = @id;";
                conn.Execute(updSql, new { newBalance = newBalance, id = customerId.ToString() }, tran);

                string now = DateTime.UtcNow.ToString("o");
                Guid entryId = Guid.NewGuid();
                string insertEntrySql = @"
                    INSERT INTO customer_account_entries (id, customer_id, document_type, document_number, reference_id, debit_amount, credit_amount, balance_after, notes, created_at)
                    VALUES (@Id, @CustomerId, 'PAIEMENT', @DocNum, NULL, 0, @Amount, @BalanceAfter, @Notes, @CreatedAt);";
                
                // The entry stores the full amount paid as credit_amount, even when the balance
                // was clamped. In the 200-on-150 case, the credit is 200 and balance_after is 0.
                conn.Execute(insertEntrySql, new {
                    Id = entryId.ToString(),
                    CustomerId = customerId.ToString(),
                    DocNum = $"REG-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                    Amount = amountPaid,
                    BalanceAfter = newBalance,
                    Notes = notes ?? $"Règlement {paymentMethod}",
                    CreatedAt = now
                }, tran);

                return true;
            });
        }

        /// <summary>
        /// Récupère les écritures de mouvements du compte client.
        /// </summary>
        public IEnumerable<CustomerAccountEntry> GetCustomerAccountEntries(Guid customerId)
        {
            using var conn = _context.CreateConnection();
            // Newest entries come first. This relies on created_at being sortable text, as the "o"
            // strings written in this class are.
            string sql = "SELECT * FROM customer_account_entries WHERE customer_id = @id ORDER BY created_at DESC;";
            return conn.Query<CustomerAccountEntry>(sql, new { id = customerId.ToString() });
        }

        /// <summary>
        /// Récupère la fiche récapitulative de dossier consolidé d'un client (devis, ventes, livraisons, factures, avoirs, écritures, points loyalty).
        /// </summary>
        public CustomerDossier GetCustomerDossier(Guid customerId)
        {
            using var conn = _context.CreateConnection();
            // Nine separate queries run on one connection without a transaction. For an unknown id
            // the result holds a default-constructed Customer and empty lists instead of null.
            return new CustomerDossier
            {
                Customer = conn.QueryFirstOrDefault<Customer>("SELECT * FROM customers WHERE id = @id;", new { id = customerId.ToString() }) ?? new Customer(),
                Quotes = conn.Query<Quote>("SELECT * FROM quotes WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                DeliveryNotes = conn.Query<DeliveryNote>("SELECT * FROM delivery_notes WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                Invoices = conn.Query<Invoice>("SELECT * FROM invoices WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                CreditNotes = conn.Query<CreditNote>("SELECT * FROM credit_notes WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                Sales = conn.Query<Sale>("SELECT * FROM sales WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                Returns = conn.Query<ReturnRecord>("SELECT * FROM returns WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                AccountEntries = conn.Query<CustomerAccountEntry>("SELECT * FROM customer_account_entries WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList(),
                LoyaltyLedgers = conn.Query<LoyaltyLedger>("SELECT * FROM loyalty_ledgers WHERE customer_id = @id ORDER BY created_at DESC;", new { id = customerId.ToString() }).ToList()
            };
        }
    }
}
