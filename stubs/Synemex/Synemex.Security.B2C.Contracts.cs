// Stand-in for the maker's package Synemex.Security.B2C.Contracts, which no registry serves.
// Only the members that this library calls are here; the caller hands in the implementation.
namespace Synemex.Security.B2C.Contracts;

/// <summary>
/// Looks up the connection strings of the product's other databases.
/// </summary>
public interface IApplicationSettingsProvider
{
    Task<string> GetMPConnectionStringFromReplyUrlOrShortCodeAsync(string replyUrl, string shortCode);
    Task<string> GetMyUsersConnectionStringFromLabel(string label, bool useCache);
    Task<string> GetMyRolesConnectionStringFromLabel(string label, bool useCache);
}
