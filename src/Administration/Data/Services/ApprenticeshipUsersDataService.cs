/*
 * Carries out user and group requests through the user, group and tenant data services. It adds or
 * removes group memberships on stored users, looks up groups by name (creating missing ones under
 * the tenant's default language), maps a user found by UserId3 into a UserModel, and lists the
 * user ids in an organisation. Each membership change loads the whole user, edits its Groups list
 * in memory, and writes the user back with UpdateUser.
 */
using Administration.Data.Contracts;
using Administration.Data.Utility;
using Synemex.Apprenticeships.Core.Contracts;

using Microsoft.Extensions.Logging;
using synemex.myusers.Models;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Administration.Data.Services
{
    public class ApprenticeshipUsersDataService : IUsersDataService
    {
        private readonly ILogger _log;
        private readonly IUserDataService _userDataService;
        private readonly IConnectionProvider _connectionProvider;
        private readonly IGroupDataService _groupDataService;
        private readonly ITenantDataService _tenantDataService;

        public ApprenticeshipUsersDataService(ILogger log, IUserDataService userDataService, IConnectionProvider connectionProvider, IGroupDataService groupDataService, ITenantDataService tenantDataService)
        {
            _log = log;
            _userDataService = userDataService;
            _connectionProvider = connectionProvider;
            _groupDataService = groupDataService;
            _tenantDataService = tenantDataService;
        }

        /// <summary>
        /// Runs one user at a time and awaits each update before loading the next. If a later user
        /// fails, the users before it are already saved.
        /// </summary>
        public async Task<int> AddUsersToGroups(
            IEnumerable<UserModel> usersInGroups,
            string creatorId,
            string tenantId)
        {
            try
            {
                foreach (var userModel in usersInGroups)
                {
                    // A user that is not found in the tenant is skipped without any error.
                    var user = await _userDataService.GetUserById(tenantId, userModel.UserId);

                    if (user != null)
                    {
                        // Keeps only the groups the user is not already in, matched by GroupId, so
                        // repeats are never added. Each new membership takes its group's first
                        // role, or a null role when the group has none. Example: the user is in A
                        // and the model lists A and B, so only B is added.
                        var userGroups = userModel.Groups.Where(g => !user.Groups.Any(u => u.GroupId == g.GroupId))
                            .Select(g => new Models.Structure.Group
                            {
                                GroupId = g.GroupId,
                                GroupRoleId = g.Roles.FirstOrDefault()?.RoleId
                            }).ToList();

                        // UpdateUser is called only when at least one new group was found.
                        if (userGroups.Any())
                        {
                            user.Groups.AddRange(userGroups);
                            await _userDataService.UpdateUser(userModel.UserId, user, tenantId, user.OrganisationId);
                        }
                    }
                }

                // Returns the number of models passed in, counting skipped users and users who had
                // nothing new.
                return usersInGroups.Count();
            }
            catch (System.Exception e)
            {
                _log.LogError("Problem adding users to groups: " + e.Message, e);
                // Rethrows the original exception after logging it, so the caller still sees the
                // failure.
                throw;
            }
        }

        public async Task<int> RemoveUserFromGroups(IEnumerable<string> groupIds, string userIdString, string updaterId, string tenantId)
        {
            // When the id is not a Guid, nothing is changed, but the count of group ids is still
            // returned.
            if (System.Guid.TryParse(userIdString, out System.Guid userId))
            {
                var user = await _userDataService.GetUserById(tenantId, userId);
                if (user != null)
                {
                    // Matches by comparing GroupId.ToString() with the given strings. That gives
                    // lowercase hyphenated text, so ids in other formats do not match.
                    user.Groups.RemoveAll(g => groupIds.ToList().Contains(g.GroupId.ToString()));
                    // The user is written back even when no membership was removed.
                    await _userDataService.UpdateUser(userId, user, tenantId, user.OrganisationId);
                }

                // Runs after the user update, and runs even when the user was not found. Each
                // group id that parses and whose group now has no users is deleted. Ids that do
                // not parse are skipped.
                foreach (var groupId in groupIds)
                {
                    if (System.Guid.TryParse(groupId, out System.Guid parsedGroupId))
                    {
                        var group = await _groupDataService.GetGroupById(parsedGroupId);
                        if (group != null && !group.Users.Any())
                        {
                            await _groupDataService.DeleteGroup(parsedGroupId, tenantId);
                        }
                    }
                }
            }

            return groupIds.Count();
        }

        public async Task<IEnumerable<GroupModel>> GetGroupsByNames(string topLevelOrgId, string parentId, IEnumerable<string> groupNames, string creatorId,
            bool createIfNotExists = true)
        {
            if (groupNames == null)
            {
                throw new System.ArgumentNullException(nameof(groupNames), "must not be null");
            }

            var groups = new List<GroupModel>();

            // topLevelOrgId must be a valid Guid string; Guid.Parse throws if it is not.
            var tenantLanguages = await _tenantDataService.GetTenantLanguages(System.Guid.Parse(topLevelOrgId));
            // The default language's Name is the key used to store and read group names.
            var defaultLanguageName = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
            if (defaultLanguageName == null)
            {
                throw new System.InvalidOperationException("No default language found.");
            }

            foreach (var groupName in groupNames)
            {
                // Names are looked up within the top-level organisation. parentId is only parsed
                // when a group has to be created.
                var group = await _groupDataService.GetGroupByName(groupName, System.Guid.Parse(topLevelOrgId));

                if (group == null && createIfNotExists)
                {
                    var translatedName = new Models.Structure.TranslatedProperty { {defaultLanguageName, groupName} };
                    var newGroup = new Models.Structure.Group {OrganisationId = System.Guid.Parse(parentId), Name = translatedName};
                    group = await _groupDataService.CreateGroupNonHierarchy(newGroup, topLevelOrgId, creatorId);
                }

                // Names that are neither found nor created are left out, so the result can be
                // shorter than the input.
                if (group != null)
                {
                    groups.Add(new GroupModel()
                    {
                        GroupId = group.GroupId,
                        GroupName = group.Name[defaultLanguageName]
                    });
                }
            }

            return groups;
        }

        public async Task<UserModel> GetUserByUserId3(string topLevelOrgId, string userId3)
        {
            // An empty UserModel, not null, comes back when no user matches.
            var userProfile = new UserModel();
            var user = await _userDataService.GetUserByUserId3ForExternal(userId3, topLevelOrgId);

            if (user != null)
            {
                userProfile.UserId = user.UserId;
                userProfile.UserId1 = user.UserId1;
                userProfile.UserId2 = user.UserId2;
                userProfile.UserId3 = user.UserId3;
                userProfile.FirstName = user.FirstName;
                userProfile.LastName = user.LastName;
                userProfile.PrimaryEmail = user.PrimaryEmail;
                userProfile.UserStatus = user.UserStatus;
                userProfile.UserStatusReason = user.UserStatusReason;
                userProfile.UserProfileId = user.UserProfileId;
                userProfile.IsTenantAdministrator = user.IsTenantAdministrator;
            }

            return userProfile;
        }

        public async Task<IEnumerable<System.Guid>> GetUsersWithGroupsInOrgStructure(System.Guid topLevelOrgId)
        {
            return await _userDataService.GetAllUserIdsInOrg(topLevelOrgId);
        }
    }
}
