/*
 * Categories of result that one spreadsheet import can report.
 */
namespace BelnoTia.App.Importing;

public enum SpreadsheetImportOutcome
{
    Imported,
    Duplicate,
    Invalid,
    ImportedWithWarning
}
