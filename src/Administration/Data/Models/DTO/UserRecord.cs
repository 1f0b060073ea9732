/*
 * One row of a user import sheet. The sheet gives names, email, identifiers, references to the
 * organisation and main role, a status name, custom property values and flags. The ExcelIgnore
 * members hold the ids, the existing user and the group roles worked out for the row.
 */
using System.ComponentModel.DataAnnotations;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Administration.Data.Models.DTO;

public class UserRecord : IImportRecord
{
    /// <summary>
    /// Email, external identifier or SSO identifier of an existing user to update.
    /// </summary>
    public string UserIdentifier { get; set; }
    [Required]
    public TranslatedProperty FirstName { get; set; }
    [Required]
    public TranslatedProperty LastName { get; set; }
    [Required]
    public string Email { get; set; }
    public string ExternalIdentifier { get; set; }
    public string Reference { get; set; }
    [Required]
    [NonEmptyGuid(nameof(OrganisationId), ErrorMessage = "OrgReference: The record has no organisation.")]
    public string OrgReference { get; set; }
    [Required]
    public string MainRole { get; set; }
    /// <summary>
    /// A name, not an id; GetUserStatusIdByName on IImportExportService takes such a name with an
    /// organisation id.
    /// </summary>
    public string UserStatusName { get; set; }
    public List<UserCustomPropertyValue> CustomProperties { get; set; }
    public List<UserExternalAuthentication> UserExternalAuthentications { get; set; }
    public bool Archived { get; set; }
    public bool SendVerification { get; set; }
    public bool SendMyShowcaseVerification { get; set; }

    /// <summary>
    /// The sheet's GroupReferenceN/GroupRoleN pairs: group reference to role reference.
    /// </summary>
    [ExcelIgnore]
    public Dictionary<string, string?> GroupRoleDictionary { get; set; } = new();
    /// <summary>
    /// Keyed by Group instances. Group does not override equality, so a lookup finds an entry only
    /// with the same instance, not with an equal copy.
    /// </summary>
    [ExcelIgnore]
    public Dictionary<Group, Guid?> GroupRoleIdDictionary { get; set; } = new();
    [ExcelIgnore]
    public Guid OrganisationId { get; set; }
    [ExcelIgnore]
    public Guid RoleId { get; set; }
    [ExcelIgnore]
    public Guid? UserStatusId { get; set; }
    /// <summary>
    /// The existing user this record updates, or null to create one.
    /// </summary>
    [ExcelIgnore]
    public User User { get; set; }
    [ExcelIgnore]
    public bool Verified { get; set; }
    [ExcelIgnore]
    public bool TermsAccepted { get; set; }
    [ExcelIgnore]
    public string ProfileImagePath { get; set; }
    [ExcelIgnore]
    public bool Integrated { get; set; }

    public string GetOrganisationReference() => OrgReference;
}
