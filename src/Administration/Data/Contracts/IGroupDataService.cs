/*
 * Reads and writes groups and their memberships. Groups are found by system id, reference, name,
 * tenant, type with organisation, or member, and several calls take reference lists and return
 * dictionaries for bulk matching. Create and update come in two forms, one plain and one named
 * NonHierarchy, which take different ids. The removal and delete calls by reference are scoped by
 * a top-level organisation id.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IGroupDataService
{
    Task<Guid?> GetGroupIdByReferenceAsync(string reference);
    /// <summary>
    /// Finds the group only within the hierarchy under topLevelOrgId and returns it in the external
    /// API shape.
    /// </summary>
    Task<GroupApiModel> GetGroupByReferenceInHierarchyAsync(string reference, string topLevelOrgId);
    /// <summary>
    /// pageNumber and pageSize select one page of the tenant's groups.
    /// </summary>
    Task<List<GroupApiModel>> GetGroupsByTenantIdPaginated(string tenantId, int pageNumber, int pageSize);
    Task<Dictionary<string, Group>> GetGroupsByReferencesAsync(List<string> references);
    Task<Dictionary<string, Guid>> GetGroupIdsByReferencesAsync(List<string> references);
    Task<Group> GetGroupById(Guid id);
    Task<List<Group>> GetGroupsByIdsAsync(List<string> ids);
    Task<List<GroupWithUsersAndRoles>> GetGroupsWithUsersAndRolesByIdsAsync(List<string> ids);
    Task<Group> GetGroupByName(string groupName, Guid tenantId);
    Task<List<Group>> GetGroupsByTenantId(Guid tenantId);
    Task<Group> UpdateGroup(Guid id, Group group, string tenantId, string userId);
    Task<Group> CreateGroup(Group group, string tenantId, string userId);
    Task<List<Group>> GetGroupsForUserId(Guid userId);
    Task DeleteGroup(Guid id, string tenantId);
    Task<bool> ReferenceExists(string reference);
    Task<List<Group>> GetGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId, Guid tenantId);
    Task<List<Group>> GetSimpleGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId, Guid tenantId);
    Task<Group> UpdateGroupNonHierarchy(Guid id, Group group, string tenantId);
    Task<Group> CreateGroupNonHierarchy(Group group, string tenantId, string creatorId);
    Task<Group> GetGroupByIdNonHierarchy(Guid id);
    Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived);
    Task<List<Guid>> GetGroupIdsForUserId(Guid userId, Guid roleId);
    Task<List<Guid>> GetUserIdsByGroupMembership(Guid userId, Guid roleId);
    Task<List<UserInGroup>> GetUsersInGroupsByReferencesAsync(List<string> groupReferences, string tenantId);
    Task<List<UserInGroup>> GetUsersInTenantAsync(string tenantId);
    Task<List<UserInGroup>> GetUsersGroups(string userId, string tenantId);
    Task<int> RemoveAllUsersFromGroup(string reference, string topLevelOrgId);
    /// <summary>
    /// userId3 is the identifier that UserApiModel exposes as UserId3, the external identifier.
    /// </summary>
    Task<int> RemoveUserFromGroupByUserId3(string reference, string userId3, string topLevelOrgId);
    Task<int> DeleteGroupByIdentifier(string reference, string topLevelOrgId);
}
