/*
 * Passes user, organisation and group creations, updates and deletions on to a further store by
 * tenant id, and checks whether a user is a nominated assessor.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IMyprogressUserDataService
{
    Task CreateUser(User user, Guid userId, string userId2, Guid organisationId, string userName, string email, string tenantId);
    /// <summary>
    /// Takes both the new organisation id and the original one, so a move between organisations can
    /// be seen.
    /// </summary>
    Task UpdateUser(User user, Guid userId, Guid organisationId, string tenantId, Guid originalOrganisationId);
    Task DeleteUser(Guid userId, string tenantId);
    Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId);
    Task UpdateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId);
    Task CreateGroup(Guid groupId, Guid parentId, Group model, string tenantId);
    Task UpdateGroup(Guid groupId, Guid parentId, Group model, string tenantId);
    Task DeleteOrganisationGroup(Guid id, string tenantId);
    Task ClearDownUserGroups(Guid userId, string connectionString);
    Task<bool> IsNominatedAssessor(Guid userId, string tenantId);
}
