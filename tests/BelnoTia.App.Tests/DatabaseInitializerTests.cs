/*
 * Checks DatabaseInitializer's decision to keep or reset the database file. A second
 * initialization over a compatible file keeps its data. A file with another user_version, or one
 * that SQLite cannot open, is moved to a timestamped backup beside it, and an empty database is
 * created in its place. The reset result carries the reason and the backup path, and the fresh
 * database accepts new records.
 */
using BelnoTia.App.Data;
using Microsoft.Data.Sqlite;
using static BelnoTia.App.Tests.TestDatabase;

namespace BelnoTia.App.Tests;

public sealed class DatabaseInitializerTests
{
    [Fact]
    public async Task Missing_file_is_created_and_a_compatible_file_is_kept()
    {
        using var db = new TestDatabase();
        Assert.False(db.Initialization.WasReset);
        await db.AddAsync(Record("KEEP"));

        // TestDatabase has already initialized the file once, so this run meets an existing,
        // compatible file.
        var again = new DatabaseInitializer(db.Factory, db.Logger, db.Time).Initialize();

        Assert.False(again.WasReset);
        Assert.Equal(["KEEP"], await db.CodesAsync());
    }

    [Theory]
    [InlineData("other schema version", "Schema version 1")]
    [InlineData("not a database", "could not be inspected")]
    public async Task Incompatible_file_is_moved_aside_and_recreated(string kind, string reason)
    {
        using var db = new TestDatabase();
        await db.AddAsync(Record("OLD"));
        if (kind == "other schema version")
        {
            using var connection = db.Factory.CreateConnection();
            connection.Open();
            using var command = connection.CreateCommand();
            // SQLite's user_version header field is where the schema version is read, so setting
            // it to 1 makes the file look like another version.
            command.CommandText = "PRAGMA user_version = 1;";
            command.ExecuteNonQuery();
        }
        else
        {
            // Pooled connections keep the files open, which can block deleting them, so the pools
            // are released first. Every file in the folder is then removed, so no side file is
            // left beside the replacement.
            SqliteConnection.ClearAllPools();
            foreach (var file in Directory.GetFiles(db.Folder))
            {
                File.Delete(file);
            }

            File.WriteAllText(db.Factory.DatabasePath, "These are not the bytes of a SQLite database file.");
        }

        var result = new DatabaseInitializer(db.Factory, db.Logger, db.Time).Initialize();

        Assert.True(result.WasReset);
        Assert.Contains(reason, result.IncompatibilityReason);
        // The backup name carries the clock's time in UTC, here 12:00 on 2026-12-14.
        Assert.Equal(Path.Combine(db.Folder, "belnotia.incompatible.20261214T120000Z.db"), result.BackupPath);
        Assert.True(File.Exists(result.BackupPath));
        Assert.Empty(await db.Repository.GetAllAsync());
        await db.AddAsync(Record("NEW"));
        Assert.Equal(["NEW"], await db.CodesAsync());
    }
}
