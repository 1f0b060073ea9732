/*
 * Writes organisations, groups and users into two SQL Server databases through Dapper and plain
 * ADO.NET batches, choosing each database by the MYUSERSDB or MYROLESDB key. The public create and
 * update methods first look up the tenant's default language, plus any role or group type, through
 * the injected data services. They then call private helpers that run parameterised T-SQL:
 * memberships, administrator rows and login roles go to the users database, and role allocations
 * go to the roles database. Deleting and archiving are soft: rows get DeletedOn/DeletedBy stamps,
 * and unarchiving clears them. Most batches select 'Success' or the error text, but only
 * CreateOrgOrGroup checks that text.
 */
using System.Data;
using System.Data.SqlClient;
using System.Net.Http.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Dapper;
using Synemex.Security.B2C.Contracts;
using Synemex.Tenant.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Administration.Data.Services;

/// <summary>
/// Extends ExternalUserDataService, which supplies _logger and the row-level helpers such as
/// AddUserOrgRecord, CreateUpdateProfile and the DeleteNonExistent methods. Every SQL call opens
/// its own connection, so separate helper calls never share a transaction: a failure part-way
/// through a user or group update leaves the earlier writes in place.
/// </summary>
public class MyusersUserDataService : ExternalUserDataService, IMyusersUserDataService
{
    private readonly IApplicationSettingsProvider _applicationSettingsProvider;
    /// <summary>
    /// Supplies AppConfigLabel, which GetConnectionString passes to the settings provider for both
    /// databases.
    /// </summary>
    private readonly IOptions<ConfiguredAppSettings> _options;
    /// <summary>
    /// Supplies the base service URL and the two application ids that SendMyUsersVerification puts
    /// in the verification request.
    /// </summary>
    private readonly IOptions<MyshowcaseSettings> _myshowcaseOptions;
    private readonly IRoleDataService _roleDataService;
    private readonly IGroupTypeDataService _groupTypeDataService;
    private readonly IUserStatusDataService _userStatusDataService;
    private readonly ITenantDataService _tenantDataService;
    /// <summary>
    /// Keys understood by GetConnectionString; any other string gives an empty connection string.
    /// </summary>
    private const string MYUSERSDB = "myusers";
    private const string MYROLESDB = "myroles";

    /// <summary>
    /// Only stores the dependencies and hands the logger to the base class; no database or settings
    /// call happens until a method runs.
    /// </summary>
    public MyusersUserDataService(
        IApplicationSettingsProvider applicationSettingsProvider, 
        ILogger<MyusersUserDataService> log, 
        IOptions<ConfiguredAppSettings> options,
        IOptions<MyshowcaseSettings> myshowcaseOptions,
        IRoleDataService roleDataService,
        IGroupTypeDataService groupTypeDataService,
        IUserStatusDataService userStatusDataService,
        ITenantDataService tenantDataService)
        : base(log)
    {
        _applicationSettingsProvider = applicationSettingsProvider;
        _options = options;
        _myshowcaseOptions = myshowcaseOptions;
        _roleDataService = roleDataService;
        _groupTypeDataService = groupTypeDataService;
        _userStatusDataService = userStatusDataService;
        _tenantDataService = tenantDataService;
    }

    /// <summary>
    /// Creates the group as an ef_Organisation row under organisationId, with tenantId as its root,
    /// then attaches each listed user. A user's role is looked up from their existing role in the
    /// organisation unless the user entry names a GroupRoleId, which then takes precedence.
    /// createdBy must be a GUID string, because it is parsed for the role allocation.
    /// </summary>
    public async Task CreateGroup(Guid groupId, Guid organisationId, string createdBy, Group model, string tenantId)
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        try
        {
            // Guid.Parse throws FormatException on a tenant id that is not a GUID; the catch below
            // logs it and rethrows.
            var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var defaultLanguageCode = string.Empty;
            if(tenantLanguages != null)
            {
                // If languages come back but none is flagged Default, this yields null rather than
                // the empty string, so the translation helper can receive either value.
                defaultLanguageCode = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
            }

            // GetLegacyGroupType maps the group type's Reference, for example "Team" gives 6. An
            // unknown reference gives 2, the same as having no GroupTypeId.
            var groupType = 2; //default to organisation in case it's not set "MyShowcase group type" in MS Admin
            if (model.GroupTypeId.HasValue)
            {
                var groupTypeModel = await _groupTypeDataService.GetGroupTypeById(model.GroupTypeId.Value);
                groupType = this.GetLegacyGroupType(groupTypeModel);
            }

            // Reference and SystemId both take model.SystemId; CreateOrgOrGroup writes it into the
            // LdapReference and Reference columns.
            var organisation = new Organisation
            {
                Name = model.Name,
                Description = model.Description,
                Reference = model.SystemId,
                SystemId = model.SystemId,
                Archived = model.Archived
            };

            // Runs before any membership is written, so a missing root organisation throws here
            // and no user rows are added.
            await CreateOrgOrGroup(groupId, organisationId, tenantId, createdBy, organisation, groupType, defaultLanguageCode);

            var connStringMyusers = await GetConnectionString(MYUSERSDB);
            var connStringMyroles = await GetConnectionString(MYROLESDB);
            // A null Users list is treated as empty, so the group is still created with no
            // members.
            foreach (var user in model.Users ?? new List<User>())
            {
                var groupRole = await _roleDataService.GetRoleByUserId(user.UserId, organisationId.ToString());
                if(user.GroupRoleId.HasValue)
                {
                    groupRole = await _roleDataService.GetRoleById(user.GroupRoleId.Value, organisationId.ToString());
                    // Only a role chosen through GroupRoleId grants the login admin roles here. A
                    // role found by GetRoleByUserId can still add the administrator row below
                    // without changing the login's roles.
                    if (IsAdmin(groupRole))
                    {
                        await AddUserToRole(user.UserId, connStringMyusers, true);
                    }
                }

                await AddUserOrgRecord(user.UserId, groupId, connStringMyusers);
                if (IsAdmin(groupRole))
                {
                    await AddAdminOrgRecord(user.UserId, groupId, connStringMyusers);
                }
                // The allocation goes to the roles database and is written only when the role has
                // the nullable role id checked below.
                if (groupRole != null)
                {
                    // add new role allocation record
                    if(groupRole.MyShowcaseRoleId.HasValue)
                    {
                        await AddUserRoleAllocationRecordByRoleId(user.UserId, groupId, groupRole.MyShowcaseRoleId.Value, new Guid(createdBy), tenantId, connStringMyroles);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // The message prints groupId after the word "organisation". The exception is rethrown
            // unchanged, so callers see the original type.
            _logger.LogError(ex, $"Problem creating group {model.Name} for organisation {groupId}");

            throw;
        }
    }

    /// <summary>
    /// Brings an existing group, or creates it if absent, into line with the model. Memberships and
    /// role allocations for users who are no longer in model.Users are removed before the listed
    /// users are re-added. An administrator row is kept only for users whose resolved role counts
    /// as admin. updatedBy must be a GUID string.
    /// </summary>
    public async Task UpdateGroup(Guid groupId, Guid organisationId, string updatedBy, Group model, string tenantId)
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        try
        {
            var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var defaultLanguageCode = string.Empty;
            if(tenantLanguages != null)
            {
                defaultLanguageCode = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
            }

            var groupType = 2; //default to organisation in case it's not set "MyShowcase group type" in MS Admin
            if (model.GroupTypeId.HasValue)
            {
                var groupTypeModel = await _groupTypeDataService.GetGroupTypeById(model.GroupTypeId.Value);
                groupType = this.GetLegacyGroupType(groupTypeModel);
            }

            var organisation = new Organisation
            {
                Name = model.Name,
                Description = model.Description,
                Reference = model.SystemId,
                SystemId = model.SystemId,
                Archived = model.Archived
            };

            // Creates the row first if no ef_Organisation row has this id, so the update below
            // always has a target. A soft-deleted row still counts as present.
            await EnsureOrgOrGroupExistsAsync(groupId,organisationId,tenantId,updatedBy,organisation, groupType, defaultLanguageCode);

            // Also sets archived status; see UpdateOrgOrGroup for the order of those two steps.
            await UpdateOrgOrGroup(groupId, organisation, tenantId, groupType, defaultLanguageCode, updatedBy);

            var connStringMyusers = await GetConnectionString(MYUSERSDB);
            var connStringMyroles = await GetConnectionString(MYROLESDB);
            // Each of the two removal calls gets the ids of the users who remain; a null Users
            // list becomes an empty list. Both removals run before the loop, so the loop re-adds
            // only the users who are listed.
            await DeleteNonExistentOrgRecordsForGroup(groupId, model.Users?.Select(g => g.UserId).ToList() ?? new List<Guid>(), new Guid(updatedBy), connStringMyusers);
            await DeleteNonExistentUserRoleAllocationRecordsForGroup(groupId, model.Users?.Select(g => g.UserId).ToList() ?? new List<Guid>(), new Guid(updatedBy), tenantId, connStringMyroles);
            foreach (var user in model.Users ?? new List<User>())
            {
                var groupRole = await _roleDataService.GetRoleByUserId(user.UserId, organisationId.ToString());
                if (user.GroupRoleId.HasValue)
                {
                    groupRole = await _roleDataService.GetRoleById(user.GroupRoleId.Value, organisationId.ToString());
                    if (IsAdmin(groupRole))
                    {
                        await AddUserToRole(user.UserId, connStringMyusers, true);
                    }
                }

                await AddUserOrgRecord(user.UserId, groupId, connStringMyusers);
                if (IsAdmin(groupRole))
                {
                    await AddAdminOrgRecord(user.UserId, groupId, connStringMyusers);
                }
                else
                {
                    // Unlike CreateGroup, a member whose role is not admin loses any administrator
                    // row they had in this group.
                    await DeleteAdminOrgRecord(user.UserId, groupId, connStringMyusers);
                }
                if (groupRole != null)
                {
                    // add new role allocation record
                    if (groupRole.MyShowcaseRoleId.HasValue)
                    {
                        // The allocator passed here is the member's own id, whereas CreateGroup
                        // passes createdBy.
                        await AddUserRoleAllocationRecordByRoleId(user.UserId, groupId, groupRole.MyShowcaseRoleId.Value, user.UserId, tenantId, connStringMyroles);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem updating group {model.Name} for organisation {groupId}");

            throw;
        }
    }

    /// <summary>
    /// Creates a top-level organisation under parentId within rootId. The type written is 7 when
    /// the model's employer-organisation flag is set, otherwise 0. Nothing is written for users.
    /// </summary>
    public async Task CreateOrganisation(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, string tenantId)
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        try
        {
            var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var defaultLanguageCode = string.Empty;
            if(tenantLanguages != null)
            {
                defaultLanguageCode = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
            }
            await CreateOrgOrGroup(organisationId, parentId, rootId, createdBy, model, model.MyShowcaseEmployerOrganisation ? 7 : 0, defaultLanguageCode);

        }
        catch (Exception ex)
        {
            // The log names model.ShortName and model.OrganisationId, not the organisationId
            // argument.
            _logger.LogError(ex, $"Problem creating organisation {model.ShortName} for organisation {model.OrganisationId}");
            
            throw;
        }
    }

    /// <summary>
    /// Creates the organisation if its id is unknown, then updates its fields and archived state.
    /// The type follows the same employer flag rule, 7 or 0, as CreateOrganisation.
    /// </summary>
    public async Task UpdateOrganisation(Guid organisationId, Guid parentId, Organisation model, string tenantId, string updatedBy)
    {
        if (model == null)
        {
            throw new ArgumentNullException(nameof(model));
        }

        try
        {
            var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var defaultLanguageCode = string.Empty;
            if(tenantLanguages != null)
            {
                defaultLanguageCode = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
            }
            // tenantId takes the root position here. When the row is created, parentId must exist
            // under that root or the root itself becomes the parent.
            await EnsureOrgOrGroupExistsAsync(organisationId, parentId, tenantId, updatedBy, model, model.MyShowcaseEmployerOrganisation ? 7 : 0, defaultLanguageCode);
            await UpdateOrgOrGroup(organisationId, model, tenantId, model.MyShowcaseEmployerOrganisation ? 7 : 0, defaultLanguageCode, updatedBy);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem updating organisation {model.ShortName} for organisation {model.OrganisationId}");

            throw;
        }
    }

    /// <summary>
    /// Inserts one ef_Organisation row, with name and description translated to
    /// defaultLanguageCode. It throws InvalidOperationException unless the batch reports 'Success',
    /// so errors caught inside the batch still reach the caller.
    /// </summary>
    private async Task CreateOrgOrGroup(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, int orgType, string defaultLanguageCode)
    {
        var myUsersConnectionString = await GetConnectionString(MYUSERSDB);

        var name = TranslatedPropertyUtils.GetTranslationValue(model.Name, defaultLanguageCode);
        // A null description is passed through as SQL NULL rather than being translated.
        var description = model.Description == null ? null : TranslatedPropertyUtils.GetTranslationValue(model.Description, defaultLanguageCode);

        // The batch selects exactly one scalar: an error message if the root id is not in
        // ef_Organisation, the text 'Success', or ERROR_MESSAGE(). @Result is nvarchar(200), so a
        // longer error message is silently truncated. A parent id that is not found is replaced by
        // the root id, so the new row is placed directly under the root instead of failing. The
        // fixed columns always start enabled, with order 0 and the flags switched off.
        var sql = @"
		        DECLARE 
                 @existingRoot uniqueidentifier,
                 @existingParent uniqueidentifier,

                 @Result [nvarchar](200) = null;

	
                SET @existingRoot = (select top 1 id from ef_Organisation where id = @RootId)

	                IF (@existingRoot IS NULL) 
	                BEGIN 
		                SET @Result='Root org with ID ' + @RootId + ' not in database';
		                SELECT @Result
		                RETURN
	                END

                SET @existingParent = (select top 1 id from ef_Organisation where id = @ParentId)

	                IF (@existingParent IS NULL) SET @ParentId = @RootId

                BEGIN TRY
                 BEGIN TRANSACTION;

	                INSERT INTO [dbo].[ef_Organisation]
                    ([Id]
                    ,[Name]
                    ,[Description]
                    ,[Email]
                    ,[Enabled]
                    ,[ParentId]
                    ,[RootId]
                    ,[CreatedBy]
                    ,[CreatedOn]
                    ,[LastModified]
                    ,[LastModifiedBy]
                    ,[Order]   
                    ,[Type]
                    ,[SelfRegistrationEnabled]
                    ,[OrgId]
                    ,[LdapReference]
                    ,[Reference]
                    ,[Discoverable]
                    ,[Source]
                    ,[SourceIdentifier])
                VALUES
                    (@organisationId
                    ,@name
                    ,@description
                    ,@SupportEmail
                    ,1
                    ,@ParentId
                    ,@RootId
                    ,@CreatedBy
                    ,GETDATE()
                    ,GETDATE()
                    ,@CreatedBy
                    ,0
                    ,@orgType
                    ,0
                    ,0
                    ,@SystemId
                    ,@SystemId
                    ,0
                    ,0
                    ,0)

	                COMMIT TRANSACTION
	                SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
	                SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result
";

        using var conn = new SqlConnection(myUsersConnectionString);
        // ExecuteScalarAsync returns the first column of the first row, which is whichever single
        // SELECT the batch reached.
        var result = await conn.ExecuteScalarAsync<string>(sql, new
        {
            organisationId = organisationId,
            name = name,
            description = description,
            SupportEmail = model.SupportEmail,
            SystemId = model.SystemId,
            ParentId = parentId,
            RootId = rootId,
            CreatedBy = createdBy,
            orgType = orgType
        });
        if (result != "Success")
        {
            throw new InvalidOperationException($"Problem creating organisation {organisationId}: {result}");
        }
    }

    /// <summary>
    /// Sets archived status first, then overwrites name, description, email, references, type and
    /// Enabled (the inverse of Archived) for the row with this id. Unlike CreateOrgOrGroup, it does
    /// not check the result text, so an error caught inside the update batch does not raise an
    /// exception here.
    /// </summary>
    private async Task UpdateOrgOrGroup(Guid organisationId, Organisation model, string tenantId, int type, string defaultLanguageCode, string updatedBy)
    {
        var myUsersConnectionString = await GetConnectionString(MYUSERSDB);

        var name = TranslatedPropertyUtils.GetTranslationValue(model.Name, defaultLanguageCode);
        var description = model.Description == null ? null : TranslatedPropertyUtils.GetTranslationValue(model.Description, defaultLanguageCode);
        // Archived true gives Enabled 0, so Enabled and the DeletedOn stamp set by
        // UpdateOrgOrGroupArchivedStatus move together.
        var enabled = !model.Archived;

        // The WHERE clause matches by id only, without RootId; the tenant check happens only in
        // the archived-status step.
        var sql = @"
                DECLARE 
                 @Result [nvarchar](200) = null;

                BEGIN TRY
                 BEGIN TRANSACTION;

                    UPDATE [dbo].[ef_Organisation]
                    SET
                    [Name] = @name
                    ,[Description] = @description
                    ,[Email] = @SupportEmail
                    ,[LdapReference] = @SystemId
                    ,[Reference] = @SystemId
	                ,[LastModified] = GETDATE()
                    ,[Type] = @type
                    ,[Enabled] = @enabled
                    WHERE [Id] = @OrganisationId

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result
                ";

        using var conn = new SqlConnection(myUsersConnectionString);

        // update organisation archived status (must be not archived FIRST when un-archiving so that we can add allocations)
        await UpdateOrgOrGroupArchivedStatus(organisationId,model.Archived,Guid.Parse(updatedBy),tenantId,myUsersConnectionString);

        // update organisation
        await conn.ExecuteReaderAsync(sql, new
        {
            organisationId = organisationId,
            name = name,
            description = description,
            SupportEmail = model.SupportEmail,
            SystemId = model.SystemId,
            type = type,
            enabled = enabled
        });
    }



    /// <summary>
    /// Soft-deletes an organisation or group and its user and administrator rows in one
    /// transaction. Guid.Empty is rejected with ArgumentNullException.
    /// </summary>
    public async Task DeleteOrgOrGroup(Guid id, string tenantId)
    {
        if(id == Guid.Empty) 
        {
            throw new ArgumentNullException(nameof(id));
        }
        
        try
        {
            var connectionString = await GetConnectionString(MYUSERSDB);

            // The two membership updates are filtered only by organisation id, while the
            // organisation row also needs RootId = @tenantId. For an id outside the tenant, the
            // memberships are therefore stamped but the organisation row is left alone. The result
            // text is not read.
            var sqlAll = @"
                DECLARE 
                 @Result [nvarchar](200) = null;

                BEGIN TRY
                 BEGIN TRANSACTION;

                    UPDATE ef_organisationUser
	                SET DeletedOn = GETDATE(), DeletedBy = '00000000-0000-0000-0000-000000000000'
	                WHERE organisationId = @id

                    UPDATE ef_OrganisationAdministrator
	                SET DeletedOn = GETDATE(), DeletedBy = '00000000-0000-0000-0000-000000000000'
	                WHERE organisationId = @id
            
	                UPDATE ef_organisation 
	                SET DeletedOn = GETDATE(), DeletedBy = '00000000-0000-0000-0000-000000000000'
	                WHERE id = @id AND RootId = @tenantId

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result

                ";

            using var conn = new SqlConnection(connectionString);
            await conn.ExecuteReaderAsync(sqlAll, new
            {
                id = id,
                tenantId = tenantId
            });

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem deleting group/organisation for id {id}");

            throw;
        }
    }

    /// <summary>
    /// Creates a login and profile for a new user, grants login roles from the chosen role, writes
    /// memberships and allocations, and can then send a reset-password verification. Connection
    /// strings and the password are fetched before the try, so failures in those steps are not
    /// logged here.
    /// </summary>
    public async Task CreateUser(User user, Guid userId, string organisationId, string userName, string email, string tenantId, bool sendVerification,
        string myshowcaseUrl,string myshowcaseAdminUrl, Guid creatorUserId)
    {
        if(user == null) 
        {
            throw new ArgumentNullException(nameof(user));
        }

        var connStringMyusers = await GetConnectionString(MYUSERSDB);
        var connStringMyroles = await GetConnectionString(MYROLESDB);

        // Creates a 10-character password; CreateAspnetUser receives it along with the user name
        // and email.
        var password = await CreatePassword(10);
        try
        {
            var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var defaultLanguageCode = string.Empty;
            if(tenantLanguages != null)
            {
                defaultLanguageCode = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
            }

            // The role decides two things: whether the login gets admin roles, and which
            // verification application and return URL are used.
            var role = await _roleDataService.GetRoleById(user.RoleId, organisationId);
            var isAdmin = IsAdmin(role);
            
            await CreateAspnetUser(userName, userId, email, password, connStringMyusers);
            
            // Runs after the login exists. Without admin it only adds the 'User' role; with admin
            // it also adds each admin-named role.
            await AddUserToRole(userId, connStringMyusers, isAdmin);

            await CreateOrUpdateUser(user, userId, organisationId, email, tenantId, connStringMyusers, role, connStringMyroles, creatorUserId, defaultLanguageCode);

            if (sendVerification)
            {
                // Uses user.Email, not the email argument, as the address to verify.
                await SendMyUsersVerification(user, isAdmin, myshowcaseUrl ,myshowcaseAdminUrl);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem creating user record {userName} for user {userId}");

            throw;
        }
    }

    /// <summary>
    /// Adds login roles in aspnet_UsersInRoles and never removes any, so calling it again does
    /// nothing further. isAdminRole false only ensures the 'User' role.
    /// </summary>
    private async Task AddUserToRole(Guid userId, string connectionString, bool isAdminRole = false)
    {
        // @ExceptAdminRoleIds snapshots the user's current role pairs before any insert; EXCEPT
        // then skips pairs already present and also removes duplicates. For example, if the user
        // holds User and AdminA and the admin set is {AdminA, OrgAdmin}, only OrgAdmin is
        // inserted. The SET from a subquery fails if more than one role is named 'User'. If there
        // is no 'User' role, that part is skipped.
        var sql = @"
            DECLARE @UserRoleId uniqueidentifier;
            DECLARE @AdminRoleIds TABLE (roleId uniqueidentifier);
            DECLARE @ExceptAdminRoleIds TABLE (userId uniqueidentifier, roleId uniqueidentifier);

            SET @UserRoleId = (SELECT RoleId FROM [dbo].[aspnet_Roles] WHERE RoleName = 'User');

            INSERT INTO @AdminRoleIds
            SELECT ro.roleId
            FROM aspnet_Roles ro
            WHERE ro.RoleName LIKE ('admin%') OR ro.RoleName = 'OrgAdmin'

            INSERT INTO @ExceptAdminRoleIds (userId, roleId)
            SELECT userId, roleId
            FROM aspnet_UsersInRoles
            WHERE UserId = @userId

            IF @UserRoleId IS NOT NULL
            BEGIN
	            -- The user role exists, so give it to the user if they don't have it
  
	            IF NOT EXISTS(select top 1 UserId, RoleId from aspnet_UsersInRoles where UserId = @userId and RoleId = @UserRoleId)
	            INSERT INTO [dbo].[aspnet_UsersInRoles]
		            ([UserId]
		            ,[RoleId])
	            VALUES
		            (@userId
		            ,@UserRoleId)
            END

            IF @isAdminRole = 1
            BEGIN
	            -- Give the user the admin roles as they are an admin if they don't have them
  
	            INSERT INTO [dbo].[aspnet_UsersInRoles]
		            ([UserId]
		            ,[RoleId])
	            SELECT @userId, roleId FROM @AdminRoleIds EXCEPT (select userId, roleId from @ExceptAdminRoleIds)
            END
            ";

        try
        {
            using var conn = new SqlConnection(connectionString);

            await conn.ExecuteReaderAsync(sql, new { 
                userId = userId,
                isAdminRole = isAdminRole
            });

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem updating role for user {userId}");
            throw;
        }
    }

    /// <summary>
    /// Ensures a login exists, using the email as the user name with a new password, and grants
    /// roles. It then rewrites profile, memberships and allocations through CreateOrUpdateUser.
    /// Unlike CreateUser, user is not null-checked, and no verification is sent.
    /// </summary>
    public async Task UpdateUser(User user, Guid userId, string organisationId, string tenantId, Guid creatorUserId)
    {

        try
        {
            var connStringMyusers = await GetConnectionString(MYUSERSDB);
            var connStringMyroles = await GetConnectionString(MYROLESDB);

            // The role is resolved against organisationId before the language lookup; both feed
            // CreateOrUpdateUser.
            var role = await _roleDataService.GetRoleById(user.RoleId, organisationId);
            var defaultLanguageCode = string.Empty;
            try
            {
                var tenantLanguages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
                if(tenantLanguages != null)
                {
                    defaultLanguageCode = tenantLanguages.FirstOrDefault(x => x.Default)?.Name;
                }

                var isAdmin = IsAdmin(role);

                var userExists = await UserExists(userId, connStringMyusers);
                // UserExists coalesces a missing row to false, so the result always has a value
                // and this test reduces to "no login row".
                if (!userExists.HasValue || !userExists.Value)
                {
                    var password = await CreatePassword(10);

                    await CreateAspnetUser(user.Email, userId, user.Email, password, connStringMyusers);

                    // A new non-admin login gets the 'User' role here. An admin gets it from the
                    // call below, which also adds admin roles. An existing non-admin login gets no
                    // role call at all.
                    if (!isAdmin)
                    {
                        await AddUserToRole(userId, connStringMyusers, isAdmin);
                    }
                }

                if (isAdmin)
                {
                    await AddUserToRole(userId, connStringMyusers, true);
                }
            }
            catch (Exception ex)
            {
                // Each inner catch logs and rethrows, and the outer catch logs the same exception
                // again, so a failure in these steps appears twice in the log.
                _logger.LogError(ex, $"Problem updating user record for user {userId}");
                throw;
            }
            
            try
            {
                await CreateOrUpdateUser(user,userId,organisationId, user.Email, tenantId, connStringMyusers, role, connStringMyroles, creatorUserId, defaultLanguageCode);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Problem updating user record for user {userId}");
                throw;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem updating user record for user {userId}");

            throw;
        }
    }

    public async Task DeleteUser(Guid userId, string organisationId, string deletedBy)
    {
        try
        {
            var connStringMyusers = await GetConnectionString(MYUSERSDB);
            var connStringMyroles = await GetConnectionString(MYROLESDB);
        
            // Inside the transaction: membership status goes to 4, user and admin rows for the
            // organisation and its root-children are stamped, connection rows are stamped,
            // ExternalId is blanked, and a membership in @defaultOrgId is added if none is active.
            // The LEFT JOIN gives one row per child organisation, and OR picks matches in either
            // the organisation or a child. The final query runs after the CATCH, so it still
            // returns rows if the transaction rolled back.
            var sqlAll = @"
                DECLARE 
                    @defaultOrgId uniqueidentifier = 'BEE52FE6-5CE6-E311-8CFE-78E3B597545B',
                    @Result [nvarchar](200) = null;

                DECLARE @deletedOrgs TABLE (orgId uniqueidentifier);
	            DECLARE @activeOrgs TABLE (orgId uniqueidentifier);
	
                BEGIN TRY
                    BEGIN TRANSACTION;
    
                    UPDATE ef_MembershipStatus
                    SET [Status] = 4
                    WHERE UserId = @userId AND OrganisationId = @organisationId AND DeletedOn IS NULL

                    UPDATE ou
                    SET ou.DeletedOn = GETDATE(), ou.DeletedBy = @deletedBy
                    FROM ef_OrganisationUser ou
                    LEFT JOIN ef_Organisation childOrg on childOrg.RootId = @organisationId
                    WHERE ou.UserId = @userId AND ou.DeletedOn IS NULL AND (ou.OrganisationId = @organisationId OR ou.OrganisationId = childOrg.Id)

                    UPDATE oa
                    SET oa.DeletedOn = GETDATE(), oa.DeletedBy = @deletedBy
                    FROM ef_OrganisationAdministrator oa
                    LEFT JOIN ef_Organisation childOrg on childOrg.RootId = @organisationId
                    WHERE oa.UserId = @userId AND oa.DeletedOn IS NULL AND (oa.OrganisationId = @organisationId OR oa.OrganisationId = childOrg.Id)

                    UPDATE ef_ConnectionUser 
                    SET DeletedOn = GETDATE(), DeletedBy = @deletedBy
                    WHERE UserId = @userId AND OrganisationId = @organisationId AND DeletedOn IS NULL

                    UPDATE ef_UserProfile 
                    SET ExternalId = ''
                    WHERE UserId = @userId AND DeletedOn IS NULL

                    INSERT INTO [dbo].[ef_OrganisationUser]
                                ([OrganisationId]
                                ,[UserId]
                                ,[CreatedOn]
                                ,[CreatedBy])
                    SELECT @defaultOrgId, @userId, GETDATE(), @deletedBy
                    WHERE NOT EXISTS (
                        SELECT 1 
                        FROM [dbo].[ef_OrganisationUser] 
                        WHERE OrganisationId = @defaultOrgId
                            AND UserId = @userId AND DeletedOn IS NULL
                    )

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

	                --RETURN THE ORGS THE USER HAS BEEN DELETED FROM
	                --all orgs deleted for the user
	                INSERT INTO @deletedOrgs
	                SELECT OrganisationId from ef_OrganisationUser where DeletedOn is not null and UserId = @userId
	                union all 
	                SELECT OrganisationId from ef_OrganisationAdministrator where DeletedOn is not null and UserId = @userId

	                --all orgs active for the user
	                INSERT INTO @activeOrgs
	                SELECT OrganisationId from ef_OrganisationUser where DeletedOn is null and UserId = @userId
	                union all 
	                SELECT OrganisationId from ef_OrganisationAdministrator where DeletedOn is null and UserId = @userId

	                --only return orgs that have no active records for the user (a user could have a deleted and active orguser record for the same org)
	                SELECT orgId from @deletedOrgs where orgId NOT IN (select orgId from @activeOrgs)
                ";

            using var conn = new SqlConnection(connStringMyusers);

            var orgsDeleted = new List<Guid>();

            using (var command = conn.CreateCommand())
            {
                command.CommandText = sqlAll;
                // organisationId and deletedBy are sent as strings; SQL Server converts them when
                // they are compared with or stored into the uniqueidentifier columns.
                var parameters = new List<SqlParameter>
                {
                    new SqlParameter("userId", userId),
                    new SqlParameter("organisationId", organisationId),
                    new SqlParameter("deletedBy", deletedBy),
                };
                command.Parameters.AddRange(parameters.ToArray());

                // The command is built by hand rather than through Dapper, so the connection must
                // be opened explicitly before ExecuteReaderAsync.
                await conn.OpenAsync();
                using (var rdr = await command.ExecuteReaderAsync())
                {
                    while (await rdr.ReadAsync())
                    {   
                        // Reads column 0 of the single result set. The batch's writes return no
                        // rows, so only the final SELECT of orgId values reaches the reader.
                        orgsDeleted.Add(rdr.GetGuid(0));
                    }
                }
            }

            // Allocations in the returned organisations are stamped, except in @defaultOrgId,
            // which is never deleted here. A new allocation in @defaultOrgId uses the newest
            // undeleted default role named 'User' there, and is added only when the user has no
            // active allocation in it. An empty list deletes nothing but still ensures that
            // default allocation. The result text is not read.
            var sql = @"
                DECLARE 
                 @defaultOrgId uniqueidentifier = 'BEE52FE6-5CE6-E311-8CFE-78E3B597545B',
                 @defaultOrgRoleId uniqueidentifier = 
	                 (select top 1 Id from Roles where OrganisationId = 'BEE52FE6-5CE6-E311-8CFE-78E3B597545B' 
	                 and IsDefault = 1 and [Name] = 'User' and DateDeleted is null order by DateCreated desc),
                 @Result [nvarchar](200) = null;

                BEGIN TRY
                 BEGIN TRANSACTION;
    
                    UPDATE ra
                    SET ra.DateDeleted = GETDATE(), ra.DeletedBy = @deletedBy
	                FROM RoleAllocations ra
                    WHERE ra.UserId = @userId AND ra.OrganisationId IN (select [Value] from @organisationIds) AND DateDeleted IS NULL
                        AND ra.OrganisationId <> @defaultOrgId

                    INSERT INTO RoleAllocations
                               ([OrganisationId]
                               ,[UserId]
                               ,[RoleId]
			                   ,[LastActive]
                               ,[DateCreated]
			                   ,[DateUpdated]
                               ,[CreatedBy]
			                   ,[UpdatedBy])
                    SELECT @defaultOrgId, @userId, @defaultOrgRoleId, 1, GETDATE(), GETDATE(), @deletedBy, @deletedBy
                    WHERE NOT EXISTS (
                        SELECT 1 
                        FROM RoleAllocations
                        WHERE OrganisationId = @defaultOrgId
                          AND UserId = @userId AND DateDeleted IS NULL
                    )

                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY

                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH

                SELECT @Result
                ";
            using var connectionMyRoles = new SqlConnection(connStringMyroles);
            await connectionMyRoles.ExecuteReaderAsync(sql, new
            {
                userId = userId,
                organisationIds = CreateDataTable(orgsDeleted).AsTableValuedParameter("TVP_OrganisationId"),
                deletedBy = deletedBy
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem deleting user for id {userId}");

            throw;
        }
    }

    /// <summary>
    /// Builds the single-column table for the TVP. A null list returns a table with no columns at
    /// all.
    /// </summary>
    private DataTable CreateDataTable(List<Guid> ids)
    {
        DataTable table = new DataTable();

        if(ids == null) return table;

        // Added by name only, so the column is of string type and each Guid goes in as its string
        // form, which SQL Server converts on the way into the table type.
        table.Columns.Add("Value");

        foreach (var id in ids)
        {
            table.Rows.Add(id.ToString());
        }

        return table;
    }

    /// <summary>
    /// Writes profile data, email, status, organisation membership and group memberships for one
    /// user. Memberships and allocations whose ids are not in the final list are then deleted, and
    /// each listed group is re-added. The order matters: archive state is applied first, then the
    /// deletions, then the group rows, so an unarchive cannot undo later removals.
    /// </summary>
    private async Task CreateOrUpdateUser(User user,
        Guid userId,
        string organisationId,
        string email,
        string tenantId,
        string connStringMyusers,
        Role role,
        string connStringMyroles,
        Guid creatorUserId,
        string defaultLanguageCode)
    {
      
        var firstNameValue = TranslatedPropertyUtils.GetTranslationValue(user.FirstName, defaultLanguageCode);
        var lastNameValue = TranslatedPropertyUtils.GetTranslationValue(user.LastName, defaultLanguageCode);
        // A null Reference is written as an empty UserId2 entry, so an earlier value is always
        // overwritten.
        var userId2 = user.Reference ?? "";
        var externalId = user.ExternalIdentifier ?? "";

        // profile data dictionary
        if (!string.IsNullOrEmpty(firstNameValue))
        {
            await CreateUpdateProfile(userId, "FirstName", firstNameValue, connStringMyusers);
        }

        if (!string.IsNullOrEmpty(lastNameValue))
        {
            await CreateUpdateProfile(userId, "LastName", lastNameValue, connStringMyusers);
        }

        // Email is written on every call, unlike the name entries, which an empty translation
        // skips.
        await CreateUpdateProfile(userId, "Email", email, connStringMyusers);

        if (user.UserExternalAuthentication != null && user.UserExternalAuthentication.Any())
        {
            foreach (var userExternalAuthentication in user.UserExternalAuthentication)
            {
                if (!userExternalAuthentication.Default)
                {
                    // Called once for each non-default external authentication, always under the
                    // same "SSOIdentifier" key.
                    await CreateUpdateProfile(userId, "SSOIdentifier", userExternalAuthentication.SSOIdentifier, connStringMyusers);
                }                
            }
        }

        // add unique identifier if set
        if (!string.IsNullOrEmpty(user.ExternalIdentifier))
        {
            await CreateUpdateProfile(userId, "UniqueIdentifier", user.ExternalIdentifier, connStringMyusers);
        }

        await CreateUpdateProfile(userId, "UserId2", userId2, connStringMyusers);

        await CreateUpdateEfUserProfile(userId, firstNameValue, lastNameValue, externalId, userId, connStringMyusers);

        // The profile is given a single email address, marked primary and verified.
        await CreateUpdateEfEmailAddresses(userId, new List<Email> { new Email { EmailAddress = email, Verified = true, Primary = true } }, userId, connStringMyusers);

        var userStatus = "";
        if(user.UserStatusId.HasValue)
        {
            var status = await _userStatusDataService.GetUserStatus(user.UserStatusId.Value);
            if(status != null)
            {
                // Takes the first status name that has a non-null value, whatever its language,
                // rather than the tenant default.
                userStatus = status.Name.FirstOrDefault(name => name.Value != null).Value;
            }
        }
        if (!string.IsNullOrEmpty(userStatus))
        {
            await CreateUpdateUserStatus(userId, userStatus, new Guid(tenantId), userId, connStringMyusers);
        }

        var isAdmin = IsAdmin(role);
        var isOrganisationRole = IsOrganisationRole(role);

        var groupIds = user.Groups?.Select(g => g.GroupId).ToList() ?? new List<Guid>();
        // Organisation and ExternalOrganisation roles keep organisationId in the kept-id list. For
        // example, groups G1 and G2 give [G1, G2, org]. With any other role, the list is only [G1,
        // G2], so organisation-level rows are removed below. new Guid throws on a non-GUID
        // organisationId before the TryParse that follows.
        if(isOrganisationRole)
        {
            groupIds.Add(new Guid(organisationId));
        }

        if (isOrganisationRole && Guid.TryParse(organisationId, out Guid orgId))
        {
            // update user archived status (must be not archived FIRST when un-archiving so that we can add allocations)
            await UpdateUserArchivedStatus(userId,user.Archived,creatorUserId,organisationId,connStringMyusers);

            // An archived user is not given organisation or administrator rows, but the role
            // allocation below is still written.
            if (!user.Archived)
            {
                await AddUserOrgRecord(userId, orgId, connStringMyusers);
                if(isAdmin)
                {
                    await AddAdminOrgRecord(userId, orgId, connStringMyusers);
                }
                else
                {
                    await DeleteAdminOrgRecord(userId, orgId, connStringMyusers);
                }
            }
            if(role != null)
            {
                // add new role allocation record
                if(role.MyShowcaseRoleId.HasValue)
                {
                    await AddUserRoleAllocationRecordByRoleId(userId, orgId, role.MyShowcaseRoleId.Value, userId, tenantId, connStringMyroles);
                } 
            }
        }

        // memberships not listed are removed after un-archiving, which restores every one under the organisation
        await DeleteNonExistentOrgRecords(userId, groupIds, isAdmin, connStringMyusers);
        // The user's own id is passed as the acting user for the allocation removals.
        await DeleteNonExistentUserRoleAllocationRecords(userId, groupIds, userId, tenantId, connStringMyroles);
        
        if(user.Groups != null)
        {
            foreach(var group in user.Groups)
            {
                // A group without GroupRoleId inherits the user's main role, so an admin main role
                // also gives admin rows in every such group.
                var groupRole = role;
                if(group.GroupRoleId.HasValue)
                {
                    groupRole = await _roleDataService.GetRoleById(group.GroupRoleId.Value, organisationId);
                    if (IsAdmin(groupRole))
                    {
                        await AddUserToRole(userId, connStringMyusers, true);
                    }
                }

                await AddUserOrgRecord(userId, group.GroupId, connStringMyusers);
                if (IsAdmin(groupRole))
                {
                    await AddAdminOrgRecord(userId, group.GroupId, connStringMyusers);
                }
                else
                {
                    await DeleteAdminOrgRecord(userId, group.GroupId, connStringMyusers);
                }
                if(groupRole != null)
                {
                    // add new role allocation record
                    if(groupRole.MyShowcaseRoleId.HasValue)
                    {
                        await AddUserRoleAllocationRecordByRoleId(userId, group.GroupId, groupRole.MyShowcaseRoleId.Value, userId, tenantId, connStringMyroles);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Stamps or clears DeletedOn/DeletedBy on all the user's user and administrator rows in
    /// organisationId and in organisations rooted at it. Only fixed fragments chosen by the flag
    /// are joined into the SQL; the values remain parameters.
    /// </summary>
    private async Task UpdateUserArchivedStatus(Guid userId, bool isArchived, Guid updatedBy, string organisationId, string connStringMyusers)
    {
        try
        {
            // There is no DeletedOn filter: archiving restamps rows that were already deleted, and
            // unarchiving restores every matching row, whatever removed it.
            var sql = @"
                DECLARE 
                    @Result [nvarchar](200) = null;
                BEGIN TRY
                    BEGIN TRANSACTION;
            
                    UPDATE ef_OrganisationUser
                    SET DeletedOn = " + (isArchived ? "GETDATE()" : "NULL") + @",
                        DeletedBy = " + (isArchived ? "@updatedBy" : "NULL") + @"
                    WHERE UserId = @userId
                    AND (OrganisationId = @organisationId 
                         OR OrganisationId IN (SELECT Id FROM ef_Organisation WHERE RootId = @organisationId))
            
                    UPDATE ef_OrganisationAdministrator
                    SET DeletedOn = " + (isArchived ? "GETDATE()" : "NULL") + @",
                        DeletedBy = " + (isArchived ? "@updatedBy" : "NULL") + @"
                    WHERE UserId = @userId
                    AND (OrganisationId = @organisationId 
                         OR OrganisationId IN (SELECT Id FROM ef_Organisation WHERE RootId = @organisationId))
            
                    COMMIT TRANSACTION
                    SET @Result = 'Success'
                END TRY
                BEGIN CATCH
                    IF @@TRANCOUNT > 0
                    BEGIN
                        ROLLBACK TRANSACTION;
                    END
                    SET @Result = ERROR_MESSAGE()
                END CATCH
        
                SELECT @Result";

            using var conn = new SqlConnection(connStringMyusers);
            await conn.ExecuteReaderAsync(sql, new
            {
                userId = userId,
                organisationId = organisationId,
                updatedBy = updatedBy.ToString()
            });
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem {(isArchived ? "archiving" : "unarchiving")} user for id {userId}");
            throw;
        }
    }

    /// <summary>
    /// Archives or restores one organisation and its direct user and administrator rows; rows in
    /// child organisations are left as they are. The organisation row is only touched when its
    /// RootId equals tenantId.
    /// </summary>
    private async Task UpdateOrgOrGroupArchivedStatus(Guid organisationId, bool isArchived, Guid updatedBy, string tenantId, string connStringMyusers)
    {
        try
        {
            string sql;
            if (isArchived)
            {
                // The organisation row must be active and inside the tenant to be stamped, but its
                // membership rows are stamped whatever the organisation's RootId is.
                sql = @"
            DECLARE 
                @Result [nvarchar](200) = null;

            BEGIN TRY
                BEGIN TRANSACTION;
                UPDATE ef_Organisation 
                SET DeletedOn = GETDATE(), DeletedBy = @updatedBy
                WHERE Id = @organisationId AND DeletedOn IS NULL AND RootId = @tenantId

                UPDATE ef_OrganisationUser
                SET DeletedOn = GETDATE(), DeletedBy = @updatedBy
                WHERE OrganisationId = @organisationId AND DeletedOn IS NULL

                UPDATE ef_OrganisationAdministrator
                SET DeletedOn = GETDATE(), DeletedBy = @updatedBy
                WHERE OrganisationId = @organisationId AND DeletedOn IS NULL

                COMMIT TRANSACTION
                SET @Result = 'Success'
            END TRY
            BEGIN CATCH
                IF @@TRANCOUNT > 0
                BEGIN
                    ROLLBACK TRANSACTION;
                END
                SET @Result = ERROR_MESSAGE()
            END CATCH

            SELECT @Result";

                using (var conn = new SqlConnection(connStringMyusers))
                {
                    await conn.ExecuteReaderAsync(sql, new
                    {
                        organisationId = organisationId,
                        tenantId = tenantId,
                        updatedBy = updatedBy.ToString()
                    });
                }
            }
            else
            {
                // @@ROWCOUNT is read straight after the organisation update. Memberships are
                // restored only if that update restored the row, so restoring an organisation that
                // was not archived, or is outside the tenant, leaves its memberships deleted.
                var sqlUnarchive = @"
            DECLARE 
                @Result [nvarchar](200) = null;

            BEGIN TRY
                BEGIN TRANSACTION;

                UPDATE ef_Organisation 
                SET DeletedOn = NULL, DeletedBy = NULL
                WHERE Id = @organisationId AND DeletedOn IS NOT NULL AND RootId = @tenantId

                IF @@ROWCOUNT > 0
                BEGIN
                    UPDATE ef_OrganisationUser
                    SET DeletedOn = NULL, DeletedBy = NULL
                    WHERE OrganisationId = @organisationId AND DeletedOn IS NOT NULL

                    UPDATE ef_OrganisationAdministrator
                    SET DeletedOn = NULL, DeletedBy = NULL
                    WHERE OrganisationId = @organisationId AND DeletedOn IS NOT NULL
                END

                COMMIT TRANSACTION
                SET @Result = 'Success'
            END TRY
            BEGIN CATCH
                IF @@TRANCOUNT > 0
                BEGIN
                    ROLLBACK TRANSACTION;
                END
                SET @Result = ERROR_MESSAGE()
            END CATCH

            SELECT @Result";

                using (var conn = new SqlConnection(connStringMyusers))
                {
                    await conn.ExecuteReaderAsync(sqlUnarchive, new
                    {
                        organisationId = organisationId,
                        tenantId = tenantId,
                        updatedBy = updatedBy.ToString()
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, $"Problem {(isArchived ? "archiving" : "unarchiving")} organisation for id {organisationId}");
            throw;
        }
    }

    /// <summary>
    /// Both lookups pass true as the second argument along with the configured label. If db matches
    /// neither constant, the result is an empty string, and the connection that uses it fails
    /// later.
    /// </summary>
    private  async Task<string> GetConnectionString(string db)
    {
        var appConfigLabel = _options.Value.AppConfigLabel;

        string connString = "";
        if(db == MYUSERSDB)
        {
            connString = await _applicationSettingsProvider.GetMyUsersConnectionStringFromLabel(appConfigLabel, true);
        }
        if(db == MYROLESDB)
        {
            connString = await _applicationSettingsProvider.GetMyRolesConnectionStringFromLabel(appConfigLabel, true);
        }

        return connString;
    }

    /// <summary>
    /// Null and Standard visibility count as non-admin. Every other visibility counts as admin,
    /// including Organisation and ExternalOrganisation, so organisation roles also get
    /// administrator rows.
    /// </summary>
    private bool IsAdmin(Role role)
    {
        if (role == null)
        {
            return false;
        }

        return role.Visibility switch
        {
            RoleVisibility.Standard => false,
            _ => true,
        };
    }

    private bool IsOrganisationRole(Role role)
    {
        // The null-conditional makes a null role count as non-organisation.
        return role?.Visibility == RoleVisibility.Organisation || role?.Visibility == RoleVisibility.ExternalOrganisation;
    }

    private int GetLegacyGroupType(Models.Structure.GroupType groupType)
    {
        // A null group type gives a null reference, which falls to the default. For example,
        // "MentorGroup" gives 9 and an unknown or missing reference gives 2.
        switch(groupType?.Reference)
        {
            case "JobRole":
                return 5;
            case "Team":
                return 6;
            case "ContactGroup":
                return 8;
            case "MentorGroup":
                return 9;
            default:
                return 2;
        }
    }

    /// <summary>
    /// Posts a verification request that asks for a password reset, not a sign-up, with the admin
    /// or standard application chosen by isAdmin. It returns true or throws:
    /// EnsureSuccessStatusCode turns any non-success status into HttpRequestException.
    /// </summary>
    private async Task<bool> SendMyUsersVerification(User user, bool isAdmin, string myshowcaseUrl, string myshowcaseAdminUrl)
    {
        using var client = new HttpClient();

        // Joined by plain concatenation, so the configured service URL needs a trailing slash.
        var url = _myshowcaseOptions.Value.MyUsersServiceUrl + "api/emailverifications";
        var data = new
        {
            sourceApplication = isAdmin ? "MSA" : "MS",
            returnUrl = isAdmin ? myshowcaseAdminUrl : myshowcaseUrl,
            applicationId = isAdmin ? _myshowcaseOptions.Value.MyShowcaseAdminApplicationId : _myshowcaseOptions.Value.MyShowcaseApplicationId,
            email = user.Email,
            signUp = false,
            resetPassword = true
        };

        try
        {
            var result = await client.PostAsJsonAsync(url, data);
            result.EnsureSuccessStatusCode();
            return result.IsSuccessStatusCode;
        }
        catch (HttpRequestException ex)
        {
            // Only HttpRequestException is logged here; other failures, such as timeouts, pass up
            // to the caller's catch.
            _logger.LogError(ex, $"Problem sending verification for user {user.UserId}"); 
            
            throw;
        }
    }

    /// <summary>
    /// Returns true when an aspnet_Users row has this id and false otherwise. No row gives null,
    /// which ?? turns into false, so null is never returned.
    /// </summary>
    private async Task<bool?> UserExists(Guid userId, string connString)
    {

        var sql = @"
                select top 1 cast(1 as bit) as [exists] FROM [aspnet_Users] WHERE [UserId] = @userId;
            ";
        try
        {
            using var connection = new SqlConnection(connString);
            return await connection.QuerySingleOrDefaultAsync<bool?>(sql, new { userId }) ?? false;
            
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Problem checking if user exists");
            
            throw;
        }
    }

    /// <summary>
    /// Creates the row only when no ef_Organisation row has this id. A soft-deleted row counts as
    /// existing, so it is not recreated. ExecuteScalarAsync yields null when no row exists, and
    /// null is not 1, so the create runs.
    /// </summary>
    private async Task EnsureOrgOrGroupExistsAsync(Guid organisationId, Guid parentId, string rootId, string createdBy, Organisation model, int orgType, string defaultLanguageCode)
    {
        var myUsersConnectionString = await GetConnectionString(MYUSERSDB);
        var checkSql = @"
                SELECT 1 FROM ef_Organisation
                WHERE Id = @organisationId
            ";

        using var conn = new SqlConnection(myUsersConnectionString);
        var exists = await conn.ExecuteScalarAsync<int?>(checkSql, new { organisationId });

        if (exists != 1)
        {
            await CreateOrgOrGroup(organisationId, parentId, rootId, createdBy, model, orgType, defaultLanguageCode);
        }
    }

}
