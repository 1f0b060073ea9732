/*
 * Passes user, organisation and group creations, updates and deletions on to the myusers store,
 * along with the acting user.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IMyusersUserDataService
{
    /// <summary>
    /// sendVerification and the two myshowcase URLs, which Tenant also carries, travel with a new
    /// user; creatorUserId records who made it.
    /// </summary>
    Task CreateUser(User user, Guid userId, string organisationId, string userName, string email, string tenantId, bool sendVerification,
        string myshowcaseUrl, string myshowcaseAdminUrl, Guid creatorUserId);
    Task UpdateUser(User user, Guid userId, string organisationId, string tenantId, Guid creatorUserId);
    Task DeleteUser(Guid userId, string organisationId, string deletedBy);
    /// <summary>
    /// rootId is a string while parentId is a Guid.
    /// </summary>
    Task CreateOrganisation(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, string tenantId);
    Task UpdateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId, string updatedBy);
    Task CreateGroup(Guid groupId, Guid organisationId, string createdBy, Group model, string tenantId);
    Task UpdateGroup(Guid groupId, Guid organisationId, string updatedBy, Group model, string tenantId);
    Task DeleteOrgOrGroup(Guid id, string tenantId);
}
