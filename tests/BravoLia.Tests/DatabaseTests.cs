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
            Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sqlite_master WHERE type='table'") > 100);
            Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM users") > 0);
            Assert.True(conn.ExecuteScalar<long>("SELECT COUNT(*) FROM products") > 0);
        }
        t.Db.InitializeDatabase();
        var again = new SqliteDatabaseContext(t.FilePath);
        using var conn2 = again.CreateConnection();
        Assert.True(conn2.ExecuteScalar<long>("SELECT COUNT(*) FROM users") > 0);
    }
}
