/*
 * Checks that the SQLite database comes up with its schema and seed data, and that Dapper reads
 * values back exactly as they were written. The first test counts tables and seeded rows, then
 * runs initialization again on the same file. It then checks that a user inserted in between
 * survives. The second test saves a sale with one check payment and reads it back through
 * SalesRepository.
 */
using BravoLia.Persistence;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

public class DatabaseTests
{
    [Fact]
    public void Schema_and_seed_come_up_and_a_second_initialization_runs_clean()
    {
        using var t = new TestDatabase();
        using (var conn = t.Db.CreateConnection())
        {
            // More than 100 entries of type 'table' in sqlite_master show that the whole schema
            // was created, not just part of it.
            Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table'") > 100);
            Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users") > 0);
            Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM products") > 0);
        }
        // A user added after the first start keeps his account on the next starts, whatever his name.
        using (var conn = t.Db.CreateConnection())
            conn.Execute("INSERT INTO users (id, tenant_id, username, full_name, password_hash, pin_code_hash, role_id, is_active, created_at) VALUES (@id, '11111111-1111-1111-1111-111111111111', 'rafik.b', 'Rafik Ben Salah', 'x', 'x', 'CASHIER', 1, '2026-01-01')", new { id = Guid.NewGuid().ToString() });
        // Initialization runs a second time on the same database, and a new context is then opened
        // on the same file path, the way a restart would open it.
        t.Db.InitializeDatabase();
        var again = new SqliteDatabaseContext(t.FilePath);
        using var conn2 = again.CreateConnection();
        Assert.True(conn2.ExecuteScalar<long>("SELECT COUNT(*) FROM users") > 0);
        // Exactly one row means the second initialization neither deleted the inserted user nor
        // seeded it again.
        Assert.Equal(1, conn2.ExecuteScalar<int>("SELECT COUNT(*) FROM users WHERE username = 'rafik.b'"));
    }
}

public class TypeHandlerTests
{
    [Fact]
    public void Guid_nullable_date_and_decimal_read_back_exactly_as_written()
    {
        using var t = new TestDatabase();
        var repo = new BravoLia.Persistence.Repositories.SalesRepository(t.Db);
        // The due date is built with DateTimeKind.Utc so it can be compared after ToUniversalTime,
        // whatever kind the read-back value carries.
        var due = new DateTime(2026, 12, 31, 10, 15, 30, DateTimeKind.Utc);
        // The amounts have three decimals (12.345), so any rounding to two places in storage or
        // mapping would fail the equality checks below.
        var sale = new BravoLia.Core.Models.Sale { DocumentNumber = "VTE-TH-1", TotalAmount = 12.345m, PaidAmount = 12.345m };
        var payment = new BravoLia.Core.Models.SalePayment { Method = "CHECK", Amount = 12.345m, CheckNumber = "CHQ-1", CheckDueDate = due, CheckIssuedDate = null };
        sale.Payments.Add(payment);

        repo.SaveSale(sale);
        var back = repo.GetSaleDetail(sale.Id);

        Assert.Equal(sale.Id, back.Id);
        // Assert.Single also confirms that saving did not write the payment twice.
        var p = Assert.Single(back.Payments);
        Assert.Equal(payment.Id, p.Id);
        Assert.Equal(sale.Id, p.SaleId);
        Assert.Equal(12.345m, p.Amount);
        Assert.Equal(due, p.CheckDueDate!.Value.ToUniversalTime());
        // The null issued date must stay null and not come back as a default DateTime.
        Assert.Null(p.CheckIssuedDate);
    }
}
