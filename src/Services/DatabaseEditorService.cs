/*
 * Converts between stored reward code records and the text rows of a database editor grid, and
 * writes edits back. LoadAsync turns each record into a row, showing timestamps in the time
 * provider's local zone. SaveAsync runs every row through ToRecord, which trims and checks the
 * code, URL, status and timestamps. It then rejects codes that repeat when case is ignored, before
 * handing the whole set to the repository. Both these check failures and repository data errors
 * surface as DatabaseEditorValidationException, and per-row messages start with the record id.
 */
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using BelnoTia.App.Data;
using BelnoTia.App.Models;
using BelnoTia.App.Presentation;

namespace BelnoTia.App.Services;

public sealed class DatabaseEditorService(
    IRewardCodeRepository repository,
    TimeProvider? timeProvider = null)
{
    /// <summary>
    /// The offset is included, so a shown value parses back to the same instant on save; the format
    /// keeps only whole seconds, so sub-second parts do not survive an edit.
    /// </summary>
    private const string DisplayFormat = "yyyy-MM-dd HH:mm:ss zzz";
    private readonly IRewardCodeRepository _repository = repository;
    private readonly TimeProvider _timeProvider =
        timeProvider ?? TimeProvider.System;

    public async Task<IReadOnlyList<DatabaseEditorRow>> LoadAsync(
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<RewardCodeRecord> records =
            await _repository.GetAllAsync(cancellationToken).ConfigureAwait(false);
        return records.Select(ToEditorRow).ToArray();
    }

    /// <summary>
    /// A new row starts Pending with both required timestamps set to now, so saving it unedited
    /// passes ParseRequired; its id stays 0, which Invalid reports as "New".
    /// </summary>
    public DatabaseEditorRow CreateNew() => new()
    {
        Status = RewardStatus.Pending,
        DateImported = Format(_timeProvider.GetUtcNow()),
        LastStatusChanged = Format(_timeProvider.GetUtcNow())
    };

    public async Task SaveAsync(
        IReadOnlyCollection<DatabaseEditorRow> rows,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rows);
        // Rows are converted first, so the first invalid row throws before any duplicate check
        // runs.
        RewardCodeRecord[] records = rows.Select(ToRecord).ToArray();
        // Example: codes "ABC" and "abc " fall into one group and fail the save; the message shows
        // the first row's trimmed spelling, "ABC".
        var duplicate = records
            .GroupBy(record => record.RewardCode.Trim(), StringComparer.OrdinalIgnoreCase)
            .FirstOrDefault(group => group.Count() > 1);

        if (duplicate is not null)
        {
            throw new DatabaseEditorValidationException(
                $"Reward code '{duplicate.Key}' is duplicated. Reward codes must be unique, ignoring case.");
        }

        try
        {
            await _repository.SaveAllAsync(records, cancellationToken).ConfigureAwait(false);
        }
        catch (RewardCodeDataException exception)
        {
            // The repository's message is kept so the editor handles a single exception type; the
            // original exception is not attached as the inner exception.
            throw new DatabaseEditorValidationException(exception.Message);
        }
    }

    public async Task DeleteAsync(
        long rewardCodeId,
        CancellationToken cancellationToken = default)
    {
        // An id of zero or less is rejected without calling the repository; a false delete result,
        // when the row is already gone, gives the same message.
        if (rewardCodeId <= 0 || !await _repository.DeleteAsync(rewardCodeId, cancellationToken).ConfigureAwait(false))
        {
            throw new DatabaseEditorValidationException(
                "The selected reward record no longer exists.");
        }
    }

    private DatabaseEditorRow ToEditorRow(RewardCodeRecord record) => new()
    {
        RewardCodeId = record.RewardCodeId,
        RewardCode = record.RewardCode,
        Url = record.Url,
        DateScanned = Format(record.DateScanned),
        DateImported = Format(record.DateImported),
        DateQueued = Format(record.DateQueued),
        DateRedeemed = Format(record.DateRedeemed),
        FailureDate = Format(record.FailureDate),
        LastStatusChanged = Format(record.LastStatusChanged),
        DateRemovedFromQueue = Format(record.DateRemovedFromQueue),
        Status = record.Status,
        LastError = record.LastError
    };

    private RewardCodeRecord ToRecord(DatabaseEditorRow row)
    {
        var rewardCode = row.RewardCode?.Trim();
        if (string.IsNullOrWhiteSpace(rewardCode))
        {
            throw Invalid(row, "RewardCode is required.");
        }

        if (!TryParseRewardUrl(row.Url, out var uri))
        {
            throw Invalid(row, "Url must be an absolute HTTP or HTTPS URL.");
        }

        // This catches numbers cast to RewardStatus that match no named member.
        if (!Enum.IsDefined(row.Status))
        {
            throw Invalid(row, "Status is not a valid RewardStatus value.");
        }

        // The URL is stored in its normalized absolute form rather than as typed, and a blank
        // LastError becomes null while any other value is trimmed.
        return new RewardCodeRecord
        {
            RewardCodeId = row.RewardCodeId,
            RewardCode = rewardCode,
            Url = uri.AbsoluteUri,
            DateScanned = ParseOptional(row, nameof(row.DateScanned), row.DateScanned),
            DateImported = ParseRequired(row, nameof(row.DateImported), row.DateImported),
            DateQueued = ParseOptional(row, nameof(row.DateQueued), row.DateQueued),
            DateRedeemed = ParseOptional(row, nameof(row.DateRedeemed), row.DateRedeemed),
            FailureDate = ParseOptional(row, nameof(row.FailureDate), row.FailureDate),
            LastStatusChanged = ParseRequired(row, nameof(row.LastStatusChanged), row.LastStatusChanged),
            DateRemovedFromQueue = ParseOptional(row, nameof(row.DateRemovedFromQueue), row.DateRemovedFromQueue),
            Status = row.Status,
            LastError = string.IsNullOrWhiteSpace(row.LastError) ? null : row.LastError.Trim()
        };
    }

    /// <summary>
    /// Blank input fails as "&lt;field&gt; is required."; text that is present but does not parse
    /// fails inside ParseOptional with the timestamp message instead.
    /// </summary>
    private DateTimeOffset ParseRequired(
        DatabaseEditorRow row,
        string field,
        string? value) => ParseOptional(row, field, value) ??
        throw Invalid(row, $"{field} is required.");

    private DateTimeOffset? ParseOptional(
        DatabaseEditorRow row,
        string field,
        string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        if (!TryParseLocalTimestamp(value, out var parsed))
        {
            throw Invalid(row, $"{field} is not a valid local timestamp.");
        }

        return parsed;
    }

    /// <summary>
    /// The URL rule the spreadsheet import shares: trimmed, then an absolute http or https URL.
    /// </summary>
    internal static bool TryParseRewardUrl(string? value, [NotNullWhen(true)] out Uri? uri) =>
        Uri.TryCreate(value?.Trim(), UriKind.Absolute, out uri) &&
        (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);

    /// <summary>
    /// Also how the spreadsheet import reads a DateScanned cell that holds text.
    /// </summary>
    internal static bool TryParseLocalTimestamp(string value, out DateTimeOffset utc)
    {
        // The text is read with the current culture, text without an offset is taken as local
        // time, and the result is converted to UTC.
        var parsedOk = DateTimeOffset.TryParse(
            value.Trim(),
            CultureInfo.CurrentCulture,
            DateTimeStyles.AllowWhiteSpaces,
            out var parsed);
        utc = parsed.ToUniversalTime();
        return parsedOk;
    }

    /// <summary>
    /// The value is converted to the provider's local zone before formatting; for example, a UTC
    /// instant shown in a +02:00 zone reads two hours later and ends in "+02:00".
    /// </summary>
    private string Format(DateTimeOffset value) =>
        TimeZoneInfo.ConvertTime(value, _timeProvider.LocalTimeZone)
            .ToString(DisplayFormat, CultureInfo.CurrentCulture);

    private string? Format(DateTimeOffset? value) =>
        value is null ? null : Format(value.Value);

    /// <summary>
    /// Messages read like "Record 42: Url must be ..." or, for an unsaved row with id 0, "Record
    /// New: ...".
    /// </summary>
    private static DatabaseEditorValidationException Invalid(
        DatabaseEditorRow row,
        string message) => new(
            $"Record {(row.RewardCodeId == 0 ? "New" : row.RewardCodeId)}: {message}");
}

/// <summary>
/// Carries a message ready to show to the user for every save or delete failure raised here.
/// </summary>
public sealed class DatabaseEditorValidationException(string message) : Exception(message);
