// Stand-in for the maker's package Synemex.Tenant.Core.Models, which no registry serves.
// Only the types and members that this library uses are here.
namespace Synemex.Tenant.Core.Models;

/// <summary>
/// A language of a tenant. Name is the key of translated values, for example "en-GB".
/// </summary>
public class LocalizationModel
{
    public string Name { get; set; }
    public string LanguageCode { get; set; }
    public string CountryCode { get; set; }
    public bool Default { get; set; }
}

/// <summary>
/// An authentication provider of a tenant; the Default one is the tenant's own sign-in.
/// </summary>
public class ExternalAuthentication
{
    public string Name { get; set; }
    public string TechnicalProfileId { get; set; }
    public bool Default { get; set; }
}
