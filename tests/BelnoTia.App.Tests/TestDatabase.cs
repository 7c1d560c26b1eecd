/*
 * Each instance builds a fresh SQLite database in its own temporary folder, initializes it once in
 * the constructor, and offers helpers to seed and read reward code records through the repository.
 * RecordingLogger keeps only log contexts and FakeBrowserLauncher keeps requested URLs, so tests
 * can assert on both.
 */
using System.Collections.Concurrent;
using BelnoTia.App.Data;
using BelnoTia.App.Models;
using BelnoTia.App.Services;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Time.Testing;

namespace BelnoTia.App.Tests;

/// <summary>
/// A database file made by DatabaseInitializer in its own temporary folder, with a fake clock at
/// 2026-12-14 12:00 UTC in the UTC zone unless a test sets another.
/// </summary>
internal sealed class TestDatabase : IDisposable
{
    public static readonly DateTimeOffset Start = new(2026, 12, 14, 12, 0, 0, TimeSpan.Zero);

    public TestDatabase()
    {
        // A new GUID per instance gives each test its own folder, so tests never share a database
        // file.
        Folder = Path.Combine(Path.GetTempPath(), "belnotia-tests", Guid.NewGuid().ToString("N"));
        Factory = new SqliteConnectionFactory(Path.Combine(Folder, "belnotia.db"));
        // Time and Logger are set by property initializers, which run before this constructor
        // body, so both exist here.
        Initialization = new DatabaseInitializer(Factory, Logger, Time).Initialize();
        Repository = new SqliteRewardCodeRepository(Factory);
    }

    public string Folder { get; }
    public FakeTimeProvider Time { get; } = new(Start);
    public RecordingLogger Logger { get; } = new();
    public SqliteConnectionFactory Factory { get; }
    public DatabaseInitializationResult Initialization { get; }
    public SqliteRewardCodeRepository Repository { get; }

    /// <summary>
    /// Unset import and status-change times default to Start, so records match the fake clock.
    /// </summary>
    public static RewardCodeRecord Record(
        string code,
        RewardStatus status = RewardStatus.Pending,
        DateTimeOffset? scanned = null,
        DateTimeOffset? imported = null,
        DateTimeOffset? queued = null,
        DateTimeOffset? redeemed = null,
        DateTimeOffset? changed = null) => new()
    {
        RewardCode = code,
        Url = $"https://example.com/{code}",
        Status = status,
        DateScanned = scanned,
        DateImported = imported ?? Start,
        DateQueued = queued,
        DateRedeemed = redeemed,
        LastStatusChanged = changed ?? Start
    };

    public async Task AddAsync(params RewardCodeRecord[] records) => await Repository.SaveAllAsync(records);

    /// <summary>
    /// Single throws if the code is absent or stored more than once.
    /// </summary>
    public async Task<RewardCodeRecord> GetAsync(string code) =>
        (await Repository.GetAllAsync()).Single(record => record.RewardCode == code);

    /// <summary>
    /// When records is null, every stored record is read instead.
    /// </summary>
    public async Task<string[]> CodesAsync(IEnumerable<RewardCodeRecord>? records = null) =>
        (records ?? await Repository.GetAllAsync()).Select(record => record.RewardCode).ToArray();

    public void Dispose()
    {
        // Pooled connections can keep the database file open, which would make the directory
        // delete fail.
        SqliteConnection.ClearAllPools();
        Directory.Delete(Folder, recursive: true);
    }
}

internal sealed class RecordingLogger : IApplicationLogger
{
    public ConcurrentQueue<string> Contexts { get; } = new();

    /// <summary>
    /// Only the context is kept and the message is dropped, so tests can check which contexts
    /// logged.
    /// </summary>
    public void Log(string context, string message) => Contexts.Enqueue(context);

    public void LogException(string context, Exception exception) => Contexts.Enqueue(context);
}

internal sealed class FakeBrowserLauncher(bool opens) : IRewardBrowserLauncher
{
    public List<string> OpenedUrls { get; } = [];

    public Task<bool> TryOpenAsync(string url, CancellationToken cancellationToken = default)
    {
        // The URL is recorded even when the fake reports failure.
        OpenedUrls.Add(url);
        return Task.FromResult(opens);
    }
}
