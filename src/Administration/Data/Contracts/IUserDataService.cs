/*
 * Declares the user storage contract: lookups by id, email, identifier or search fields, single
 * and bulk creation, update, deletion, verification sending and paged listing for external
 * callers. Several operations come in both a hierarchy and a non-hierarchy form. Tenant ids are
 * passed as strings here, while user and organisation ids are Guids.
 */
using Administration.Data.Models;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IUserDataService
{
    Task<User> GetUserById(string tenantId, Guid id);
    Task<User> GetUserByIdNonHierarchy(string tenantId, Guid id);
    Task<User> GetUserByEmail(string tenantId, string email);
    Task<User> GetSimpleUserByEmail(string tenantId, string email);
    Task<List<UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived);
    Task<List<User>> GetUsersByIds(List<Guid> userIds);
    Task<List<User>> CreateUserBulk(List<User> users);
    /// <summary>
    /// The organisation id the user had before the change is passed separately from the updated
    /// user.
    /// </summary>
    Task<User> UpdateUser(Guid id, User user, string tenant, Guid orgininalOrganisationId);
    /// <summary>
    /// Each bool flag controls one verification send at creation. The auth token and tenant id are
    /// passed alongside, and the creator's id is passed apart from the new user.
    /// </summary>
    Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerifcation, bool sendMyshowcaseVerifcation, Guid creatorUserId);
    Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerifcation, bool sendMyshowcaseVerifcation, Guid creatorUserId);
    Task<User> UpdateUserNonHierarchy(Guid id, User user, string tenantId, Guid originalOrganisationId);
    Task DeleteUser(Guid id, string tenantId, string deleter);
    Task GetUserByIdToStream(Guid id, Stream stream);
    Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName);
    Task<User> GetUserByIdentifier(string userIdentifier);
    Task<Guid?> GetUserIdByIdentifier(string userIdentifier);
    Task<bool> EmailExists(string email);
    Task SendVerification(Guid userId, string authToken, string tenantId, string json = "");
    Task<List<UserApiModel>> GetAllUsers(string topLevelOrgId, int pageNumber, int pageSize);
    Task<UserApiModel> GetUserByIdForExternal(Guid userId, string topLevelOrgId);
    Task<UserApiModel> GetUserByUserId3ForExternal(string userId3, string topLevelOrgId);
    /// <summary>
    /// Batch lookups take a list of identifier strings and return dictionaries keyed by string. The
    /// outside-hierarchy variant also takes an organisation hierarchy string.
    /// </summary>
    Task<Dictionary<string, Guid>> GetUserIdsByIdentifiers(List<string> reference);
    Task<Dictionary<string, User>> GetUsersByIdentifiers(List<string> references);
    Task<Dictionary<string, Guid>> GetUsersOutsideHierarchyByIdentifiers(List<string> references, string organisationHierarchy);
    Task<List<Guid>> GetAllUserIdsInOrg(Guid topLevelOrgId);
    Task<User> GetUserByAnyIdentifier(string userIdentifier);
}
