/*
 * One row of an organisation import sheet. Only Name is required, and the ExcelIgnore ids sit
 * beside the columns.
 */
using System.ComponentModel.DataAnnotations;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO;

public class OrganisationRecord : IImportRecord
{
    /// <summary>
    /// The organisation's own reference; validation finds the existing organisation by it.
    /// </summary>
    public string Reference { get; set; }
    [Required]
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    public string ShortName { get; set; }
    public string SystemId { get; set; }
    public string ParentReference { get; set; }
    public string SupportEmail { get; set; }
    public string Type { get; set; }
    public bool? Archived { get; set; }

    [ExcelIgnore]
    public Guid? OrganisationId { get; set; }
    [ExcelIgnore]
    public Guid? ParentId { get; set; }
    [ExcelIgnore]
    public bool? Integrated { get; set; }

    /// <summary>
    /// Unlike the group and user rows, this returns the record's own reference, not a separate
    /// organisation column.
    /// </summary>
    public string GetOrganisationReference() => Reference;
}
