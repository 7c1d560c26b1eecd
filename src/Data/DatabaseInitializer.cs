/*
 * Checks the SQLite database at startup and creates the RewardCodes schema when the file does not
 * exist yet. An existing file must pass an integrity check and a user_version check, and its
 * columns, constraint text and required indexes must match. If any check fails or inspection
 * throws, pooled handles are released and the main file is moved with its -wal and -shm companions
 * to a timestamped backup in the same folder. A fresh database is then created at the original
 * path, and the reason is logged and returned. Before reporting a failure, inspection tries to
 * checkpoint the WAL so the backup's main file holds committed data.
 */
using System.IO;
using Microsoft.Data.Sqlite;
using BelnoTia.App.Models;
using BelnoTia.App.Services;

namespace BelnoTia.App.Data;

/// <summary>Applies the embedded SQLite schema during startup.</summary>
public sealed class DatabaseInitializer
{
    public const int CurrentSchemaVersion = 2;

    private readonly SqliteConnectionFactory _connectionFactory;
    private readonly IApplicationLogger _logger;
    private readonly TimeProvider _timeProvider;

    public DatabaseInitializer(
        SqliteConnectionFactory connectionFactory,
        IApplicationLogger? logger = null,
        TimeProvider? timeProvider = null)
    {
        _connectionFactory = connectionFactory;
        _logger = logger ?? NullApplicationLogger.Instance;
        // The time provider is used only to stamp backup file names.
        _timeProvider = timeProvider ?? TimeProvider.System;
    }

    public DatabaseInitializationResult Initialize()
    {
        // A missing file means there is nothing to preserve, so the result reports no reset.
        if (!File.Exists(_connectionFactory.DatabasePath))
        {
            CreateFreshDatabase();
            return new DatabaseInitializationResult(WasReset: false);
        }

        if (InspectExistingDatabase(out string? incompatibilityReason))
        {
            return new DatabaseInitializationResult(WasReset: false);
        }

        // Release pooled handles before moving the incompatible database and its companion WAL files.
        SqliteConnection.ClearAllPools();

        // The move must come before creation so that the new database takes the original path.
        string backupPath = MoveIncompatibleDatabase();
        CreateFreshDatabase();

        _logger.Log(
            "Database compatibility recovery",
            $"The development database was incompatible and was moved to '{backupPath}'. " +
            $"Reason: {incompatibilityReason}");

        return new DatabaseInitializationResult(
            WasReset: true,
            BackupPath: backupPath,
            IncompatibilityReason: incompatibilityReason);
    }

    /// <summary>
    /// Returns true only when every check passes, and every false return sets a reason. Any
    /// exception, including an InvalidDataException from ExecuteScalar, is logged and treated as
    /// incompatibility rather than stopping startup.
    /// </summary>
    private bool InspectExistingDatabase(out string incompatibilityReason)
    {
        try
        {
            using SqliteConnection connection = _connectionFactory.CreateConnection();
            connection.Open();
            ConfigureConnection(connection);

            // quick_check returns the single text "ok" when it finds no problems. Otherwise its
            // first row describes a problem, and that counts as a failure.
            if (!string.Equals(ExecuteScalarText(connection, "PRAGMA quick_check;"), "ok", StringComparison.Ordinal))
            {
                incompatibilityReason = "SQLite integrity check failed.";
                TryCheckpoint(connection);
                return false;
            }

            // A file that never set user_version reports 0, so it is treated as a version
            // mismatch.
            int schemaVersion = Convert.ToInt32(ExecuteScalar(connection, "PRAGMA user_version;"));
            if (schemaVersion != CurrentSchemaVersion)
            {
                incompatibilityReason = $"Schema version {schemaVersion} does not match expected version {CurrentSchemaVersion}.";
                TryCheckpoint(connection);
                return false;
            }

            // Short-circuit evaluation means indexes are inspected only after the columns pass.
            // The failing check supplies the reason through its out parameter.
            if (!HasExpectedTableDefinition(connection, out incompatibilityReason)
                || !HasExpectedIndexes(connection, out incompatibilityReason))
            {
                TryCheckpoint(connection);
                return false;
            }

            return true;
        }
        catch (Exception exception)
        {
            incompatibilityReason = "The existing database could not be inspected: " + exception.Message;
            _logger.LogException("Database compatibility inspection", exception);
            return false;
        }
    }

    private static bool HasExpectedTableDefinition(SqliteConnection connection, out string incompatibilityReason)
    {
        // Names are compared case-insensitively. Type text and flags must match exactly, because
        // record equality compares the strings ordinally. RewardCodeId expects IsRequired false
        // because the schema declares no NOT NULL on the INTEGER PRIMARY KEY.
        Dictionary<string, ColumnDefinition> expectedColumns = new(StringComparer.OrdinalIgnoreCase)
        {
            ["RewardCodeId"] = new("INTEGER", IsRequired: false, IsPrimaryKey: true),
            ["RewardCode"] = new("TEXT", IsRequired: true, IsPrimaryKey: false),
            ["Url"] = new("TEXT", IsRequired: true, IsPrimaryKey: false),
            ["DateScanned"] = new("TEXT", IsRequired: false, IsPrimaryKey: false),
            ["DateImported"] = new("TEXT", IsRequired: true, IsPrimaryKey: false),
            ["DateQueued"] = new("TEXT", IsRequired: false, IsPrimaryKey: false),
            ["DateRedeemed"] = new("TEXT", IsRequired: false, IsPrimaryKey: false),
            ["FailureDate"] = new("TEXT", IsRequired: false, IsPrimaryKey: false),
            ["LastStatusChanged"] = new("TEXT", IsRequired: true, IsPrimaryKey: false),
            ["DateRemovedFromQueue"] = new("TEXT", IsRequired: false, IsPrimaryKey: false),
            ["Status"] = new("INTEGER", IsRequired: true, IsPrimaryKey: false),
            ["LastError"] = new("TEXT", IsRequired: false, IsPrimaryKey: false)
        };

        using (SqliteCommand command = connection.CreateCommand())
        {
            command.CommandText = "PRAGMA table_info(RewardCodes);";
            using SqliteDataReader reader = command.ExecuteReader();
            var actualColumns = new Dictionary<string, ColumnDefinition>(StringComparer.OrdinalIgnoreCase);
            while (reader.Read())
            {
                // table_info columns are 1 name, 2 declared type, 3 notnull flag and 5 the
                // column's position in the primary key, so 1 marks the first or only key column.
                actualColumns[reader.GetString(1)] = new ColumnDefinition(
                    reader.GetString(2),
                    reader.GetInt32(3) == 1,
                    reader.GetInt32(5) == 1);
            }

            // The count comparison catches extra columns, and the Any call catches missing or
            // differing ones. A missing table yields zero rows and fails here, because 0 differs
            // from 12.
            if (actualColumns.Count != expectedColumns.Count
                || expectedColumns.Any(expected => !actualColumns.TryGetValue(expected.Key, out ColumnDefinition? actual)
                    || actual != expected.Value))
            {
                incompatibilityReason = "The RewardCodes table columns do not match the current schema.";
                return false;
            }
        }

        string tableSql = ExecuteScalarText(
            connection,
            "SELECT sql FROM sqlite_master WHERE type = 'table' AND name = 'RewardCodes';");
        // Splitting with null separators splits on whitespace. This collapses the newlines and
        // indentation of the stored CREATE TABLE text to single spaces, so the multi-line CHECK
        // clause compares as one phrase.
        string normalized = string.Join(' ', tableSql.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        if (!normalized.Contains("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase)
            || !normalized.Contains("COLLATE NOCASE UNIQUE", StringComparison.OrdinalIgnoreCase)
            || !normalized.Contains("CHECK (Status BETWEEN 0 AND 4)", StringComparison.OrdinalIgnoreCase))
        {
            incompatibilityReason = "The RewardCodes constraints do not match the current schema.";
            return false;
        }

        incompatibilityReason = string.Empty;
        return true;
    }

    private static bool HasExpectedIndexes(SqliteConnection connection, out string incompatibilityReason)
    {
        HashSet<string> expectedIndexes = new(StringComparer.OrdinalIgnoreCase)
        {
            "IX_RewardCodes_Status",
            "IX_RewardCodes_DateQueued",
            "IX_RewardCodes_DateRemovedFromQueue",
            "IX_RewardCodes_DateRedeemed"
        };

        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = 'RewardCodes';";
        using SqliteDataReader reader = command.ExecuteReader();
        var actualIndexes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read())
        {
            actualIndexes.Add(reader.GetString(0));
        }

        // The test is a subset test, so extra indexes are accepted, such as the automatic index
        // SQLite adds for the UNIQUE column.
        if (!expectedIndexes.IsSubsetOf(actualIndexes))
        {
            incompatibilityReason = "The RewardCodes indexes do not match the current schema.";
            return false;
        }

        incompatibilityReason = string.Empty;
        return true;
    }

    private string MoveIncompatibleDatabase()
    {
        string sourcePath = _connectionFactory.DatabasePath;
        string databaseDirectory = Path.GetDirectoryName(sourcePath)!;
        // The format gives a sortable UTC stamp, year through second, followed by a literal Z.
        string timestamp = _timeProvider.GetUtcNow().UtcDateTime.ToString("yyyyMMdd'T'HHmmss'Z'");
        string backupPath = Path.Combine(databaseDirectory, $"belnotia.incompatible.{timestamp}.db");

        // When the stamped name is taken, numbered names .1, .2 and so on are tried before .db
        // until one is free.
        int collisionNumber = 1;
        while (File.Exists(backupPath))
        {
            backupPath = Path.Combine(
                databaseDirectory,
                $"belnotia.incompatible.{timestamp}.{collisionNumber}.db");
            collisionNumber++;
        }

        // File.Move fails while a connection still holds the file, which is why Initialize clears
        // the pools first.
        File.Move(sourcePath, backupPath);

        // Keep committed data associated with the moved main database file.
        MoveCompanionFile(sourcePath + "-wal", backupPath + "-wal");
        // A missing companion is skipped, for example when the checkpoint already truncated the
        // WAL or the file was never in WAL mode.
        MoveCompanionFile(sourcePath + "-shm", backupPath + "-shm");

        return backupPath;
    }

    private static void MoveCompanionFile(string sourcePath, string destinationPath)
    {
        if (File.Exists(sourcePath))
        {
            File.Move(sourcePath, destinationPath);
        }
    }

    private void CreateFreshDatabase()
    {
        using SqliteConnection connection = _connectionFactory.CreateConnection();
        connection.Open();
        ConfigureConnection(connection);

        using SqliteTransaction transaction = connection.BeginTransaction();
        using SqliteCommand command = connection.CreateCommand();
        command.Transaction = transaction;
        // HasExpectedTableDefinition checks this text, where the Status bounds render as 0 and 4.
        // Changing columns, constraints or RewardStatus requires updating those checks and
        // CurrentSchemaVersion.
        command.CommandText = $@"CREATE TABLE RewardCodes (
    RewardCodeId INTEGER PRIMARY KEY AUTOINCREMENT,
    RewardCode TEXT NOT NULL COLLATE NOCASE UNIQUE,
    Url TEXT NOT NULL,
    DateScanned TEXT NULL,
    DateImported TEXT NOT NULL,
    DateQueued TEXT NULL,
    DateRedeemed TEXT NULL,
    FailureDate TEXT NULL,
    LastStatusChanged TEXT NOT NULL,
    DateRemovedFromQueue TEXT NULL,
    Status INTEGER NOT NULL DEFAULT {(int)RewardStatus.Pending}
        CHECK (Status BETWEEN {(int)RewardStatus.Pending} AND {(int)RewardStatus.Invalid}),
    LastError TEXT NULL
);

CREATE INDEX IX_RewardCodes_Status ON RewardCodes (Status);
CREATE INDEX IX_RewardCodes_DateQueued ON RewardCodes (DateQueued);
CREATE INDEX IX_RewardCodes_DateRemovedFromQueue ON RewardCodes (DateRemovedFromQueue);
CREATE INDEX IX_RewardCodes_DateRedeemed ON RewardCodes (DateRedeemed);

PRAGMA user_version = {CurrentSchemaVersion};";
        command.ExecuteNonQuery();

        transaction.Commit();
    }

    /// <summary>
    /// WAL mode is stored in the database file itself, while the foreign_keys setting lasts only
    /// for this connection.
    /// </summary>
    private static void ConfigureConnection(SqliteConnection connection)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = """
PRAGMA foreign_keys = ON;
PRAGMA journal_mode = WAL;
""";
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// A TRUNCATE checkpoint copies WAL frames into the main file and empties the WAL. A failure is
    /// only logged because recovery goes on anyway and moves the -wal file with the database.
    /// </summary>
    private void TryCheckpoint(SqliteConnection connection)
    {
        try
        {
            using SqliteCommand command = connection.CreateCommand();
            command.CommandText = "PRAGMA wal_checkpoint(TRUNCATE);";
            command.ExecuteNonQuery();
        }
        catch (Exception exception)
        {
            _logger.LogException("Database WAL checkpoint before compatibility recovery", exception);
        }
    }

    /// <summary>
    /// A null result becomes an InvalidDataException naming the SQL, and InspectExistingDatabase's
    /// handler turns it into an incompatibility reason.
    /// </summary>
    private static object ExecuteScalar(SqliteConnection connection, string sql)
    {
        using SqliteCommand command = connection.CreateCommand();
        command.CommandText = sql;
        return command.ExecuteScalar()
            ?? throw new InvalidDataException("SQLite returned no value for '" + sql + "'.");
    }

    /// <summary>
    /// Returns the scalar as text, with an empty string if the conversion yields null, so callers
    /// can compare it without null checks.
    /// </summary>
    private static string ExecuteScalarText(SqliteConnection connection, string sql)
        => Convert.ToString(ExecuteScalar(connection, sql)) ?? string.Empty;

    /// <summary>
    /// Record value equality compares all three fields at once in the column check.
    /// </summary>
    private sealed record ColumnDefinition(string Type, bool IsRequired, bool IsPrimaryKey);
}
