using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

/// <summary>
/// Roles of the tenant; the caller hands in the implementation.
/// </summary>
public interface IRoleDataService
{
    Task<List<Role>> GetRoles(Guid tenantId);
    Task<List<Role>> GetAllRoles();
    Task<List<Role>> GetAllRolesNonHierarchy();
    Task<Role> GetRoleById(Guid roleId, string organisationId);
    Task<Role> GetRoleByUserId(Guid userId, string organisationId);
    Task<List<Role>> GetRolesByReferences(List<string> references, string organisationId);
}
