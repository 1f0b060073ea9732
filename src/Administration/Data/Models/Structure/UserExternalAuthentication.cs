namespace Administration.Data.Models.Structure;

/// <summary>
/// A user's identity at one external (SSO) authentication provider.
/// </summary>
public class UserExternalAuthentication
{
    public string TechnicalProfileId { get; set; }
    public string SSOIdentifier { get; set; }
    public string Name { get; set; }
    public bool Default { get; set; }
    public int? LoginCount { get; set; }
    public DateTimeOffset? LastLogin { get; set; }
}
