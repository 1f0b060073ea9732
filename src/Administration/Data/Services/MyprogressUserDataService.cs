/*
 * Writes users, organisations, groups and group types from the administration model into a
 * tenant's SQL Server database through Dapper. Each public operation first resolves the tenant,
 * then gets its connection string from the tenant's primary URL, and passes that string to helpers
 * that each open their own SqlConnection. Users become an aspnet account, profile key-value
 * entries, rows in ef_OrganisationUser and a single role. Organisations and groups become
 * ef_Organisation rows sharing an integer OrgId taken from tbl_orgGroups. The update operations
 * create a missing user, organisation or group first and then apply their updates. Failures are
 * logged through the inherited _logger and mostly rethrown; GetOrganisationInt and
 * GetOrganisationNameById return 0 or null instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Dapper;
using Synemex.Security.B2C.Contracts;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services
{
    /// <summary>
    /// Inherits _logger and the account, membership, profile and password helpers
    /// (CreateAspnetUser, AddUserOrgRecord, CreateUpdateProfile, CreatePassword) from
    /// ExternalUserDataService; the methods here chain those helpers with their own SQL.
    /// </summary>
    public class MyprogressUserDataService : ExternalUserDataService, IMyprogressUserDataService
    {
        private readonly IApplicationSettingsProvider _applicationSettingsProvider;
        private readonly ITenantDataService _tenantDataService;
        private readonly IRoleDataService _roleDataService;

        /// <summary>
        /// The tenant service supplies the tenant and its languages, the settings provider turns
        /// the tenant's primary URL into a connection string, and the role service supplies each
        /// role's visibility. The logger goes to the base class, which exposes it as _logger.
        /// </summary>
        public MyprogressUserDataService(IApplicationSettingsProvider applicationSettingsProvider, ILogger<MyprogressUserDataService> log, ITenantDataService tenantDataService, IRoleDataService roleDataService) : base(log)
        {
            _applicationSettingsProvider = applicationSettingsProvider;
            _tenantDataService = tenantDataService;
            _roleDataService = roleDataService;
        }

        /// <summary>
        /// The sequence is: aspnet account, membership in the organisation and each group, profile
        /// values, then one role. Any exception in the try block is logged with the user name and
        /// id and rethrown to the caller.
        /// </summary>
        public async Task CreateUser(User user, Guid userId, string userId2, Guid organisationId, string userName, string email, string tenantId)
        {
             var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));
            var languages = await _tenantDataService.GetTenantLanguages(new System.Guid(tenantId));
            // First throws InvalidOperationException when the tenant has no language flagged
            // Default. That language's codes build the culture key used to pick names, e.g. "en"
            // and "GB" give "en-GB".
            var defaultLanguage = languages.First(l=>l.Default==true);

            var mpUrl = tenant.PrimaryUrl;
            // shortcode stays null, so the lookup below is given only the tenant's primary URL.
            string? shortcode = null;
            // The generated password is passed only to CreateAspnetUser.
            var password = await CreatePassword(10);

            var roles = await _roleDataService.GetAllRolesNonHierarchy();
            // A RoleId that matches no role leaves role null; AddUserToRole then receives a null
            // visibility and assigns "Student".
            var role = roles.FirstOrDefault(a => a.RoleId == user.RoleId);



            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(mpUrl, shortcode);

            try
            {
                // The account is created first; every later row is keyed by the same userId.
                await CreateAspnetUser(userName, userId, email, password, connString);
                // Membership in the primary organisation comes first, then one row per group; a
                // null Groups adds only the organisation membership.
                await AddUserOrgRecord(userId, organisationId, connString);
                if (user.Groups != null)
                {
                    foreach (var group in user.Groups)
                    {
                        await AddUserOrgRecord(userId, group.GroupId, connString);
                    }
                }
               

                // Names are keyed by culture. A pair with a null Value, whether from no matching
                // key or a null name, skips the write instead of storing an empty profile value.
                var forename = user.FirstName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);

                if (forename.Value != null)
                    {
                        await CreateUpdateProfile(userId, "FirstName", forename.Value, connString);
                    }
                   
               


                var surname = user.LastName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);

                if (surname.Value != null)
                    {
                        await CreateUpdateProfile(userId, "LastName", surname.Value, connString);
                    }


                await CreateUpdateProfile(userId, "Email", email, connString);
                // The same external identifier is stored under two profile keys, SSOIdentifier and
                // UniqueIdentifier.
                if (!string.IsNullOrEmpty(user.ExternalIdentifier))
                {
                    await CreateUpdateProfile(userId, "SSOIdentifier", user.ExternalIdentifier, connString);
                    await CreateUpdateProfile(userId, "UniqueIdentifier", user.ExternalIdentifier, connString);
                }

                if (!string.IsNullOrEmpty(userId2))
                {
                    // The null-forgiving operator is safe here only because IsNullOrEmpty was just
                    // checked.
                    await CreateUpdateProfile(userId, "UserId2", userId2!, connString);
                }

               
                // GetOrgInt throws when the organisation row is missing, so CreateUser fails at
                // this point. A NULL OrgId skips both profile writes. Otherwise the same number is
                // stored under both keys, e.g. 42 is written as "42".
                var orgIdint = await GetOrgInt(organisationId, connString);
                if (orgIdint != null)
                {
                    await CreateUpdateProfile(userId, "PrimaryOrgId", orgIdint.ToString(), connString);
                    await CreateUpdateProfile(userId, "PrimaryOrganisationId", orgIdint.ToString(), connString);
                }

                // The role is written last; a null role gives a null visibility.
                await AddUserToRole(role?.Visibility, userId, connString);

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem  creating  user record {userName} for user {userId}");
                throw;
            }
            
        }

        /// <summary>
        /// QuerySingleAsync throws when no row, or more than one row, matches; the error is logged
        /// and rethrown. A matching row whose orgId is NULL returns null.
        /// </summary>
        private async Task<int?> GetOrgInt(Guid organisationId, string connString)
        {
            var query = @"
        SELECT orgId FROM ef_organisation WHERE id = @organisationId;
    ";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleAsync<int?>(query, new { organisationId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem retrieving orgId ");
                throw;
            }

        }

        /// <summary>
        /// Maps the role's visibility to a role name; for example RoleVisibility.Group gives
        /// "Tutor". A null visibility, or any value not listed in the switch, gives "Student".
        /// </summary>
        private async Task AddUserToRole(RoleVisibility? visibility, Guid userId, string connectionString)
        {
            var roleName = "";
            if (visibility != null)
            {

                switch ((RoleVisibility)visibility)
                {
                    case RoleVisibility.Organisation:
                        {
                            roleName = "Course admin"; break;
                        }
                    case RoleVisibility.Group:
                        {
                            roleName = "Tutor"; break;
                        }
                    case RoleVisibility.Self:
                        {
                            roleName = "Student"; break;
                        }
                    case RoleVisibility.External:
                        {
                            roleName = "Practice Supervisor"; break;
                        }
                    case RoleVisibility.ExternalOrganisation:
                        {
                            roleName = "Co-ordinator"; break;
                        }
                    default:
                        {
                            roleName = "Student"; break;
                        }
                }
            }
            else
            {
                roleName = "Student";
            }

            // Spaces are stripped from both names before comparing, so "Course admin" also matches
            // a stored "Courseadmin". When no role matches, @RoleId stays NULL and the user's
            // current roles are kept. Otherwise every existing role row is deleted and exactly one
            // is inserted, so the user ends with a single role.
            var query = @"
DECLARE @RoleId UNIQUEIDENTIFIER

SET @RoleId = (SELECT RoleId FROM [dbo].[aspnet_Roles] WHERE REPLACE(RoleName, ' ', '') = REPLACE(@roleName, ' ', ''))

IF @RoleId IS NOT NULL
BEGIN
    -- Remove all records for the userId
    DELETE FROM [dbo].[aspnet_UsersInRoles]
    WHERE UserId = @userId

    -- Insert the new role for the user
    INSERT INTO [dbo].[aspnet_UsersInRoles]
           ([UserId]
           ,[RoleId])
     VALUES
           (@userId
           ,@RoleId)
END
";
            try
            {
                using (var connection = new SqlConnection(connectionString))
                {
                    // The batch returns no rows; ExecuteReaderAsync here only runs it.
                    await connection.ExecuteReaderAsync(query, new { userId, roleName });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating role {roleName} for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// Creates a tbl_orgGroups row, then the organisation's group types, then the
        /// ef_Organisation row that carries the new OrgId.
        /// </summary>
        public async Task CreateOrganisation(Guid organisationId, Guid parentId, Organisation model,string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));


            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            // The first non-empty localised name wins, whatever its language. First throws when
            // every name is null or empty.
            var name = model.Name.First(a => !string.IsNullOrEmpty(a.Value)).Value;
            // The identity returned here becomes the OrgId of both the organisation row and its
            // group types, so it has to be created before either.
            var orgInt = await CreateOrganisationInt(name, connString, parentId);

            if (model.GroupTypes != null)
            {
                foreach (var groupType in model.GroupTypes.ToList())
                {
                    await CreateGroupTypes(groupType, orgInt, connString);
                }
            }

            // The value is taken from the custom property with Reference "gracePeriod", using its
            // first non-null value. A null property list, or no such property, leaves
            // gracePeriodValue null.
            var gracePeriodValue = model.CustomProperties?.FirstOrDefault(p => p.Reference == "gracePeriod")?.Value.FirstOrDefault(v => v.Value != null).Value;
            // TryParse fails on null or non-numeric text. For example "30" stores 30, while "" or
            // "thirty" stores NULL.
            int? gracePeriod = int.TryParse(gracePeriodValue, out var parsedGracePeriod) ? parsedGracePeriod : null;

            // Description repeats the name. CreatedBy is the organisation's own id. LdapReference
            // and Reference both receive SystemId. SupportEmail fills both Email and SupportEmail.
            // Enabled is 1, Type is 0 and SourceIdentifier is 0.
            var query = @"
				 INSERT INTO [dbo].[ef_Organisation]
           ([Id]
           ,[Name]
           ,[Description]
           ,[Email]
           ,[Enabled]
           ,[ParentId]
           ,[CreatedBy]
           ,[CreatedOn]
           ,[Type]
           ,[OrgId]
           ,[LdapReference]
           ,[Reference]
           ,[SourceIdentifier]
           ,[SupportEmail]
           ,[GracePeriod])
     VALUES
           (@organisationId
           ,@name
           ,@name
           ,@SupportEmail
           ,1
           ,@ParentId
           ,@organisationId
           ,GETDATE()
           ,0
           ,@orgInt
           ,@SystemId
           ,@SystemId
		   ,0
           ,@SupportEmail
           ,@GracePeriod)
";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    // Dapper binds by property name, so gracePeriod is renamed to GracePeriod to
                    // match the @GracePeriod parameter.
                    await connection.ExecuteReaderAsync(query, new { organisationId, name, model.SupportEmail, model.SystemId, parentId, orgInt, GracePeriod = gracePeriod });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisations {model.ShortName} for organisation {model.OrganisationId}");
                throw;
            }
        }

        /// <summary>
        /// Inserts only when no row has this GroupTypeId. An existing group type keeps its name and
        /// OrgId, so calling this again from UpdateOrganisation adds no duplicates and renames
        /// nothing.
        /// </summary>
        private async Task CreateGroupTypes(GroupType gt, int orgInt, string connString)
        {
            var name = gt.Name.First(a => !string.IsNullOrEmpty(a.Value)).Value;
            var query = @"
				IF NOT EXISTS (
    SELECT 1 FROM [dbo].[ef_GroupType] WHERE [Id] = @GroupTypeId
)
BEGIN
    INSERT INTO [dbo].[ef_GroupType]
           ([Id]
           ,[Name]
           ,[CreatedOn]
           ,[CreatedBy]
           ,[OrgId])
     VALUES
           (@GroupTypeId
           ,@name
           ,GETDATE()
           ,@GroupTypeId
           ,@orgInt)
END

";
            try
            {
                using (var connection = new SqlConnection(connString))
                {

                    await connection.ExecuteReaderAsync(query, new { gt.GroupTypeId, name, orgInt });
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating geoup type {name} for organisation {gt.GroupTypeId}");
                throw;
            }
        }

        /// <summary>
        /// Works as an upsert. A missing organisation is created first, the UPDATE then runs in
        /// every case, and a name change is copied into the placements of child organisations.
        /// </summary>
        public async Task UpdateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));

            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            var name = model.Name.First(a => !string.IsNullOrEmpty(a.Value)).Value;

            var gracePeriodValue = model.CustomProperties?.FirstOrDefault(p => p.Reference == "gracePeriod")?.Value.FirstOrDefault(v => v.Value != null).Value;
            int? gracePeriod = int.TryParse(gracePeriodValue, out var parsedGracePeriod) ? parsedGracePeriod : null;

            // The old name is read before the update so it can be compared afterwards. A null
            // result, from a missing row or from a lookup error, leads to CreateOrganisation, and
            // the UPDATE below still runs with the same values.
            var originalName = await GetOrganisationNameById(organisationId, connString);
            if (originalName == null)
            {
                await CreateOrganisation(organisationId, parentId, model, tenantId);
            }

            // GetOrganisationInt returns 0 on any lookup error, and GetValueOrDefault turns a NULL
            // OrgId into 0, so in those cases group types are created with OrgId 0.
            var orgInt = await GetOrganisationInt(organisationId, connString);

            if (model.GroupTypes != null)
            {
                foreach (var groupType in model.GroupTypes.ToList())
                {
                    await CreateGroupTypes(groupType, orgInt.GetValueOrDefault(), connString);
                }
            }


            // ParentId and OrgId are not changed by this update.
            var query = @"UPDATE [dbo].[ef_Organisation]
               SET
                [Name] = @name
               ,[Description] = @name
               ,[Email] = @SupportEmail
               ,[LdapReference] = @SystemId
               ,[Reference] = @SystemId
               ,[SupportEmail] = @SupportEmail
               ,[GracePeriod] = @GracePeriod
               WHERE [Id] = @OrganisationId";


            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { organisationId, name, model.SupportEmail, model.SystemId, GracePeriod = gracePeriod });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisations {model.ShortName} for organisation {model.OrganisationId}");
                throw;
            }

            // This also runs right after a create, because originalName is then null and differs
            // from name.
            if (originalName != name)
            {
                // For every organisation whose parent is this one, PlacementProvider on its
                // placements is set to this organisation's name. ISNULL makes NULL and '' compare
                // equal, and rows that already match are skipped. For example, renaming "North" to
                // "North West" updates child placements that still show "North".
                const string updateAllocationsSql = @"
UPDATE op
SET op.PlacementProvider = o2.name
FROM [dbo].[ef_OrganisationPlacement] AS op
INNER JOIN [dbo].[ef_Organisation] AS o ON op.OrganisationId = o.id
INNER JOIN [dbo].[ef_Organisation] AS o2 ON o.ParentId = o2.id
WHERE o2.id = @organisationId
  AND ISNULL(op.PlacementProvider, '') <> ISNULL(o2.name, '')
";
                try
                {
                    using var connection = new SqlConnection(connString);
                    await connection.ExecuteReaderAsync(updateAllocationsSql, new { organisationId });
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Problem creating organisations {model.ShortName} for organisation {model.OrganisationId} - updating allocations");
                    throw;
                }

            }
        }

        /// <summary>
        /// Runs the same query as GetOrgInt. A missing row, a duplicate row or a connection failure
        /// is logged and returned as 0 rather than rethrown, so callers carry on with 0.
        /// </summary>
        private async Task<int?> GetOrganisationInt(Guid organisationId, string connString)
        {

            var query = @"
        SELECT orgId  FROM ef_organisation WHERE id = @organisationId;

    ";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleAsync<int?>(query, new { organisationId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem creating organisationInt ");
                return 0;
            }

        }
        /// <summary>
        /// A missing row makes QuerySingleAsync throw; that is caught and returned as null, the
        /// same as a connection failure. UpdateOrganisation treats both as "create".
        /// </summary>
        private async Task<string?> GetOrganisationNameById(Guid organisationId, string connString)
        {

            var query = @"
        SELECT name  FROM ef_organisation WHERE id = @organisationId;

    ";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleAsync<string?>(query, new { organisationId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem creating organisationInt ");
                return null;
            }

        }
        private async Task<int> CreateOrganisationInt(string name, string connString, Guid parentId)
        {
            var query = @"
        DECLARE @orgId INT;
        SELECT @orgId = orgId FROM ef_organisation WHERE id = @parentId;

        INSERT INTO [dbo].[tbl_orgGroups]
               ([name]
               ,[description]
               ,[parentId])
        VALUES
               (@name
               ,@name
               ,@orgId);

        SELECT CAST(SCOPE_IDENTITY() as int);
    ";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleAsync<int>(query, new { parentId, name });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem creating organisationInt ");
                throw;
            }

        }

        /// <summary>
        /// A group gets no tbl_orgGroups row of its own. It takes its parent's OrgId, which is 0 if
        /// that lookup fails, and is stored with Type 3.
        /// </summary>
        public async Task CreateGroup(Guid groupId, Guid parentId, Group model,string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));


            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            var name = model.Name.First(a => !string.IsNullOrEmpty(a.Value)).Value;

            var orgInt = await GetOrganisationInt(parentId, connString);
            // Member rows are added before the group row itself is inserted. A null Users adds
            // none.
            if (model.Users != null)
            {
                foreach (var user in model.Users)
                {
                    await AddUserOrgRecord(user.UserId, groupId, connString);
                }
            }
            var query = @"
				 INSERT INTO [dbo].[ef_Organisation]
           ([Id]
           ,[Name]
           ,[Description]
           ,[GroupTypeId]
           ,[Enabled]
           ,[ParentId]
           ,[StartDate]
            ,[EndDate]
           ,[CreatedBy]
           ,[CreatedOn]
           ,[Type]
           ,[OrgId]
           ,[LdapReference]
           ,[Reference]
		   ,[SourceIdentifier])
     VALUES
           (@groupId
           ,@name
           ,@name
           ,@GroupTypeId
           ,1
           ,@ParentId
            ,@StartDate
            ,@EndDate
           ,@groupId
           ,GETDATE()
           ,3
           ,@orgInt
           ,@SystemId
           ,@SystemId
		   ,0)
";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { groupId, name, model.GroupTypeId, model.SystemId, parentId, model.StartDate, model.EndDate,orgInt });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem creating organisations {model.Name} for organisation {model.GroupId}");
                throw;
            }

        }
        /// <summary>
        /// Upserts a group. A group that is missing is created first, and then the update below
        /// still runs.
        /// </summary>
        public async Task UpdateGroup(Guid groupId, Guid parentId, Group model, string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));


            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            var name = model.Name.First(a => !string.IsNullOrEmpty(a.Value)).Value;

            // OrganisationExists also counts soft-deleted rows, so a deleted group is updated here
            // rather than created again.
            if (!await OrganisationExists(groupId, connString))
            {
                await CreateGroup(groupId, parentId, model, tenantId);
            }

            // OrgId is recalculated from parentId, so moving a group to a new parent also moves it
            // onto that parent's OrgId.
            var orgInt = await GetOrganisationInt(parentId, connString);
            // A null Users leaves membership untouched. Otherwise unlisted members are marked
            // deleted first, and then AddUserOrgRecord runs for each listed user.
            if (model.Users != null)
            {
                var userIds = model.Users.Select(a => a.UserId).ToList();
                await DeleteGroupUsers(groupId, userIds, connString);

                foreach (var user in model.Users)
                {
                    await AddUserOrgRecord(user.UserId, groupId, connString);
                }

            }
            // Only the name, dates, parent and OrgId are updated; Description, GroupTypeId and the
            // references keep their stored values.
            var query = @"UPDATE [dbo].[ef_Organisation]
   SET [Name] = @name
      ,[StartDate] = @StartDate
      ,[EndDate] = @EndDate,[ParentId]=@ParentId, orgId=@orgInt
   
 WHERE Id =@groupId
";
            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { groupId, name, model.GroupTypeId, model.SystemId, parentId, model.StartDate, model.EndDate, orgInt });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating organisations {model.Name} for organisation {model.GroupId}");
                throw;
            }
        }

        /// <summary>
        /// This is a hard delete. The membership rows for the id go first, then the ef_Organisation
        /// row. Rows whose ParentId is this id are not touched.
        /// </summary>
        public async Task DeleteOrganisationGroup(Guid id, string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));

            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            var query = @"delete from ef_organisationUser where organisationId = @id
            delete from ef_organisation where id = @id";


            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { id });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing group/organisation for id {id}");
                throw;
            }
        }

        public async Task DeleteUser(Guid userId, string tenantId)
        {
            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));

            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            // Order matters. tbl_StudentAssessorResponse rows are found through
            // tbl_allocatedAssessmentsResponses, so they must be deleted before those rows.
            // aspnet_Users goes last, after every table keyed by the user.
            var query = @"DELETE FROM [dbo].[ef_AccountStatus] WHERE UserId = @userId
DELETE FROM [dbo].[ef_OrganisationUser] WHERE UserId = @userId
DELETE FROM [dbo].[ef_OrganisationAdministrator] WHERE UserId = @userId
DELETE FROM [dbo].[aspnet_UsersInRoles] WHERE UserID =@userId
DELETE FROM [dbo].[aspnet_Profile] WHERE UserID =@userId
DELETE FROM [dbo].[aspnet_Membership] WHERE UserID =@userId
DELETE FROM [dbo].[tbl_StudentAssessorResponse] WHERE assessmentResponseId IN(Select id FROM [dbo].[tbl_allocatedAssessmentsResponses] WHERE studentId =@userId)
DELETE FROM [dbo].[tbl_allocatedAssessmentsResponses] WHERE studentId =@userId
DELETE FROM [dbo].[ef_ConnectionUser] WHERE UserID =@userId
DELETE FROM [dbo].[ef_DisplayNames] WHERE id =@userId
DELETE FROM [dbo].[aspnet_Users] WHERE UserID =@userId";



            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { userId });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem deleteing user for id {userId}");
                throw;
            }
        }


        /// <summary>
        /// Works as an upsert. A missing user is created, and then the email, names, identifiers,
        /// group memberships, primary organisation and role are all written again.
        /// </summary>
        public async Task UpdateUser(User user, Guid userId, Guid organisationId, string tenantId, Guid originalOrganisationId)
        {

            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));
            var languages = await _tenantDataService.GetTenantLanguages(new System.Guid(tenantId));
            // Throws when the tenant has no default language, as in CreateUser.
            var defaultLanguage = languages.First(l=>l.Default==true);

            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);
            var userExists = await UserExists(userId, connString);

            var externalIdentifier = "";
            var roles = await _roleDataService.GetAllRolesNonHierarchy();
            var role = roles.FirstOrDefault(a => a.RoleId == user.RoleId);


            if (!string.IsNullOrEmpty(user.ExternalIdentifier))
            {
                externalIdentifier = user.ExternalIdentifier;
            }

            // UserExists maps a missing row to false, so null is not expected here. Both values
            // mean "create".
            if ((userExists == null || userExists == false))
            {
                // The email is used as both user name and email, and the external identifier is
                // passed as userId2. A newly created user therefore gets UserId2 only when an
                // external identifier exists.
                await CreateUser(user, userId, externalIdentifier, organisationId, user.Email, user.Email, tenantId);
            }
            // User name and membership email are kept equal to the profile email; the Lowered
            // columns receive it in lower case.
            await CreateUpdateProfile(userId, "Email", user.Email, connString);
            await CreateUpdateUsername(userId, user.Email, connString);
            // Both helpers only run UPDATE, so they change nothing when the account or membership
            // row is missing.
            await CreateUpdateMembership(userId, user.Email, connString);

            var forename = user.FirstName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);

            if (forename.Value != null)
                {
                    await CreateUpdateProfile(userId, "FirstName", forename.Value, connString);
                }

            var surname = user.LastName.FirstOrDefault(a => a.Key == defaultLanguage.LanguageCode + "-" + defaultLanguage.CountryCode);

            if (surname.Value != null)
                {
                    await CreateUpdateProfile(userId, "LastName", surname.Value, connString);
                }

            if (!string.IsNullOrEmpty(user.ExternalIdentifier))
            {
                await CreateUpdateProfile(userId, "SSOIdentifier", user.ExternalIdentifier, connString);
                await CreateUpdateProfile(userId, "UniqueIdentifier", user.ExternalIdentifier, connString);
                // Unlike CreateUser, every update with an external identifier overwrites UserId2
                // with it.
                await CreateUpdateProfile(userId, "UserId2", user.ExternalIdentifier, connString);
            }
            // A null Groups gives null groupIds, which DeleteUsersGroups replaces with a one-item
            // list.
            var groupIds = user.Groups?.Select(a => a.GroupId).ToList();
            // Memberships in groups no longer listed are marked deleted before each listed group
            // goes through AddUserOrgRecord. Only Type 3 rows are marked, which is the type
            // CreateGroup writes, so memberships in Type 0 organisations stay.
            await DeleteUsersGroups(userId, groupIds, connString);
           
                if (user.Groups != null)
                {
                    foreach (var group in user.Groups)
                    {
                        await AddUserOrgRecord(userId, group.GroupId, connString);
                    }
                   
                }

            
            var orgIdint = await GetOrgInt(organisationId, connString);
            if (orgIdint != null)
            {
                await CreateUpdateProfile(userId, "PrimaryOrgId", orgIdint.ToString(), connString);
                await CreateUpdateProfile(userId, "PrimaryOrganisationId", orgIdint.ToString(), connString);
            }

            // The membership row moves from the original organisation to the new one. When no row
            // for the original exists, nothing changes and no new membership is added.
            if (organisationId != originalOrganisationId)
            {

                var query = @"UPDATE ef_OrganisationUser 
SET OrganisationId = @organisationId
WHERE OrganisationId= @originalOrganisationId AND UserId =@userId";
                try
                {
                    using (var connection = new SqlConnection(connString))
                    {
                        await connection.ExecuteReaderAsync(query, new { organisationId, userId, originalOrganisationId });

                    }

                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, $"Problem updating {organisationId} for user {userId}");
                    throw;
                }
            }

            // The role is recalculated on every update, so all the user's current roles are
            // replaced whenever the role name resolves.
            await AddUserToRole(role?.Visibility, userId, connString);


        }
        /// <summary>
        /// Marks the group's memberships for users not in userIds as deleted and records the group
        /// id in DeletedBy. There is no DeletedOn filter, so rows already marked get a fresh
        /// DeletedOn.
        /// </summary>
        private async Task DeleteGroupUsers(Guid groupId, List<Guid> userIds, string connString)
        {
            // A null or empty list is replaced by a one-item list, so Dapper's expansion of
            // @userIds always has at least one value.
            if (userIds == null || !userIds.Any())
            {
                userIds = new List<Guid>() { Guid.Empty };
            }

            var query = @"
UPDATE ef_OrganisationUser 
SET DeletedOn = GETDATE(), DeletedBy = @groupId 
WHERE Id IN (
    SELECT ou.[Id]
    FROM [dbo].[ef_OrganisationUser] AS ou
    WHERE ou.OrganisationId = @groupId 
        AND ou.UserId NOT IN @userIds
)";

            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteAsync(query, new { groupId, userIds });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating membership for group {groupId}");
                throw;
            }
        }
        /// <summary>
        /// Marks the user's memberships outside groupIds as deleted, with the user id in DeletedBy.
        /// Only rows not yet deleted, in Type 3 organisations, are affected. The inner join to
        /// ef_GroupType also leaves out groups without a matching group type and the two named
        /// placement group types.
        /// </summary>
        private async Task DeleteUsersGroups(Guid userId, List<Guid> groupIds, string connString)
        {
            // A null or empty list becomes a one-item list, so the expanded NOT IN always has a
            // value.
            if (groupIds == null || !groupIds.Any())
            {
                groupIds = new List<Guid>() { Guid.Empty };
            }

            var query = @"
		UPDATE ef_OrganisationUser 
SET DeletedOn = GETDATE(), DeletedBy = @userId 
WHERE Id IN (
    SELECT ou.[Id]
    FROM [dbo].[ef_OrganisationUser] AS ou
    INNER JOIN ef_Organisation AS o 
        ON ou.OrganisationId = o.Id 
        AND o.Type = 3 
        AND ou.DeletedOn IS NULL
		INNER JOIN ef_GroupType gt on o.GroupTypeId = gt.Id AND gt.Name <> 'Placement Allocation' AND gt.Name <> 'Placement Area'
    WHERE ou.UserId = @userId 
        AND ou.OrganisationId NOT IN @groupIds)";

            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteAsync(query, new { groupIds, userId });
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating membership for user {userId}");
                throw;
            }
        }

        private async Task CreateUpdateUsername(Guid userId, string email, string connString)
        {
            var query = @"UPDATE [dbo].[aspnet_Users]
   SET [UserName] = @email
      ,[LoweredUserName] = LOWER(@email)
      
 WHERE [UserId] =@userId";

            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { email, userId });

                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem update membership for user {userId}");
                throw;
            }
        }
        /// <summary>
        /// UPDATE only, like CreateUpdateUsername; Email and LoweredEmail are kept in step.
        /// </summary>
        private async Task CreateUpdateMembership(Guid userId, string email, string connString)
        {
            var query = @"UPDATE [dbo].[aspnet_Membership]
   SET [Email] = @email
      ,[LoweredEmail] = LOWER(@email)
      
 WHERE [UserId] =@userId";

            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    await connection.ExecuteReaderAsync(query, new { email, userId });

                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem update membership for user {userId}");
                throw;
            }
        }

        /// <summary>
        /// The return type is nullable, but the ?? false below means callers always receive true or
        /// false.
        /// </summary>
        private async Task<bool?> UserExists(Guid userId, string connString)
        {


            // TOP 1 keeps the result to at most one row, so QuerySingleOrDefault cannot throw on
            // duplicate rows.
            var query = @"
    select top 1 cast(1 as bit) as [exists] FROM [aspnet_Users] WHERE [UserId] = @userId;
";

            try
            {
                using (var connection = new SqlConnection(connString))
                {
                    return await connection.QuerySingleOrDefaultAsync<bool?>(query, new { userId })??false;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem checking if user exists");
                throw;
            }
        }
        /// <summary>
        /// Unlike DeleteUsersGroups, this removes the rows permanently, whether or not they are
        /// already marked deleted. It uses the same group-type and Type 3 filters, and the caller
        /// passes the connection string directly.
        /// </summary>
        public async Task ClearDownUserGroups(Guid userId, string connectionString)
        {
            var query = @"DELETE FROM [dbo].[ef_OrganisationUser]
  WHERE UserId = @UserId AND OrganisationId IN (SELECT o.id
     
  FROM [dbo].[ef_Organisation] as o
  INNER JOIN [dbo].[ef_GroupType] as gt on o.GroupTypeId = gt.Id 
  WHERE gt.Name <> 'Placement Allocation' AND gt.Name <> 'Placement Area' AND Type = 3)
";


            try
            {
                using (var connection = new SqlConnection(connectionString))
                {

                    await connection.ExecuteReaderAsync(query, new { userId });

                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem clearing down groups for user {userId}");
                throw;
            }

        }
        /// <summary>
        /// Only nominations with no DeletedOn count. No row gives default(bool), which is false.
        /// </summary>
        public async Task<bool> IsNominatedAssessor(Guid userId, string tenantId)
        {

            var tenant = await _tenantDataService.GetTenant(new System.Guid(tenantId));


            var connString = await _applicationSettingsProvider.GetMPConnectionStringFromReplyUrlOrShortCodeAsync(tenant.PrimaryUrl, null);

            var query = @"
        select top 1 cast(1 as bit) as [exists] FROM ef_OrganisationNominatedAssessor WHERE [UserId] = @userId AND [DeletedOn] IS NULL;
    ";


            try
            {
                using (var connection = new SqlConnection(connString))
                {

                    return await connection.QuerySingleOrDefaultAsync<bool>(query, new { userId });
                }

            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Problem getting is nominated assessor");
                throw;
            }

        }
        /// <summary>
        /// True for an existing row, soft-deleted or not. The bit result is read as an int and
        /// compared with 1.
        /// </summary>
        async Task<bool> OrganisationExists(Guid organisationId, string connString)
        {
            const string query = @"select top 1 cast(1 as bit) as [exists] FROM ef_Organisation WHERE Id = @organisationId";


            // There is no try/catch here, so connection or query errors reach UpdateGroup without
            // being logged.
            using var connection = new SqlConnection(connString);
            var res = await connection.ExecuteScalarAsync<int?>(query, new { organisationId });
            return res is int r && r == 1;
        }
    }
}
