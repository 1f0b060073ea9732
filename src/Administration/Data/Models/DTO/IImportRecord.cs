namespace Administration.Data.Models.DTO;

/// <summary>
/// A row of an import spreadsheet. Its public properties, in declaration order, are the sheet's
/// columns, except those marked ExcelIgnore.
/// </summary>
public interface IImportRecord
{
    /// <summary>
    /// The reference of the organisation the record belongs to, looked up during validation.
    /// </summary>
    string GetOrganisationReference();
}
