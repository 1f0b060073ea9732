/*
 * A user with an organisation, an organisation role, an optional status, per-language names,
 * identifiers and flags. Names and lists start empty, not null, so they can be filled without
 * checks.
 */
namespace Administration.Data.Models.Structure;

public class User
{
    public Guid UserId { get; set; }
    public Guid OrganisationId { get; set; }
    /// <summary>
    /// The user's organisation role; GroupRoleId below is the role in one group.
    /// </summary>
    public Guid RoleId { get; set; }
    /// <summary>
    /// The user's role within one group, when the user is listed as a member of that group.
    /// </summary>
    public Guid? GroupRoleId { get; set; }
    public Guid? UserStatusId { get; set; }
    public TranslatedProperty FirstName { get; set; } = new();
    public TranslatedProperty LastName { get; set; } = new();
    public string Email { get; set; }
    public string ExternalIdentifier { get; set; }
    public string Reference { get; set; }
    public string ProfileImagePath { get; set; }
    public bool Verified { get; set; }
    public bool Archived { get; set; }
    public bool TermsAccepted { get; set; }
    public bool Integrated { get; set; }
    /// <summary>
    /// Each Group here may carry in its GroupRoleId the user's role in that group.
    /// </summary>
    public List<Group> Groups { get; set; } = new();
    public List<UserExternalAuthentication> UserExternalAuthentication { get; set; } = new();
    public List<UserCustomPropertyValue> CustomProperties { get; set; } = new();
}
