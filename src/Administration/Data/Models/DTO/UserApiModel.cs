using Administration.Data.Models.Structure;

namespace Administration.Data.Models.DTO;

/// <summary>
/// A user as the external API shows it: UserId1 is the SSO identifier, UserId2 the reference and
/// UserId3 the external identifier.
/// </summary>
public class UserApiModel
{
    public Guid UserId { get; set; }
    public string UserId1 { get; set; }
    public string UserId2 { get; set; }
    public string UserId3 { get; set; }
    public string UserProfileId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PrimaryEmail { get; set; }
    public string UserStatus { get; set; }
    public string UserStatusReason { get; set; }
    public bool IsTenantAdministrator { get; set; }
    public List<UserExternalAuthentication> ExternalAuthentications { get; set; }
}

/// <summary>
/// One row of the external user queries: the user's fields and one of their external
/// authentications.
/// </summary>
public class UserExternalAuthenticationApiModel : UserApiModel
{
    public string Name { get; set; }
    public string TechnicalProfileId { get; set; }
    public int? LoginCount { get; set; }
    public DateTimeOffset? LastLogin { get; set; }
}
