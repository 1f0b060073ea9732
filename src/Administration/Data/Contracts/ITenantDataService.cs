/*
 * Declares the tenant storage contract: create, read, update and delete tenants, export or import
 * a tenant's data as a stream, and read a tenant's functions, languages and external
 * authentication settings. The alias makes Tenant mean the Administration structure model, not any
 * same-named type from the other imported namespaces.
 */
using Administration.Data.Models.Structure;
using Synemex.Security.Core;
using Synemex.Tenant.Core.Models;
using Tenant = Administration.Data.Models.Structure.Tenant;

namespace Administration.Data.Contracts;

public interface ITenantDataService
{
    /// <summary>
    /// Async and sync forms of creation both return a Guid, and description may be omitted (null).
    /// </summary>
    Task<Guid> CreateTenantAsync(string name, string description = null);
    Guid CreateTenant(string name, string description = null);
    Task<List<Tenant>> GetTenants();
    Task<Tenant> GetTenant(Guid tenantId);
    Task<Tenant> GetTenantNonHierarchy(Guid tenantId);
    Task<Tenant> UpdateTenant(Guid tenantId, Tenant tenant);
    Task DeleteTenant(Guid tenantId);
    Task DeleteTenantAndAllData(Guid tenantId);
    Task<Stream> ExportTenant(Guid tenantId);
    Task ImportTenant(Guid tenantId, Stream tenant);
    Task<FunctionalAreaPermissions> GetTenantFunctions(Guid tenantId);
    Task<List<LocalizationModel>> GetTenantLanguages(Guid tenantId);
    Task<List<LocalizationModel>> UpdateTenantLanguages(Guid tenantId, List<LocalizationModel> localizations);
    Task<List<ExternalAuthentication>> GetTenantExternalAuthentication(Guid tenantId);
}
