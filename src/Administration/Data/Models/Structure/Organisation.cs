/*
 * An organisation with its per-language name and description, identifying strings, flags and
 * optional lists describing it.
 */
namespace Administration.Data.Models.Structure;

public class Organisation
{
    public Guid OrganisationId { get; set; }
    /// <summary>
    /// Name starts as an empty dictionary; Description and the lists start null.
    /// </summary>
    public TranslatedProperty Name { get; set; } = new();
    public TranslatedProperty Description { get; set; }
    public string ShortName { get; set; }
    public string Reference { get; set; }
    public string SystemId { get; set; }
    public string SupportEmail { get; set; }
    public string Type { get; set; }
    public bool Archived { get; set; }
    public bool Integrated { get; set; }
    public bool MyShowcaseEmployerOrganisation { get; set; }
    public List<GroupType> GroupTypes { get; set; }
    /// <summary>
    /// Values set on this organisation, while UserCustomProperties and OrganisationCustomProperties
    /// hold definitions without values.
    /// </summary>
    public List<CustomPropertyValue> CustomProperties { get; set; }
    public List<UserCustomProperty> UserCustomProperties { get; set; }
    public List<CustomProperty> OrganisationCustomProperties { get; set; }
    public List<Role> Roles { get; set; }
    public List<UserStatus> UserStatuses { get; set; }
}
