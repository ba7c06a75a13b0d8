/*
 * Saves one sale, makes a plain and a zipped backup of the test database into the test's folder,
 * and opens each copy with its own SQLite connection to count that sale. It then checks that both
 * files are in the backup history as SUCCESS and that an empty target path fails.
 */
using System.IO.Compression;
using BravoLia.Backup;
using BravoLia.Persistence;
using BravoLia.Persistence.Repositories;
using Dapper;
using Xunit;

namespace BravoLia.Tests;

public class BackupTests
{
    [Fact]
    public void A_backup_plain_and_zipped_holds_the_sales_and_is_in_the_history()
    {
        using var t = new TestDatabase();
        var sale = new BravoLia.Core.Models.Sale { DocumentNumber = "VTE-BK-1", TotalAmount = 7.5m, PaidAmount = 7.5m };
        new SalesRepository(t.Db).SaveSale(sale);
        var service = new BackupService(t.Db);
        var target = Path.Combine(t.Folder, "backups");

        var plain = service.CreateBackup(target, zip: false);
        var zipped = service.CreateBackup(target, zip: true);

        Assert.True(plain.Success, plain.ErrorMessage);
        Assert.True(zipped.Success, zipped.ErrorMessage);
        // SizeBytes reports the zip file's length on disk.
        Assert.Equal(new FileInfo(zipped.BackupFilePath).Length, zipped.SizeBytes);
        // The plain backup is a SQLite file that can be opened directly.
        Assert.Equal(1, CountSale(plain.BackupFilePath));

        var extracted = Path.Combine(t.Folder, "extracted");
        ZipFile.ExtractToDirectory(zipped.BackupFilePath, extracted);
        // The zip holds exactly one .db file, and it contains the sale.
        Assert.Equal(1, CountSale(Directory.GetFiles(extracted, "*.db").Single()));

        var history = new BackupRepository(t.Db).GetHistory().ToList();
        Assert.Contains(history, h => h.FilePath == plain.BackupFilePath && h.Status == "SUCCESS");
        Assert.Contains(history, h => h.FilePath == zipped.BackupFilePath && h.Status == "SUCCESS");

        // An empty target path gives a failed result, not an exception.
        Assert.False(service.CreateBackup("", zip: false).Success);
    }

    private static long CountSale(string dbFile)
    {
        // Pooling is off so disposing the connection releases the backup file instead of keeping
        // it in the pool.
        using var conn = new Microsoft.Data.Sqlite.SqliteConnection($"Data Source={dbFile};Pooling=False");
        return conn.ExecuteScalar<long>("SELECT COUNT(*) FROM sales WHERE document_number = 'VTE-BK-1'");
    }
}
