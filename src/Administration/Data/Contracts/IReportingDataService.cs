using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

/// <summary>
/// Mirrors users and groups into the reporting database; the caller hands in the implementation.
/// </summary>
public interface IReportingDataService
{
    Task CreateUser(User user, string tenantId);
    Task UpdateUser(Guid userId, User user, string tenantId);
    Task DeleteUser(Guid userId, string tenantId);
    Task CreateGroup(Group group, string tenantId);
    Task UpdateGroup(Guid groupId, Group group, string tenantId);
    Task DeleteGroup(Guid groupId, string tenantId);
}
