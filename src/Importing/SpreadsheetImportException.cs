namespace BelnoTia.App.Importing;

/// <summary>
/// The workbook as a whole can't be imported. The message is shown to the user as it is, so it
/// says what to change in the file.
/// </summary>
public sealed class SpreadsheetImportException : Exception
{
    public SpreadsheetImportException(string message)
        : base(message)
    {
    }

    public SpreadsheetImportException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
