/*
 * Reads organisations by id, by one reference or by a list of references, and either updates an
 * organisation or creates a child under a parent, for a tenant and an acting user.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

/// <summary>
/// Organisations of the tenant; the caller hands in the implementation.
/// </summary>
public interface IOrganisationDataService
{
    Task<Organisation> GetOrganisationByIdAsync(Guid organisationId);
    Task<Guid?> GetOrganisationIdByReferenceAsync(string reference);
    Task<Dictionary<string, Organisation>> GetOrganisationsByReferencesAsync(List<string> references);
    Task<Organisation> UpdateOrganisationAsync(Guid organisationId, Organisation organisation, string tenantId, string userId);
    Task<Organisation> CreateChildOrganisation(Guid parentId, Organisation organisation, string tenantId, string creatorId);
}
