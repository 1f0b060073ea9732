/*
 * Declares read-only access to user statuses: all of them, one organisation's, or one by id.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IUserStatusDataService
{
    Task<List<UserStatus>> GetAllUserStatuses();
    Task<List<UserStatus>> GetUserStatuses(Guid organisationId);
    Task<UserStatus> GetUserStatus(Guid userStatusId);
}
