/*
 * Manages user records in a SQL Server database and keeps copies of them in other services. Writes
 * serialize a User to JSON and pass it to a stored procedure. The new or changed user is then
 * pushed to the progress service, to the showcase service when the tenant has one, and to the
 * reporting service, and the result is re-read from the main database. Reads run inline T-SQL that
 * ends in FOR JSON, and the connection provider turns that JSON into the model types. Two
 * connection providers are injected, and each method picks one of them. Several lookups match one
 * identifier against Email, ExternalIdentifier or the SSOIdentifier held in
 * UserExternalAuthenticationProperties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using Administration.Data.Models.DTO;
using Administration.Data.Providers;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;

namespace Administration.Data.Services;

/// <summary>
/// All fields are readonly and set once in the constructor, so the only state shared between calls
/// is the injected services and the serializer options.
/// </summary>
public class UserDataService : IUserDataService
{
    /// <summary>
    /// Names of the stored procedures used for writes. Create and update pass the user as one JSON
    /// string in a parameter named "user", and the bulk create passes a JSON array in "users".
    /// </summary>
    private const string UserCreateSP = "sp_UserCreate";

    private const string UserUpdateSP = "sp_UserUpdate";

    private const string UserDeleteSP = "sp_UserDelete";

    private const string UserCreateBulkSP = "sp_UserCreateBulk";
    
    /// <summary>
    /// WITHOUT_ARRAY_WRAPPER makes the result a single JSON object rather than an array, which
    /// suits the single-User ExecuteQueryAsync calls. Both the user id and the tenant id must match
    /// for a row to come back.
    /// </summary>
    private const string GetUserByIdSQL = @"
select * 
from [dbo].[vw_User_Get]
where userid = @UserId and tenantId = @tenantId
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";
    
    private const string GetUsersByIdsSQL = @"
        select vug.* 
        from [dbo].[vw_User_Get] as vug
        inner join @ids as i on vug.userid = i.GuidId
        FOR JSON PATH
        ";
    
    private const string GetUserByEmailSQL = @"
        select * 
        from [dbo].[vw_User_Get]
        where email = @email and tenantId = @tenantId
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
        ";
    
    /// <summary>
    /// Same shape as the email lookup above, but it reads vw_SimpleUser_Get instead of vw_User_Get.
    /// </summary>
    private const string GetSimpleUserByEmailSQL = @"
        select * 
        from [dbo].[vw_SimpleUser_Get]
        where email = @email and tenantId = @tenantId
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
        ";

    /// <summary>
    /// A reference joins a user when it equals that user's Email, ExternalIdentifier or
    /// SSOIdentifier. The CASE then reports the first column that matched, tested in that order, so
    /// the Reference value is the stored column text. A user with several external-authentication
    /// rows, or a reference shared by several users, yields several rows, and the caller reduces
    /// these to one row per reference.
    /// </summary>
    private const string GetUserIdByIdentifiersSQL = @"
        SELECT 
            CASE 
                WHEN u.Email = e.String THEN u.Email 
                WHEN u.ExternalIdentifier = e.String THEN u.ExternalIdentifier 
                WHEN ueap.SSOIdentifier = e.String THEN ueap.SSOIdentifier 
            END AS Reference,
            u.UserId AS Id
        FROM [dbo].[Users] u
        LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap 
            ON u.UserId = ueap.UserId 
            AND u.TenantId = ueap.TenantId
        INNER JOIN @References e 
            ON u.Email = e.String 
            OR u.ExternalIdentifier = e.String 
            OR ueap.SSOIdentifier = e.String
        FOR JSON PATH;
    ";

    private const string GetUsersForBulkExportSQL = @"
        SELECT vwURg.*
        FROM [dbo].[vw_UserRecord_Get] as vwURg
        INNER JOIN [dbo].[Organisations] AS o 
        ON vwURg.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1 
        WHERE o.OrganisationId = @organisationId
            AND (@includeArchived = 1 OR vwURg.Archived = 0)
        ORDER BY OrgReference
        FOR JSON PATH
        ";

    /// <summary>
    /// The result has one row per matching external-authentication row for the user, and
    /// SetUserExternalAuthentications merges these into one model. ExternalAuthentication is joined
    /// only where Default = 0, so rows for other profiles carry a null Name. UserStatusReason is
    /// always an empty string.
    /// </summary>
    private const string GetUserModelByUserIdSql = @"
         SELECT vug.UserId
            ,vug.FirstName
            ,vug.LastName
            ,vug.Email as PrimaryEmail
            ,ueap.SSOIdentifier as UserId1
            ,vug.Reference as UserId2
            ,vug.ExternalIdentifier as UserId3
            ,vug.[UserStatusName] as UserStatus
            ,'' as UserStatusReason
	        ,ea.[Name]
	        ,ueap.TechnicalProfileId
	        ,ueap.LastLogin
	        ,ueap.LoginCount
        FROM [dbo].[UsersListing] as vug
        INNER JOIN [dbo].[Organisations] as oVug on oVug.OrganisationId = vug.OrganisationId
        INNER JOIN [dbo].[Organisations] as o on vug.TenantId = @tenantId and o.OrganisationId = oVug.OrganisationId AND oVug.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap ON vug.UserId = ueap.UserId AND vug.TenantId = ueap.TenantId
        LEFT JOIN [dbo].[ExternalAuthentication] ea on ea.TechnicalProfileId = ueap.TechnicalProfileId and ea.[Default] = 0
        WHERE vug.UserId = @userId
        FOR JSON PATH
        ";
    
    /// <summary>
    /// Returns only the Groups column of the first matching row, as a single JSON object. The
    /// filter is on the user id alone, with no tenant condition.
    /// </summary>
    private const string GetUserGroupsModelByUserIdSql = @"
        SELECT top 1 Groups
        FROM [dbo].[vw_User_Get]
        WHERE UserId = @userId 
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
        ";
    
    /// <summary>
    /// Identical to the user-id query above except that it filters on ExternalIdentifier, exposed
    /// as UserId3, so several rows can come back for one user.
    /// </summary>
    private const string GetUserModelByUserId3Sql = @"
        SELECT vug.UserId
            ,vug.FirstName
            ,vug.LastName
            ,vug.Email as PrimaryEmail
            ,ueap.SSOIdentifier as UserId1
            ,vug.Reference as UserId2
            ,vug.ExternalIdentifier as UserId3
            ,vug.[UserStatusName] as UserStatus
            ,'' as UserStatusReason
	        ,ea.[Name]
	        ,ueap.TechnicalProfileId
	        ,ueap.LastLogin
	        ,ueap.LoginCount
        FROM [dbo].[UsersListing] as vug
        INNER JOIN [dbo].[Organisations] as oVug on oVug.OrganisationId = vug.OrganisationId
        INNER JOIN [dbo].[Organisations] as o on vug.TenantId = @tenantId and o.OrganisationId = oVug.OrganisationId AND oVug.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap ON vug.UserId = ueap.UserId AND vug.TenantId = ueap.TenantId
        LEFT JOIN [dbo].[ExternalAuthentication] ea on ea.TechnicalProfileId = ueap.TechnicalProfileId and ea.[Default] = 0
        WHERE vug.ExternalIdentifier = @userId3
        FOR JSON PATH
        ";

    /// <summary>
    /// Paging uses OFFSET/FETCH over the name and email ordering. For example, pageNumber 3 with
    /// pageSize 20 skips (3-1)*20 = 40 rows and returns rows 41 to 60. pageNumber must be at least
    /// 1, because SQL Server rejects a negative OFFSET. UserId is cast to nvarchar(50), so it
    /// arrives in the JSON as text.
    /// </summary>
    private const string GetAllUsersPaginatedSQL = @"
        SELECT cast(vug.UserId as nvarchar(50)) as UserId
            ,vug.FirstName
            ,vug.LastName
            ,vug.Email as PrimaryEmail
            ,ueap.SSOIdentifier as UserId1
            ,vug.Reference as UserId2
            ,vug.ExternalIdentifier as UserId3
           -- ,0 as IsTenantAdministrator
            ,vug.UserStatusName
            ,'' as UserStatusReason
            from [dbo].[UsersListing] as vug
        INNER JOIN [dbo].[Organisations] as oVug on oVug.OrganisationId = vug.OrganisationId
        INNER JOIN [dbo].[Organisations] as o on vug.TenantId = @tenantid
	        AND o.OrganisationId = oVug.OrganisationId 
	        AND oVug.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap 
            ON vug.UserId = ueap.UserId 
            AND vug.TenantId = ueap.TenantId
        ORDER BY vug.FirstName, vug.LastName, vug.Email
        OFFSET (@pageNumber-1)*@pageSize ROWS
        FETCH NEXT @pageSize ROWS ONLY
        FOR JSON PATH
";

    private const string GetUserBySearchPropertiesSQL = @"
select * 
from [dbo].[vw_User_Get]
FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
";

    /// <summary>
    /// Returns a single bit 1 when any user in Users has the email. Otherwise it returns no row,
    /// which the caller maps to false. There is no tenant filter.
    /// </summary>
    private const string GetExistsEmail = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Users]
where [Email] = @email
";

    /// <summary>
    /// TOP 1 without ORDER BY means that when several users match the identifier through any of the
    /// three columns, which of their ids is returned is not defined.
    /// </summary>
    private const string GetUserIdByIdentifierSQL = @"
    SELECT TOP 1 u.UserId
    FROM [dbo].[Users] u
    LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap ON u.UserId = ueap.UserId AND u.TenantId = ueap.TenantId
    WHERE 
        u.Email = @userIdentifier 
        OR u.ExternalIdentifier = @userIdentifier
        OR ueap.SSOIdentifier = @userIdentifier
";
    
    /// <summary>
    /// Each matching reference yields a UserReference, picked by the same CASE order as the id
    /// query, and the full view row nested under UserData. JSON_QUERY embeds that row as a JSON
    /// object rather than as an escaped string, so it deserializes straight into a User.
    /// </summary>
    private const string GetUserByIdentifiersSQL = @"
    SELECT 
        CASE 
            WHEN u.Email = e.String THEN u.Email 
            WHEN u.ExternalIdentifier = e.String THEN u.ExternalIdentifier 
            WHEN ueap.SSOIdentifier = e.String THEN ueap.SSOIdentifier 
        END AS UserReference,
        JSON_QUERY(
            (
                SELECT u.*
                FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
            )
        ) AS [UserData]
    FROM [dbo].[vw_User_Get] u 
    LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap 
        ON u.UserId = ueap.UserId 
        AND u.TenantId = ueap.TenantId
    INNER JOIN @References e 
        ON u.Email = e.String 
        OR u.ExternalIdentifier = e.String 
        OR ueap.SSOIdentifier = e.String
    FOR JSON PATH;
";

    /// <summary>
    /// The three UNION branches match by email, by external identifier and by SSO identifier. UNION
    /// also removes duplicate Reference/Id pairs. IsDescendantOf(...) = 0 keeps only users not at
    /// or below the given hierarchy node, which is passed as text and converted to hierarchyid by
    /// SQL Server.
    /// </summary>
    private const string GetUsersOutsideHierarchyByIdentifiersSQL = @"
        select e.String as Reference, u.UserId as Id
        from Users as u
        inner join @References e ON u.Email = e.String
        where u.OrganisationHierarchy.IsDescendantOf(@OrganisationHierarchy) = 0
        UNION
        select  e.String as Reference, u.UserId as Id
        from Users as u
        inner join @References e ON u.ExternalIdentifier = e.String
        where u.OrganisationHierarchy.IsDescendantOf(@OrganisationHierarchy) = 0
        UNION
        select  e.String as Reference, u.UserId as Id
        from [dbo].[UserExternalAuthenticationProperties] as ueap
        INNER JOIN Users as u on u.UserId = ueap.UserId and u.TenantId = ueap.TenantId
        inner join @References e ON ueap.SSOIdentifier = e.String
        where u.OrganisationHierarchy.IsDescendantOf(@OrganisationHierarchy) = 0
        FOR JSON PATH;
        ";
    /// <summary>
    /// The subquery fetches the organisation's hierarchy value. Users are then chosen by the
    /// hierarchy of the organisation they belong to, and the organisation itself counts as its own
    /// descendant.
    /// </summary>
    private const string GetAllUserIdsInOrgSQL = @"
         SELECT u.UserId
            FROM dbo.Users u
            JOIN dbo.Organisations o
              ON u.OrganisationId = o.OrganisationId
            WHERE o.OrganisationHierarchy.IsDescendantOf(
                (SELECT OrganisationHierarchy
                 FROM dbo.Organisations
                 WHERE OrganisationId = @OrganisationId)
            ) = 1;";
    
    /// <summary>
    /// Matches on Email or ExternalIdentifier only. UserExternalTenantId here is just the user's
    /// own TenantId, and TOP 1 leaves the choice among several matches undefined.
    /// </summary>
    private const string GetUserByIdentifierSQL = @"
            SELECT TOP 1
                u.*, 
                u.TenantId AS UserExternalTenantId
            FROM 
                [dbo].[vw_User_Get] u
            WHERE 
                u.Email = @userIdentifier 
                OR u.ExternalIdentifier = @userIdentifier
            FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
            ";
    
    /// <summary>
    /// The WHERE on ueap.SSOIdentifier drops rows that have no external-authentication row, so this
    /// LEFT JOIN returns only users with a matching SSO identifier. UserExternalTenantId comes from
    /// that row.
    /// </summary>
    private const string GetUserByExternalAuthenticationPropertySQL = @"
            SELECT TOP 1
                u.*, 
                ueap.TenantId AS UserExternalTenantId
            FROM [dbo].[vw_User_Get] u
            LEFT JOIN [dbo].[UserExternalAuthenticationProperties] ueap 
            ON u.UserId = ueap.UserId AND u.TenantId = ueap.TenantId
            WHERE ueap.SSOIdentifier = @userIdentifier
            FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
            ";

    /// <summary>
    /// Used by the default create, update, delete and most reads.
    /// </summary>
    private readonly IConnectionProvider _connectionProvider;
    /// <summary>
    /// Used instead by the methods with NoHierarchy or NonHierarchy in their names, and by the
    /// email, email-exists, single-identifier and outside-hierarchy lookups.
    /// </summary>
    private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;
    private readonly ITenantDataService _tenantDataService;
    private readonly IRoleDataService _roleDataService;
    /// <summary>
    /// One options instance serves every Serialize call, so the JSON sent to the create and update
    /// procedures and to the verification endpoint has the same shape.
    /// </summary>
    private readonly JsonSerializerOptions _jsonSerializerOptions;
    private readonly ILogger _logger;
    private readonly IDataClient _dataClient;
    private readonly IReportingDataService _repoReportingDataService;
    private readonly IMyprogressUserDataService _myprogressUserDataService;

    public UserDataService(IConnectionProvider connectionProvider, NoHierachyRLSConnectionProvider noHierachyConnectionProvider, JsonSerializerOptions jsonSerializerOptions, ILogger<UserDataService> log,
        ITenantDataService tenantDataService, IRoleDataService roleDataService, IDataClient dataClient,
        IMyprogressUserDataService myprogressUserDataService, IReportingDataService reportingDataServce, IMyusersUserDataService myUsersUserDataService)
    {
        _connectionProvider = connectionProvider;
        _noHierachyConnectionProvider = noHierachyConnectionProvider;
        _jsonSerializerOptions = jsonSerializerOptions;
        _logger = log;
        _tenantDataService = tenantDataService;
        _roleDataService = roleDataService;
        _dataClient = dataClient;
        _myprogressUserDataService = myprogressUserDataService;
        _repoReportingDataService = reportingDataServce;
        _myUsersUserDataService = myUsersUserDataService;
    }
    /// <summary>
    /// Client for the showcase service. It is called only after GetTenant reports HasMyShowcase for
    /// the tenant.
    /// </summary>
    private readonly IMyusersUserDataService _myUsersUserDataService;

    /// <summary>
    /// The user is created in the main database before anything else, so later failures never undo
    /// that row. The progress and showcase copies share one try, which means a progress failure
    /// skips the showcase call. The reporting copy has its own try.
    /// </summary>
    public async Task<User> CreateUser(User user, string authToken, string tenantId, bool sendVerification, bool sendMyshowcaseVerification, Guid creatorUserId)
    {
        // Serialized before the new id exists, and the same string is reused for the verification
        // request.
        string json = JsonSerializer.Serialize(user, _jsonSerializerOptions);

        // The create procedure returns the new user's id as a scalar Guid.
        var userId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(UserCreateSP, new SqlParameter("user", json));
        // Set before the mirrors, so that the showcase and reporting calls read the new id from
        // the user even when the progress call fails.
        user.UserId = userId;

        // SendVerification sits outside every try, so its exception propagates after the row
        // already exists and before any copy is made.
        if (sendVerification)
        {
            await SendVerification(userId, authToken, tenantId, json);
        }
        
        try
        {
            await _myprogressUserDataService.CreateUser(user, userId, user.ExternalIdentifier, user.OrganisationId, user.Email, user.Email, tenantId);

            // With no tenant id the showcase step is skipped, because GetTenant needs a parsed
            // Guid.
            if (!string.IsNullOrEmpty(tenantId))
            {
                // new Guid throws on a malformed tenant id. The catch below logs that, like any
                // other failure in this block.
                var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
                if (tenant != null && tenant.HasMyShowcase)
                {
                    await _myUsersUserDataService.CreateUser(user,
                                                             userId,
                                                             user.OrganisationId.ToString(),
                                                             user.Email,
                                                             user.Email,
                                                             tenantId,
                                                             sendMyshowcaseVerification,
                                                             tenant.MyShowcaseUrl,
                                                             tenant.MyShowcaseAdminUrl,
                                                             creatorUserId);
                }
            }
            
            
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"{ex} error creating user in myprogress");
        }

        // An empty tenant id also skips the reporting copy.
        if (!string.IsNullOrEmpty(tenantId))
        {
            try
            {
                await _repoReportingDataService.CreateUser(user, tenantId);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"{ex} error creating user in reporting database");
            }
        }
        // GetUserById parses tenantId as a Guid, so this final read needs a valid tenant id even
        // though the steps above tolerate an empty one.
        return await GetUserById(tenantId, userId);
    }


    /// <summary>
    /// Follows CreateUser but uses the no-hierarchy provider for the insert and the final read. The
    /// tenant lookup is not guarded by an empty check, though it sits inside the try. The reporting
    /// call is not wrapped, so its exception reaches the caller after the row has been created.
    /// </summary>
    public async Task<User> CreateUserNoHierarchy(User user, string authToken, string tenantId, bool sendVerification, bool sendMyshowcaseVerification, Guid creatorUserId)
    {
        string json = JsonSerializer.Serialize(user, _jsonSerializerOptions);

        var userId = await _noHierachyConnectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(UserCreateSP, new SqlParameter("user", json));
        user.UserId = userId;
        if (sendVerification)
        {
            await SendVerification(userId, authToken, tenantId, json);
        }
        
        try
        {
            await _myprogressUserDataService.CreateUser(user, userId, user.ExternalIdentifier, user.OrganisationId, user.Email, user.Email, tenantId);

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase)
            {
                await _myUsersUserDataService.CreateUser(user,
                    userId,
                    user.OrganisationId.ToString(),
                    user.Email,
                    user.Email,
                    tenantId,
                    sendMyshowcaseVerification,
                    tenant.MyShowcaseUrl,
                    tenant.MyShowcaseAdminUrl,
                    creatorUserId);
            }
        }
        catch (Exception ex)
        {
            _logger.Log(LogLevel.Error, $"{ex} error creating user in myprogress");
        }

        if (!string.IsNullOrEmpty(tenantId))
        {
            await _repoReportingDataService.CreateUser(user, tenantId);
        }

        return await GetUserByIdNonHierarchy(tenantId, userId);
    }
    /// <summary>
    /// Does nothing when tenantId is empty. When no JSON is supplied, the user is read back through
    /// GetUserById and serialized. The request is sent only when the tenant exists, has a
    /// PrimaryUrl, and an auth token was given, and otherwise it is skipped without error.
    /// </summary>
    public async Task SendVerification(Guid userId, string authToken, string tenantId, string json = "")
    {
        if (!string.IsNullOrEmpty(tenantId))
        {
            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            var mpUrl = tenant?.PrimaryUrl;

            if (string.IsNullOrEmpty(json))
            {
                var newUser = await GetUserById(tenantId, userId);
                json = JsonSerializer.Serialize(newUser, _jsonSerializerOptions);
            }
            if (!string.IsNullOrEmpty(mpUrl) && !string.IsNullOrEmpty(authToken))
            {
                await _dataClient.SendAsync(mpUrl, "/api/epadadmin/verification", authToken, json);
            }
        }
    }

    /// <summary>
    /// The row is deleted first. The progress, showcase and reporting deletes share one try whose
    /// catch discards the exception, so the first failure silently skips the steps after it. For
    /// example, a progress failure also leaves the reporting copy in place.
    /// </summary>
    public async Task DeleteUser(Guid id, string tenantId, string deleter)
    {
        await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserDeleteSP, new SqlParameter("userId", id));
        try
        {
           await _myprogressUserDataService.DeleteUser(id, tenantId);

            var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase)
            {
                await _myUsersUserDataService.DeleteUser(id, tenantId, deleter);
            }
            await _repoReportingDataService.DeleteUser(id, tenantId);
        }
        catch { }
    }

    /// <summary>
    /// tenantId must be a Guid string. Both the tenant and the user id must match.
    /// </summary>
    public async Task<User> GetUserById(string tenantId, Guid id)
    {
        return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter("tenantId", new Guid(tenantId)), new SqlParameter("userId", id));
    }

    /// <summary>
    /// Same query as GetUserById, run through the no-hierarchy provider.
    /// </summary>
    public async Task<User> GetUserByIdNonHierarchy(string tenantId, Guid id)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(GetUserByIdSQL, new SqlParameter("tenantId", new Guid(tenantId)), new SqlParameter("userId", id));
    }


    /// <summary>
    /// includeArchived is sent as a bit that the query tests against 1.
    /// </summary>
    public async Task<List<UserRecord>> GetUsersForBulkExport(Guid organisationId, bool includeArchived)
    {
        return await _connectionProvider.ExecuteListQueryAsync<UserRecord>(GetUsersForBulkExportSQL,
                                                                     new SqlParameter("organisationId", organisationId),
                                                                     new SqlParameter("includeArchived", includeArchived),
                                                                     commandTimeout: 120); // these can be slow so I bumped up the timeout 

    }

    /// <summary>
    /// The email is sent typed as varchar(254) instead of the nvarchar that a plain string
    /// parameter would default to.
    /// </summary>
    public async Task<User> GetUserByEmail(string tenantId, string email)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(GetUserByEmailSQL, new SqlParameter("tenantId", new Guid(tenantId)), new SqlParameter("email", SqlDbType.VarChar, 254) { Value = email });
    }

    public async Task<User> GetSimpleUserByEmail(string tenantId, string email)
    {
        return await _noHierachyConnectionProvider.ExecuteQueryAsync<User>(GetSimpleUserByEmailSQL, new SqlParameter("tenantId", new Guid(tenantId)), new SqlParameter("email", SqlDbType.VarChar, 254) { Value = email });
    }

    public Task GetUserByIdToStream(Guid id, Stream stream)
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// A failure of the main database update is logged and rethrown before any mirror runs. Each
    /// mirror and the reporting update are wrapped separately, so one failing mirror does not stop
    /// the others; the method returns the row as it now reads from the main database.
    /// </summary>
    public async Task<User> UpdateUser(Guid id, User user, string tenantId, Guid originalOrganisationId)
    {
        // Serialized once. The incoming user object, not this JSON, is what the progress and
        // reporting copies receive.
        string json = JsonSerializer.Serialize(user, _jsonSerializerOptions);

        try
        {
            // This failure is logged and rethrown, so no copy runs for an update that did not
            // reach the main database.
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP,
                                                                    new SqlParameter("userId", id),
                                                                    new SqlParameter("user", json));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating user");
            throw;
        }

        try
        {
            try
            {
                // The progress service also receives the organisation the user had before this
                // update.
                await _myprogressUserDataService.UpdateUser(user, id, user.OrganisationId, tenantId, originalOrganisationId);
            }
            catch (Exception ex1)
            {
                _logger.LogError(ex1, "Error updating user in myprogress");
            }

            try
            {
                Tenant tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
                if (tenant != null && tenant.HasMyShowcase)
                {
                    // The showcase copy is built from the row as re-read after the update
                    // procedure, not from the incoming object.
                    var updatedUser = await GetUserById(tenantId, id);
                    await _myUsersUserDataService.UpdateUser(updatedUser,
                                                             id,
                                                             user.OrganisationId.ToString(),
                                                             tenantId,
                                                             id);
                }
            }
            catch (Exception ex1)
            {
                _logger.LogError(ex1, "Error updating user in myprogress");
            }
           
        }
        catch (Exception ex)
        {
            
        }

        // An empty tenant id skips the reporting copy. The final read still parses tenantId as a
        // Guid.
        if (!string.IsNullOrEmpty(tenantId))
        {
            try
            {
                await _repoReportingDataService.UpdateUser(id, user, tenantId);
            }
            catch (Exception ex)
            {
                _logger.Log(LogLevel.Error, $"{ex} error updating user in reporting database");
            }
        }
        
        return await GetUserById(tenantId, id);
    }

    /// <summary>
    /// The bulk procedure returns the new ids, which are then re-read in one query. The returned
    /// list follows the query's row order, not the input order. No verification is sent and no copy
    /// is made for these users.
    /// </summary>
    public async Task<List<User>> CreateUserBulk(List<User> users)
    {
        var json = JsonSerializer.Serialize(users, _jsonSerializerOptions);
        var ids = await _connectionProvider.ExecuteListScalarQueryStoredProcedureAsync<Guid>(UserCreateBulkSP, new SqlParameter("users", json));
        return await GetUsersByIds(ids);
    }

    /// <summary>
    /// An empty id list gives an empty table parameter, so the join returns no rows.
    /// </summary>
    public async Task<List<User>> GetUsersByIds(List<Guid> userIds)
    {
        return await _connectionProvider.ExecuteListQueryAsync<User>(GetUsersByIdsSQL,
                                                               Sql.GuidIdListParameter("ids", userIds));
    }

    public Task<User> GetUserBySearchProperties(string emailAddress, string uniqueIdentifier, string firstName, string lastName)
    {
        throw new System.NotImplementedException();
    }

    /// <summary>
    /// A missing row comes back as a null scalar, which ?? turns into false.
    /// </summary>
    public async Task<bool> EmailExists(string email)
    {
        return await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsEmail, new SqlParameter("email", email)) ?? false;
    }

    /// <summary>
    /// Returns null when no user matches through Email, ExternalIdentifier or SSOIdentifier.
    /// </summary>
    public async Task<Guid?> GetUserIdByIdentifier(string userIdentifier)
    {
        return await _noHierachyConnectionProvider.ExecuteScalarAsync<Guid?>(GetUserIdByIdentifierSQL, new SqlParameter("userIdentifier", userIdentifier));

        
    }

    /// <summary>
    /// Unlike UpdateUser, the main update and the reporting call are not wrapped, so their
    /// exceptions reach the caller. The progress and showcase copies share one try, and the
    /// showcase gets the incoming user rather than a re-read row. The final read goes through
    /// _connectionProvider, not the no-hierarchy provider.
    /// </summary>
    public async Task<User> UpdateUserNonHierarchy(Guid id, User user, string tenantId, Guid originalOrganisationId)
    {
        string json = JsonSerializer.Serialize(user, _jsonSerializerOptions);

        await _noHierachyConnectionProvider.ExecuteNonQueryStoredProcedureAsync(UserUpdateSP,
            new SqlParameter("userId", id),
            new SqlParameter("user", json));

        try
        {
            await _myprogressUserDataService.UpdateUser(user, id, user.OrganisationId, tenantId, originalOrganisationId);

            Tenant tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
            if (tenant != null && tenant.HasMyShowcase)
            {
                await _myUsersUserDataService.UpdateUser(user, id, user.OrganisationId.ToString(), tenantId, id);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating user in myprogress");
        }

        if (!string.IsNullOrEmpty(tenantId))
        {
            await _repoReportingDataService.UpdateUser(id, user, tenantId);
        }

        return await GetUserById(tenantId, id);
    }

    /// <summary>
    /// topLevelOrgId is passed as the tenant filter. Any exception is swallowed and null is
    /// returned in place of a list.
    /// </summary>
    public async Task<List<UserApiModel>> GetAllUsers(string topLevelOrgId, int pageNumber, int pageSize)
    {
        try
        {
            return await _connectionProvider.ExecuteListQueryAsync<UserApiModel>(GetAllUsersPaginatedSQL, new SqlParameter("tenantId", topLevelOrgId), new SqlParameter("pageNumber", pageNumber), new SqlParameter("pageSize", pageSize));
        }
        catch (Exception ex)
        {
            return null;
        }
    }

    /// <summary>
    /// Each external-authentication row for the user comes back as its own model, and
    /// SetUserExternalAuthentications merges them.
    /// </summary>
    public async Task<UserApiModel> GetUserByIdForExternal(Guid userId, string topLevelOrgId)
    {

        var UserModels = await _connectionProvider.ExecuteListQueryAsync<UserExternalAuthenticationApiModel>(GetUserModelByUserIdSql, 
            new SqlParameter("tenantId", topLevelOrgId), 
            new SqlParameter("userId", userId));
        return await SetUserExternalAuthentications(UserModels);
    }

    /// <summary>
    /// Same merge as GetUserByIdForExternal, with the match made on ExternalIdentifier.
    /// </summary>
    public async Task< UserApiModel> GetUserByUserId3ForExternal(string userId3, string topLevelOrgId)
    {
        var UserModels = await _connectionProvider.ExecuteListQueryAsync<UserExternalAuthenticationApiModel>(GetUserModelByUserId3Sql,
            new SqlParameter("tenantId", topLevelOrgId),
            new SqlParameter("userId3", userId3));
        return await SetUserExternalAuthentications(UserModels);
    }

    /// <summary>
    /// Returns null for a null or empty row list. Otherwise the user fields are copied from one
    /// chosen row, and every row with a TechnicalProfileId becomes one external authentication.
    /// </summary>
    private async Task<UserApiModel> SetUserExternalAuthentications(List<UserExternalAuthenticationApiModel> externalAuthenticationApiModels)
    {
        if(externalAuthenticationApiModels == null || !externalAuthenticationApiModels.Any())
        {
            return null;
        }

        var model = new UserApiModel();
        
        if (externalAuthenticationApiModels != null && externalAuthenticationApiModels.Any())
        {
            // Descending Name order with the default string comparer puts null names last. For
            // example, rows named "B", null and "A" pick the "B" row, so a row with a non-default
            // profile name is preferred.
            var user = externalAuthenticationApiModels.OrderByDescending(ea => ea.Name).FirstOrDefault();
            if (user != null)
            {
                model.UserId = user.UserId;
                model.UserId1 = user.UserId1;
                model.UserId2 = user.UserId2;
                model.UserId3 = user.UserId3;
                model.UserProfileId = user.UserProfileId;
                model.FirstName = user.FirstName;
                model.LastName = user.LastName;
                model.PrimaryEmail = user.PrimaryEmail;
                model.UserStatus = user.UserStatus;
                model.UserStatusReason = user.UserStatusReason;
                // Rows whose TechnicalProfileId is null or empty are dropped. DistinctBy keeps the
                // first row per TechnicalProfileId, and each entry's SSOIdentifier comes from that
                // row's UserId1.
                var externalAuthentications = externalAuthenticationApiModels.Where(uea => !string.IsNullOrEmpty(uea.TechnicalProfileId)).Select(u => new UserExternalAuthentication()
                {
                    SSOIdentifier = u.UserId1,
                    Name = u.Name,
                    LoginCount = u.LoginCount,
                    LastLogin = u.LastLogin,
                    TechnicalProfileId = u.TechnicalProfileId
                }).DistinctBy(uea => uea.TechnicalProfileId).ToList();
                model.ExternalAuthentications = externalAuthentications;
            }
        }
        return model;
    }

    /// <summary>
    /// GroupBy keeps the first row per reference, so when a reference matches several users only
    /// one id survives and ToDictionary sees no duplicate key. Keys are the stored column text that
    /// the SQL CASE returned, and the dictionary compares them with the default case-sensitive
    /// comparer.
    /// </summary>
    public async Task<Dictionary<string, Guid>> GetUserIdsByIdentifiers(List<string> references)
    {
        return (await _connectionProvider.ExecuteListQueryAsync<ReferenceResult>(GetUserIdByIdentifiersSQL,
            Sql.StringListParameter("references", references)))
            .GroupBy(r => r.Reference).Select(g => g.First())
            .ToDictionary(o => o.Reference, o => o.Id);
    }

    public async Task<Dictionary<string, User>> GetUsersByIdentifiers(List<string> references)
    {
        return (await _connectionProvider.ExecuteListQueryAsync<UserReferenceResult>(
                GetUserByIdentifiersSQL,
                Sql.StringListParameter("references", references)
            ))
            .GroupBy(r => r.UserReference)
            .Select(g => g.First())
            .ToDictionary(
                o => o.UserReference,
                o => o.UserData,
                StringComparer.OrdinalIgnoreCase // Ensures case-insensitive comparison
            );
    }

    /// <summary>
    /// Runs through the no-hierarchy provider, and the hierarchy is passed as text. UNION has
    /// already removed repeated pairs, and GroupBy then keeps one id when a reference matches
    /// several users outside the hierarchy.
    /// </summary>
    public async Task<Dictionary<string, Guid>> GetUsersOutsideHierarchyByIdentifiers(List<string> references, string organisationHierarchy)
    {
        return (await _noHierachyConnectionProvider.ExecuteListQueryAsync<ReferenceResult>(GetUsersOutsideHierarchyByIdentifiersSQL,
            Sql.StringListParameter("references", references),
            new SqlParameter("organisationHierarchy", organisationHierarchy)))
            .GroupBy(r => r.Reference).Select(g => g.First())
            .ToDictionary(o => o.Reference, o => o.Id);
    }

    /// <summary>
    /// Returns the ids of users in the organisation and in every organisation below it.
    /// </summary>
    public async Task<List<Guid>> GetAllUserIdsInOrg(Guid organisationId)
    {
        try
        {
            var userIds = _connectionProvider.ExecuteListScalarQuery<Guid>(GetAllUserIdsInOrgSQL, new SqlParameter("organisationId", organisationId));
            return userIds;
        }
        catch (Exception ex)
        {
            throw;
        }
    }
    /// <summary>
    /// Returns the user matched on the Email or ExternalIdentifier values
    /// </summary>
    public async Task<User> GetUserByIdentifier(string userIdentifier)
    {
        // Runs through _connectionProvider, and TOP 1 decides among several matches.
        return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByIdentifierSQL, new SqlParameter("userIdentifier", userIdentifier));
    }
    /// <summary>
    /// Returns the user matched on the SSOIdentifier 
    /// </summary>
    public async Task<User> GetUserByExternalAuthenticationProperty(string userIdentifier)
    {
        return await _connectionProvider.ExecuteQueryAsync<User>(GetUserByExternalAuthenticationPropertySQL, new SqlParameter("userIdentifier", userIdentifier));
    }

    /// <summary>
    /// Email and ExternalIdentifier are tried before SSOIdentifier. So when a value is one user's
    /// email and another user's SSO identifier, the email owner is returned. The SSO lookup runs
    /// only when the first query returns null.
    /// </summary>
    public async Task<User> GetUserByAnyIdentifier(string userIdentifier)
    {
        var user = await GetUserByIdentifier(userIdentifier);
        if (user == null)
        {
            user = await GetUserByExternalAuthenticationProperty(userIdentifier);
        }
        return user;
    }
}
