// Stand-in for the maker's package Synemex.Apprenticeships.Core.Contracts, which no registry
// serves. Only the contract that this library implements is here.
using synemex.myusers.Models;

namespace Synemex.Apprenticeships.Core.Contracts;

/// <summary>
/// What the apprenticeship module needs of the tenant's users and groups.
/// </summary>
public interface IUsersDataService
{
    Task<int> AddUsersToGroups(IEnumerable<UserModel> usersInGroups, string creatorId, string tenantId);
    Task<int> RemoveUserFromGroups(IEnumerable<string> groupIds, string userIdString, string updaterId, string tenantId);
    Task<IEnumerable<GroupModel>> GetGroupsByNames(string topLevelOrgId, string parentId, IEnumerable<string> groupNames, string creatorId, bool createIfNotExists = true);
    Task<UserModel> GetUserByUserId3(string topLevelOrgId, string userId3);
    Task<IEnumerable<Guid>> GetUsersWithGroupsInOrgStructure(Guid topLevelOrgId);
}
