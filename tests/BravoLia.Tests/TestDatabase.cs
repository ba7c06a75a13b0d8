using BravoLia.Persistence;

namespace BravoLia.Tests;

/// <summary>A fresh SQLite database file in its own temp folder, deleted with the object.</summary>
public sealed class TestDatabase : IDisposable
{
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "bravolia-test-" + Guid.NewGuid().ToString("N"));
    public string FilePath => Path.Combine(Folder, "test.db");
    public SqliteDatabaseContext Db { get; }

    public TestDatabase()
    {
        Directory.CreateDirectory(Folder);
        Db = new SqliteDatabaseContext(FilePath);
    }

    public void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch { }
    }
}
