/*
 * One row of a group import sheet. The visible properties are its columns, and the ExcelIgnore ids
 * sit beside them once they have been resolved.
 */
using System.ComponentModel.DataAnnotations;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO;

public class GroupRecord : IImportRecord
{
    /// <summary>
    /// System id or reference of an existing group to update; a new group gets it as reference.
    /// </summary>
    public string GroupIdentifier { get; set; }
    [Required]
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    [Required]
    public string GroupTypeName { get; set; }
    [Required]
    [NonEmptyGuid(nameof(OrganisationId), ErrorMessage = "OrgReference: The record has no organisation.")]
    public string OrgReference { get; set; }
    /// <summary>
    /// Dates stay strings as they are read from the sheet; the attribute compares this one with
    /// EndDate.
    /// </summary>
    [ValidDateRange(nameof(EndDate))]
    public string StartDate { get; set; }
    public string EndDate { get; set; }

    [ExcelIgnore]
    public Guid? GroupId { get; set; }
    [ExcelIgnore]
    public Guid? GroupTypeId { get; set; }
    [ExcelIgnore]
    public Guid OrganisationId { get; set; }
    [ExcelIgnore]
    public bool Integrated { get; set; }

    public string GetOrganisationReference() => OrgReference;
}
