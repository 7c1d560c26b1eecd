/*
 * Turns a database path into an absolute path, creates its folder, and builds one SQLite
 * connection string that every created connection reuses.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace BelnoTia.App.Data;

public sealed class SqliteConnectionFactory
{
    private readonly string _connectionString;

    public SqliteConnectionFactory(string databasePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);
        var fullPath = Path.GetFullPath(databasePath);
        // The folder is created here because ReadWriteCreate makes a missing database file but not
        // missing directories.
        Directory.CreateDirectory(Path.GetDirectoryName(fullPath)!);
        DatabasePath = fullPath;

        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = fullPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared,
            ForeignKeys = true
        }.ToString();
    }

    public string DatabasePath { get; }

    public SqliteConnection CreateConnection()
    {
        // Each call returns a new, unopened connection that the caller must open and dispose.
        return new SqliteConnection(_connectionString);
    }
}
