/*
 * Reads and writes groups in the database and passes each change on to progress, users and
 * reporting data services. Reads run fixed SQL, mostly shaped with FOR JSON, through one of two
 * connection providers and map the JSON onto group models. Lists of identifiers are sent either as
 * a string-list table parameter or, for member lookups, as numbered parameters spliced into the
 * query text in batches. Writes serialise the group to JSON for a stored procedure and then call
 * the downstream services in the order progress, users, reporting. Most of those downstream calls
 * sit in empty catch blocks, so the local write stands even when a sync fails.
 */
using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;

using Microsoft.Extensions.Logging;

using System.Text;



namespace Administration.Data.Services
{
    /// <summary>
    /// Holds only injected dependencies and SQL text; no query result is cached between calls, so
    /// each method reads the current database state.
    /// </summary>
    public class GroupDataService : IGroupDataService
    {
        private readonly IConnectionProvider _connectionProvider;
        /// <summary>
        /// Second provider, used by ReferenceExists, both type-and-organisation lookups and the
        /// three NonHierarchy methods; every other query and procedure goes through
        /// _connectionProvider.
        /// </summary>
        private readonly NoHierachyRLSConnectionProvider _noHierachyConnectionProvider;

        /// <summary>
        /// Used for every group-to-JSON serialisation sent to the create and update procedures, so
        /// the property names those procedures read depend on these options.
        /// </summary>
        private readonly JsonSerializerOptions _jsonSerializerOptions;

        private readonly ILogger _logger;

        /// <summary>
        /// Each procedure takes the whole group as one JSON string parameter; create returns the
        /// new id as a scalar, while update and delete are run as non-queries.
        /// </summary>
        private const string GroupCreateSP = "sp_GroupCreate";
        private const string GroupUpdateSP = "sp_GroupUpdate";
        private const string GroupDeleteSP = "sp_GroupDelete";

        /// <summary>
        /// Downstream services told about creates, updates and deletes. The users service is called
        /// only when the tenant has HasMyShowcase set, except in CreateGroupNonHierarchy, which
        /// calls it unconditionally.
        /// </summary>
        private readonly IMyprogressUserDataService _myprogressUserDataService;
        private readonly IMyusersUserDataService _myusersUserDataService;
        private readonly IReportingDataService _repoReportingDataService;

        private readonly ITenantDataService _tenantDataService;

        private const string GetUsersInGroupsByReferencesQuery = @"
        SELECT DISTINCT
	        up.FirstName
	        ,up.LastName
	        ,u.Email as PrimaryEmail
	        ,u.UserId as SynemexUserId
	        ,u.Email as SynemexUserName
	        ,u.ExternalIdentifier as ExternalUserId
	        ,gp.Name as [Group]
	        ,COALESCE(g.systemId, g.reference) as ExternalGroupId
	        ,gu.RoleId as [Role]
	        ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        WHERE g.SystemId IN({0}) OR g.Reference IN ({0})
        FOR JSON PATH
        ";

        /// <summary>
        /// Same columns and tenant scope as the reference query but with no group filter, so it
        /// returns every membership row in the tenant.
        /// </summary>
        private const string GetUsersInTenantQuery = @"
        SELECT DISTINCT
	        up.FirstName
	        ,up.LastName
	        ,u.Email as PrimaryEmail
	        ,u.UserId as SynemexUserId
	        ,u.Email as SynemexUserName
	        ,u.ExternalIdentifier as ExternalUserId
	        ,gp.Name as [Group]
	        ,COALESCE(g.systemId, g.reference) as ExternalGroupId
	        ,gu.RoleId as [Role]
	        ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        FOR JSON PATH
        ";

        /// <summary>
        /// Same shape again, narrowed to the memberships of one user id.
        /// </summary>
        private const string GetUsersGroupsQuery = @"
        SELECT DISTINCT
            up.FirstName
            ,up.LastName
            ,u.Email as PrimaryEmail
            ,u.UserId as SynemexUserId
            ,u.Email as SynemexUserName
            ,u.ExternalIdentifier as ExternalUserId
            ,gp.Name as [Group]
            ,COALESCE(g.systemId, g.reference) as ExternalGroupId
            ,gu.RoleId as [Role]
            ,gu.DateCreated as DateJoinedGroup
        FROM [dbo].[GroupUsers] gu
        INNER JOIN [Users] u on u.UserId = gu.UserId
        INNER JOIN [UserProperties] up on up.UserId = gu.UserId
        INNER JOIN [Groups] g on g.GroupId = gu.GroupId
        INNER JOIN [GroupProperties] gp on gp.GroupId = g.GroupId
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
        WHERE u.UserId = @userId
        FOR JSON PATH
        ";

        /// <summary>
        /// WITHOUT_ARRAY_WRAPPER yields a single JSON object, matching the single Group that the
        /// callers map it to.
        /// </summary>
        private const string GetGroupByIdSQL = @"
		select * 
		from [dbo].[vw_Group_Get]
		where groupId = @GroupId
		FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
		";

        private const string GetGroupsByIdsQL = @"
		SELECT 
            g.GroupId,
            COALESCE(g.reference, g.systemid) AS Reference,
            g.systemid AS SystemId,
            JSON_QUERY(
                (
                    SELECT vg.*
                    FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
                )
            ) AS [GroupData]
        FROM [dbo].[Groups] g
        INNER JOIN @ids r
            ON g.GroupId = r.String
        INNER JOIN [vw_SimpleGroup_Get] as vg on vg.GroupId = g.GroupId and vg.TenantId = g.TenantId
        FOR JSON PATH
		";

        /// <summary>
        /// Yields one row per member of each requested group. The inner join on GroupUsers drops
        /// groups that have no members, while the left joins keep members whose role row is
        /// missing, leaving RoleReference, RoleName and RoleId null.
        /// </summary>
        private const string GetGroupsWithUsersAndRolesByIdsQL = @"
		SELECT 
            g.GroupId,
	        gu.UserId,
            COALESCE(g.reference, g.systemid) AS Reference,
            g.systemid AS SystemId,
            JSON_QUERY(
                (
                    SELECT vg.*
                    FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
                )
            ) AS [GroupData],
	        gr.Reference as RoleReference,
	        roProp.Name as RoleName,
	        gr.RoleId
        FROM [dbo].[Groups] g
        INNER JOIN @ids r
            ON g.GroupId = r.String
        INNER JOIN [vw_SimpleGroup_Get] as vg on vg.GroupId = g.GroupId and vg.TenantId = g.TenantId
        INNER JOIN [dbo].[GroupUsers] AS gu ON vg.TenantId = gu.TenantId AND gu.GroupId = vg.GroupId 
        LEFT OUTER JOIN [dbo].[Roles] AS gr ON gr.RoleId = gu.RoleId AND gr.TenantId = gu.TenantId
        LEFT OUTER JOIN [dbo].[RoleProperties] AS roProp ON roProp.RoleId = gr.RoleId AND roProp.TenantId = gu.TenantId
        FOR JSON PATH
		";

        /// <summary>
        /// Matches either identifier column; the query text has no tenant or hierarchy filter.
        /// </summary>
        private const string GetGroupIdByReference = @"
        select [GroupId]
        from [dbo].[Groups]
        where SystemId = @groupReference
        OR Reference = @groupReference
        ";

        /// <summary>
        /// If several groups in the tenant share the name, TOP 1 without ORDER BY returns one of
        /// them with no defined choice.
        /// </summary>
        private const string GetGroupByNameSQL = @"
		SELECT TOP 1 g.*
        FROM [dbo].[GroupProperties] gp
        INNER JOIN [dbo].[vw_SimpleGroup_Get] g ON gp.TenantId = g.TenantId AND gp.GroupId = g.GroupId
        WHERE gp.Name = @groupName
        AND gp.TenantId = @tenantId
        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER;
		";

        /// <summary>
        /// GroupId1 prefers SystemId over Reference, the reverse of the fallback in
        /// GetGroupsByIdsQL; ParentReference applies the same preference to the owning
        /// organisation. Several rows can match one reference, and
        /// GetGroupByReferenceInHierarchyAsync keeps only the first.
        /// </summary>
        private const string GetGroupByReferenceInHierarchy = @"
        SELECT 
	        gpList.GroupId
	        ,COALESCE(gpList.SystemId, gpList.Reference) as GroupId1
	        ,gpList.Reference
	        ,gpList.Name as GroupName
	        ,gpList.GroupTypeName as GroupType
	        ,gpList.StartDate
	        ,gpList.EndDate
	        ,gpList.OrganisationId as ParentId
	        ,COALESCE(o.SystemId, o.Reference) as ParentReference
	        ,'' as SubgroupType
        FROM [dbo].[GroupsListing] gpList
        INNER JOIN Organisations o on o.OrganisationId = gpList.OrganisationId
        WHERE gpList.TenantId = @tenantId
            AND (gpList.SystemId = @groupReference
                OR gpList.Reference = @groupReference)
        FOR JSON PATH
        ";

        /// <summary>
        /// The first branch finds groups where the membership row carries the role; the second lets
        /// memberships with no role of their own fall back to the user's role in Users. Example: a
        /// user with Users.RoleId R and memberships in A (role R), B (null) and C (role S) yields A
        /// and B for roleId R, and only C for roleId S.
        /// </summary>
        private const string GetGroupIdsByUserId = @"
        select [GroupId]
        from [dbo].[GroupUsers]
        where UserId = @UserId AND RoleId = @RoleId
        union all
        select gu.[GroupId]
        from [dbo].[GroupUsers] as gu
        inner join [dbo].[Users] as u on u.UserId = @UserId and u.TenantId = gu.TenantId
        where gu.UserId = @UserId AND gu.RoleId is null and u.RoleId = @RoleId
        ";

        /// <summary>
        /// Same role rule as GetGroupIdsByUserId, but returns every user who shares one of those
        /// groups, the given user included. DISTINCT works within each branch only, and UNION ALL
        /// keeps an id that both branches return.
        /// </summary>
        private const string GetUserIdsByUserId = @"
        select distinct gu2.[UserId]
        from [dbo].[GroupUsers] as gu1
        inner join [dbo].[GroupUsers] as gu2 on gu1.TenantId = gu2.TenantId and gu1.GroupId = gu2.GroupId
        where gu1.UserId = @UserId and gu1.RoleId = @RoleId
        union all
        select distinct gu2.[UserId]
        from [dbo].[GroupUsers] as gu1
        inner join [dbo].[GroupUsers] as gu2 on gu1.TenantId = gu2.TenantId and gu1.GroupId = gu2.GroupId
        inner join [dbo].[Users] as u on u.UserId = @UserId and u.TenantId = gu1.TenantId
        where gu1.UserId = @UserId and gu1.RoleId is null and u.RoleId = @RoleId
        ";
        /// <summary>
        /// Returns a JSON array for the whole tenant, which GetGroupsByTenantId maps straight to a
        /// list.
        /// </summary>
        private const string GetGroupsByTenantIdSQL = @"
        SELECT * 
        FROM [dbo].[vw_Group_Get]
        WHERE TenantId = @TenantId
        FOR JSON PATH
        ";

        /// <summary>
        /// Pages are numbered from 1: page 3 with size 25 skips (3-1)*25 = 50 rows and returns rows
        /// 51 to 75 in name order.
        /// </summary>
        private const string GetGroupsByTenantIdPaginatedSQL = @"
        SELECT 
			gpList.GroupId
			,COALESCE(gpList.SystemId, gpList.Reference) as GroupId1
	        ,gpList.Reference
			,gpList.Name as GroupName
			,gpList.GroupTypeName as GroupType
			,gpList.StartDate
			,gpList.EndDate
			,gpList.OrganisationId as ParentId
			,COALESCE(o.SystemId, o.Reference) as ParentReference
			,'' as SubgroupType
        FROM [dbo].[GroupsListing] gpList
		INNER JOIN Organisations o on o.OrganisationId = gpList.OrganisationId
        WHERE gpList.TenantId = @tenantid
        ORDER BY Name
        OFFSET (@pageNumber-1)*@pageSize ROWS
        FETCH NEXT @pageSize ROWS ONLY
        FOR JSON PATH
";

        /// <summary>
        /// The count is taken before the delete because deleted rows can no longer be counted; it
        /// counts distinct group and user pairs. The organisation join keeps only groups of the
        /// tenant whose hierarchy value lies at or below their own organisation's. The count comes
        /// back as one text value for the caller to read as an int.
        /// </summary>
        private const string RemoveAllUsersFromGroupSQL = @"
        DECLARE @deleteCount int = 0;
        SET @deleteCount = 
	        (
		        SELECT COUNT(*) FROM
		        (
			        SELECT DISTINCT gu.[GroupId],gu.[UserId]
			        FROM [dbo].[GroupUsers] gu
			        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
                        AND (g.SystemId = @groupReference 
                        OR g.Reference = @groupReference)
			        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
                        AND o.TenantId = @tenantId
		                AND o.OrganisationId = g.OrganisationId 
                        AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
		        ) as countQuery
	        )

        DELETE gu
	    FROM [dbo].[GroupUsers] gu
		INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
            AND (g.SystemId = @groupReference 
            OR g.Reference = @groupReference)
		INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
            AND o.TenantId = @tenantId
		    AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1

        SELECT CAST(@deleteCount as varchar)
        ";

        private const string RemoveUserFromGroupByUserId3SQL = @"
        DECLARE @deleteCount int = 0;
        SET @deleteCount = 
            (
                SELECT COUNT(*) FROM
                (
	                SELECT DISTINCT gu.[GroupId], gu.[UserId]
			        FROM [dbo].[GroupUsers] gu
			        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
				        AND (g.SystemId = @groupReference OR g.Reference = @groupReference)
			        INNER JOIN dbo.[Users] u on u.UserId = gu.UserId 
				        AND u.ExternalIdentifier = @userId3
			        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
                        AND o.TenantId = @tenantId 
                        AND o.OrganisationId = g.OrganisationId 
                        AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
                ) as countQuery
            )

        DELETE gu
        FROM [dbo].[GroupUsers] gu
        INNER JOIN dbo.[Groups] g on g.GroupId = gu.GroupId 
			AND (g.SystemId = @groupReference OR g.Reference = @groupReference)
        INNER JOIN dbo.[Users] u on u.UserId = gu.UserId 
	        AND u.ExternalIdentifier = @userId3
        INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId 
            AND o.TenantId = @tenantId 
            AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1

        SELECT CAST(@deleteCount as varchar)
        ";

        private const string RemoveGroupByReferenceSQL = @"
        DELETE g
        FROM [dbo].[Groups] g
	    INNER JOIN [dbo].[Organisations] as o on g.TenantId = @tenantId AND o.TenantId = @tenantId
		    AND o.OrganisationId = g.OrganisationId 
            AND g.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1
	    WHERE g.SystemId = @groupReference 
            OR g.Reference = @groupReference
        ";

        /// <summary>
        /// Full-view lookup by organisation, group type and tenant, returned as a JSON array.
        /// </summary>
        private const string GetGroupByTypeAndOrganisationSQL = @"
        select * 
        from [dbo].[vw_Group_Get]
        where organisationid = @organisationId AND groupTypeId = @groupTypeId AND tenantId=@tenantId
        FOR JSON PATH
        ";

        /// <summary>
        /// Same filter over the simple view, which GetSimpleGroupByTypeAndOrganisation maps to the
        /// same Group model.
        /// </summary>
        private const string GetSimpleGroupByTypeAndOrganisationSQL = @"
         select * 
from [dbo].[vw_SimpleGroup_Get]
where organisationid = @organisationId AND groupTypeId = @groupTypeId AND tenantId=@tenantId
FOR JSON PATH
        ";

        private const string GetGroupsForBulkExportSQL = @"
        SELECT vwGRg.*
        FROM [dbo].[vw_GroupRecord_Get] AS vwGRg
        INNER JOIN [dbo].[Organisations] AS o 
            ON vwGRg.[OrganisationHierarchy].IsDescendantOf(o.[OrganisationHierarchy]) = 1 
        WHERE o.OrganisationId = @organisationId
            AND (@includeArchived = 1 OR vwGRg.Archived = 0)
        FOR JSON PATH";

        /// <summary>
        /// Matches SystemId only, unlike GetGroupsByReferencesSQL, which also accepts Reference.
        /// </summary>
        private const string GetGroupIdsByReferencesQuery = @"
        SELECT SystemId AS GroupReference, GroupId AS Id
        FROM [dbo].[Groups] o
          INNER JOIN @References r
            ON o.SystemId = r.String
        FOR JSON PATH;
        ";

        /// <summary>
        /// A row matches on SystemId or Reference, but the key returned is always SystemId, so a
        /// caller that looks up a Reference value in the result will not find it under that key.
        /// </summary>
        private const string GetGroupsByReferencesSQL = @"
          		SELECT g.SystemId AS GroupReference,
                JSON_QUERY(
                    (
                        SELECT vg.*
                        FOR JSON PATH, WITHOUT_ARRAY_WRAPPER
                    )
                ) AS [GroupData]
            FROM [dbo].[Groups] g
            INNER JOIN @References r
                ON g.SystemId = r.String OR g.Reference = r.String
            INNER JOIN [vw_SimpleGroup_Get] as vg on vg.GroupId = g.GroupId and vg.TenantId = g.TenantId
            FOR JSON PATH
        ";

        /// <summary>
        /// Has no tenant filter and no DISTINCT; one view row comes back for each membership of the
        /// user.
        /// </summary>
        private const string GetGroupsByUserId = @"
            SELECT g.*
            FROM [dbo].[vw_SimpleGroup_Get] AS g
            INNER JOIN [dbo].[GroupUsers] AS gu ON g.GroupId = gu.GroupId
            WHERE gu.UserId = @UserId
	        FOR JSON PATH;
        ";
        private const string GetExistsReference = @"
select top 1 cast(1 as bit) as [exists]
from [dbo].[Groups]
where [Reference] = @GroupReference
";
        /// <summary>
        /// Stores the dependencies only; nothing is queried at construction.
        /// </summary>
        public GroupDataService(
            IConnectionProvider connectionProvider, 
            NoHierachyRLSConnectionProvider noHierachyConnectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<GroupDataService> log,
            IMyprogressUserDataService myprogressUserDataService,
            IReportingDataService reportingDataService,
            IMyusersUserDataService myusersUserDataService,
            ITenantDataService tenantDataService)
        {
            _connectionProvider = connectionProvider;
            _noHierachyConnectionProvider = noHierachyConnectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;

            _myprogressUserDataService = myprogressUserDataService;
            _repoReportingDataService = reportingDataService;
            _myusersUserDataService = myusersUserDataService;

            _tenantDataService = tenantDataService;
        }


        /// <summary>
        /// Returns the GroupId for a value held in either SystemId or Reference, with no tenant
        /// scope in the query.
        /// </summary>
        public async Task<Guid?> GetGroupIdByReferenceAsync(string reference)
        {
            return await _connectionProvider.ExecuteScalarAsync<Guid?>(GetGroupIdByReference,
                new SqlParameter("groupReference", reference));
        }

public async Task<GroupApiModel> GetGroupByReferenceInHierarchyAsync(string reference, string topLevelOrgId)
{
    try
    {
        return (await _connectionProvider.ExecuteListQueryAsync<GroupApiModel>(GetGroupByReferenceInHierarchy,
            new SqlParameter("groupReference", reference),
            new SqlParameter("tenantId", topLevelOrgId))).FirstOrDefault();
    }
    catch (Exception e)
    {
        throw e;
    }
}



        /// <summary>
        /// Passes the page values through unchanged; the query does the offset arithmetic, so
        /// pageNumber is expected to start at 1.
        /// </summary>
        public async Task<List<GroupApiModel>> GetGroupsByTenantIdPaginated(string tenantId, int pageNumber, int pageSize) {
            return await _connectionProvider.ExecuteListQueryAsync<GroupApiModel>(GetGroupsByTenantIdPaginatedSQL,
                new SqlParameter("tenantId", tenantId),
               new SqlParameter("pageNumber", pageNumber),
               new SqlParameter("pageSize", pageSize));
        }
        /// <summary>
        /// Each input reference joins on its own, so naming one group by both its SystemId and its
        /// Reference gives two rows with the same SystemId key, and ToDictionary then throws.
        /// </summary>
        public async Task<Dictionary<string, Group>> GetGroupsByReferencesAsync(List<string> references)
        {
            var groupReferences = await _connectionProvider
                        .ExecuteListQueryAsync<GroupReferenceResult>(GetGroupsByReferencesSQL,
                            Sql.StringListParameter("references", references));

            return groupReferences.ToDictionary(o => o.GroupReference, o => o.GroupData);

        }

        /// <summary>
        /// An unmatched reference is simply absent from the returned dictionary rather than mapped
        /// to an empty Guid.
        /// </summary>
        public async Task<Dictionary<string, Guid>> GetGroupIdsByReferencesAsync(List<string> references)
        {
            var groupReferences = await _connectionProvider
                        .ExecuteListQueryAsync<ReferenceResult>(GetGroupIdsByReferencesQuery,
                            Sql.StringListParameter("references", references));

            return groupReferences.ToDictionary(o => o.Reference, o => o.Id);
        }


        public async Task<Group> GetGroupById(Guid id)
        {
            // Users of a found group is never left null, so callers can loop over members without
            // a check; an unknown id gives null.
            var group = await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByIdSQL, new SqlParameter("groupId", id));
            if (group is not null && group.Users == null)
            {
                group.Users = new();
            }
            return group;
        }
        /// <summary>
        /// A null list from the provider becomes an empty one, and every group gets a non-null
        /// Users list, so callers can iterate both without checks.
        /// </summary>
        public async Task<List<Group>> GetGroupsByIdsAsync(List<string> ids)
        {
            var result = await _connectionProvider.ExecuteListQueryAsync<Group>(
                GetGroupsByIdsQL,
                Sql.StringListParameter("ids", ids));

            if (result != null)
            {
                foreach (var group in result)
                {
                    if (group.Users == null)
                    {
                        group.Users = new();
                    }
                }
                return result;
            }

            return new List<Group>();
        }

        /// <summary>
        /// Same null handling as GetGroupsByIdsAsync; the rows are per member, so a group id
        /// repeats once for each of its users.
        /// </summary>
        public async Task<List<GroupWithUsersAndRoles>> GetGroupsWithUsersAndRolesByIdsAsync(List<string> ids)
        {
            var result = await _connectionProvider.ExecuteListQueryAsync<GroupWithUsersAndRoles>(
                GetGroupsWithUsersAndRolesByIdsQL,
                Sql.StringListParameter("ids", ids));

            if (result != null)
            {
                foreach (var group in result)
                {
                    if (group.Users == null)
                    {
                        group.Users = new();
                    }
                }
                return result;
            }

            return new List<GroupWithUsersAndRoles>();
        }


        /// <summary>
        /// Same Users normalisation as GetGroupById; null when no group in the tenant has that
        /// name.
        /// </summary>
        public async Task<Group> GetGroupByName(string groupName, Guid tenantId)
        {
            var group = await _connectionProvider.ExecuteQueryAsync<Group>(GetGroupByNameSQL,
                new SqlParameter("groupName", groupName),
            new SqlParameter("tenantId", tenantId)
            );
            if (group is not null && group.Users == null)
            {
                group.Users = new();
            }
            return group;
        }

        /// <summary>
        /// Unlike the single-group reads, this leaves Users on each group as mapped, possibly null.
        /// </summary>
        public async Task<List<Group>> GetGroupsByTenantId(Guid tenantId)
        {
            return await _connectionProvider.ExecuteQueryAsync<List<Group>>(GetGroupsByTenantIdSQL,
            new SqlParameter("tenantId", tenantId));
        }
        /// <summary>
        /// Writes the group, then syncs progress and users, then reporting, and returns the stored
        /// version rather than the caller's object.
        /// </summary>
        public async Task<Group> UpdateGroup(Guid id, Group group, string tenantId, string userId)
        {
            var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP,
               new SqlParameter("groupId", id),
               new SqlParameter("group", json)
               );
            // The reload happens before the syncs so that downstream services receive the stored
            // group with a non-null Users list.
            group = await GetGroupById(id);
            // Progress update, tenant lookup and users update share one try, so a failure in any
            // of them skips the rest of the block, and the error is swallowed.
            try
            {
                await _myprogressUserDataService.UpdateGroup(id, group.OrganisationId, group, tenantId);
                var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
                if (tenant != null && tenant.HasMyShowcase)
                {
                    // Each member's Groups is filled with all of that user's groups before the
                    // users service is called, so that service receives full membership lists
                    // rather than just this group.
                    foreach (var user in group.Users)
                    {
                        user.Groups = await GetGroupsForUserId(user.UserId);
                    }
                    await _myusersUserDataService.UpdateGroup(id, group.OrganisationId, userId, group, tenantId);
                }
            }
            catch { }
            // This reporting call sits outside any try: with a non-empty tenantId its exceptions
            // reach the caller after the database update has already been made.
            if (!string.IsNullOrEmpty(tenantId))
            {
                await _repoReportingDataService.UpdateGroup(id, group, tenantId);
            }
            return group;
        }

        /// <summary>
        /// Inserts the group, reloads it by the id the procedure returns, then syncs progress,
        /// users and reporting with the stored version.
        /// </summary>
        public async Task<Group> CreateGroup(Group group, string tenantId, string userId)
        {
            var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);
            
            var groupId = await _connectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(GroupCreateSP,
                new SqlParameter("group", json));
                // tenantId must parse as a Guid; this lookup runs after the insert and outside the
                // try blocks, so a parse failure reaches the caller although the group row already
                // exists.
                var tenant  = await _tenantDataService.GetTenant(new Guid(tenantId));
            group = await GetGroupById(groupId);
            // Progress and users share one try, so a progress failure also skips the users sync;
            // both failures are swallowed.
            try
            {
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
                if (tenant != null && tenant.HasMyShowcase)
                {
                    foreach(var user in group.Users)
                    {
                        user.Groups = await GetGroupsForUserId(user.UserId);
                    }
                    await _myusersUserDataService.CreateGroup(groupId, group.OrganisationId, userId, group, tenantId);
                }
            }
            catch { }
            // Reporting has its own try, so it still runs when the earlier syncs failed.
            try
            {
                await _repoReportingDataService.CreateGroup(group, tenantId);
            } catch { }
            return group;
        }

        /// <summary>
        /// Reads through the simple view; Users on the returned groups is left as mapped, and the
        /// query has no tenant filter.
        /// </summary>
        public async Task<List<Group>> GetGroupsForUserId(Guid userId) {
             return await _connectionProvider.ExecuteListQueryAsync<Group>(GetGroupsByUserId, 
                new SqlParameter("userId", userId));
        }

        /// <summary>
        /// The local delete happens first. Each downstream delete has its own try, so a failure in
        /// one does not skip the others, and no error reaches the caller.
        /// </summary>
        public async Task DeleteGroup(Guid id, string tenantId)
        {
            await _connectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupDeleteSP, new SqlParameter("groupId", id));
            try
            {
                await _myprogressUserDataService.DeleteOrganisationGroup(id, tenantId);
            }
            catch { }
            try
            {
                var tenant = await _tenantDataService.GetTenant(new Guid(tenantId));
                if (tenant != null && tenant.HasMyShowcase)
                {

                    await _myusersUserDataService.DeleteOrgOrGroup(id, tenantId);
                }
            }
            catch { }
            try
            {
                await _repoReportingDataService.DeleteGroup(id, tenantId);
            }
            catch
            {

            }

        }

        /// <summary>
        /// GetValueOrDefault maps an empty scalar, meaning no row, to false.
        /// </summary>
        public async Task<bool> ReferenceExists(string reference)
        {
            return (await _noHierachyConnectionProvider.ExecuteScalarAsync<bool?>(GetExistsReference, new SqlParameter("groupReference", reference))).GetValueOrDefault(false);
        }

        /// <summary>
        /// Goes through the second provider; the tenant, organisation and type all have to match.
        /// </summary>
        public async Task<List<Group>> GetGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId, Guid tenantId)
        {
            return await _noHierachyConnectionProvider.ExecuteListQueryAsync<Group>(GetGroupByTypeAndOrganisationSQL,
                new SqlParameter("groupTypeId", groupTypeId),
                new SqlParameter("organisationId", organisationId),
            new SqlParameter("tenantId", tenantId)
            );

        }

        public async Task<List<Group>> GetSimpleGroupByTypeAndOrganisation(Guid organisationId, Guid groupTypeId, Guid tenantId)
        {
            return await _noHierachyConnectionProvider.ExecuteListQueryAsync<Group>(GetSimpleGroupByTypeAndOrganisationSQL,
                new SqlParameter("groupTypeId", groupTypeId),
                new SqlParameter("organisationId", organisationId),
           new SqlParameter("tenantId", tenantId)
           );

        }

        /// <summary>
        /// Writes through the second provider. The progress and reporting services receive the
        /// caller's group object, not the stored one, and the users service is not called; the
        /// return value is re-read only after both syncs.
        /// </summary>
        public async Task<Group> UpdateGroupNonHierarchy(Guid id, Group group, string tenantId)
        {
            var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            await _noHierachyConnectionProvider.ExecuteNonQueryStoredProcedureAsync(GroupUpdateSP,
               new SqlParameter("groupId", id),
               new SqlParameter("group", json)
               );
            try
            {
                await _myprogressUserDataService.UpdateGroup(id, group.OrganisationId, group, tenantId);
            }
            catch { }
            // As in UpdateGroup, the reporting call is outside any try, so its exceptions reach
            // the caller once the row is already updated.
            if (!string.IsNullOrEmpty(tenantId))
            {
                await _repoReportingDataService.UpdateGroup(id, group, tenantId);
            }
            return await GetGroupByIdNonHierarchy(id);
        }

        /// <summary>
        /// Progress and users are synced with the caller's group before the reload, and the users
        /// service is called whatever the tenant's HasMyShowcase value; only reporting receives the
        /// re-read group.
        /// </summary>
        public async Task<Group> CreateGroupNonHierarchy(Group group, string tenantId, string creatorId)
        {

            var json = JsonSerializer.Serialize(group, _jsonSerializerOptions);

            var groupId = await _noHierachyConnectionProvider.ExecuteScalarStoredProcedureAsync<Guid>(GroupCreateSP,
                new SqlParameter("group", json));
            // Both syncs share one try, so a progress failure also skips the users sync, and
            // neither failure reaches the caller.
            try
            {
                await _myprogressUserDataService.CreateGroup(groupId, group.OrganisationId, group, tenantId);
                await _myusersUserDataService.CreateGroup(groupId, group.OrganisationId, creatorId, group, tenantId);
            }
            catch { }
            group = await GetGroupByIdNonHierarchy(groupId);
            try
            {
                await _repoReportingDataService.CreateGroup(group, tenantId);
            }
            catch { }
            return group;
        }

        /// <summary>
        /// Same as GetGroupById but through the second provider, with the same Users normalisation.
        /// </summary>
        public async Task<Group> GetGroupByIdNonHierarchy(Guid id)
        {
            var group = await _noHierachyConnectionProvider.ExecuteQueryAsync<Group>(GetGroupByIdSQL, new SqlParameter("groupId", id));
            if (group is not null && group.Users == null)
            {
                group.Users = new();
            }
            return group;
        }

        /// <summary>
        /// includeArchived is sent as a bit for the query's archive test; organisationId picks the
        /// root of the exported subtree.
        /// </summary>
        public async Task<List<GroupRecord>> GetGroupsForBulkExport(Guid organisationId, bool includeArchived)
        {
            return await _connectionProvider.ExecuteListQueryAsync<GroupRecord>(GetGroupsForBulkExportSQL, 
            
                new SqlParameter("organisationId", organisationId),
                new SqlParameter("includeArchived", includeArchived));
        }

        /// <summary>
        /// Returns group ids by the role rule in GetGroupIdsByUserId, which lets a membership's own
        /// role override the user's default role.
        /// </summary>
        public async Task<List<Guid>> GetGroupIdsForUserId(Guid userId, Guid roleId)
        {
           return await _connectionProvider.ExecuteListScalarQueryAsync<Guid>(GetGroupIdsByUserId, 
                new SqlParameter("userId", userId),
                new SqlParameter("roleId", roleId)
                );
        }
        /// <summary>
        /// Returns the ids of users sharing a qualifying group, the given user included, with the
        /// same role rule.
        /// </summary>
        public async Task<List<Guid>> GetUserIdsByGroupMembership(Guid userId, Guid roleId)
        {
           return await _connectionProvider.ExecuteListScalarQueryAsync<Guid>(GetUserIdsByUserId, 
                new SqlParameter("userId", userId),
                new SqlParameter("roleId", roleId)
                );
        }

        public async Task<List<UserInGroup>> GetUsersInGroupsByReferencesAsync(List<string> groupReferences, string tenantId)
        {
            // Return empty list if no group references are provided
            if (groupReferences == null || groupReferences.Count == 0)
            {
                return new List<UserInGroup>();
            }

            // Initialize list to hold all results
            var result = new List<UserInGroup>();

            // Loop through the group references in batches of 2000
            int batchStart = 0;
            // Batches of 2000 names plus @tenantId keep each command at 2001 parameters, below SQL
            // Server's limit of 2100 per request. Example: 4500 references run as batches of 2000,
            // 2000 and 500, and their results are concatenated in that order.
            while (batchStart < groupReferences.Count)
            {
                // Determine the size of the current batch
                var batchSize = Math.Min(2000, groupReferences.Count - batchStart);
                var batch = groupReferences.Skip(batchStart).Take(batchSize).ToList();
                
                // Create the SQL parameters and query string for the current batch
                var sqlParams = new List<SqlParameter> { new SqlParameter("tenantId", tenantId) };
                var parameterNames = new StringBuilder();

                // Generate SQL parameters and parameter names for the current batch
                for (int i = 0; i < batch.Count; i++)
                {
                    // Names restart at @Reference0 in every batch; each batch is a separate
                    // command with its own parameter list, so the names do not clash.
                    var paramName = $"@Reference{i}";
                    parameterNames.Append(paramName);
                    if (i < batch.Count - 1)
                    {
                        parameterNames.Append(", ");
                    }
                    sqlParams.Add(new SqlParameter(paramName, batch[i]));
                }

                // Create the SQL query for the current batch
                var filterSql = string.Format(GetUsersInGroupsByReferencesQuery, parameterNames);

                // Execute the query for the current batch and append the results
                var batchResult = await _connectionProvider.ExecuteListQueryAsync<UserInGroup>(filterSql, sqlParams.ToArray());
                // DISTINCT only applies within one batch, so rows are not de-duplicated across
                // batches.
                result.AddRange(batchResult);

                // Move to the next batch
                batchStart += 2000;
            }

            return result;
        }

        /// <summary>
        /// tenantId is sent as a string for both tenant conditions of the query.
        /// </summary>
        public async Task<List<UserInGroup>> GetUsersInTenantAsync(string tenantId)
        {
            var sqlParams = new List<SqlParameter> { new SqlParameter("tenantId", tenantId) };

            return await _connectionProvider.ExecuteListQueryAsync<UserInGroup>(GetUsersInTenantQuery, sqlParams.ToArray());
        }

        /// <summary>
        /// Both ids are sent as strings; the result lists every group membership of that user in
        /// the tenant.
        /// </summary>
        public async Task<List<UserInGroup>> GetUsersGroups(string userId, string tenantId)
        {
            var sqlParams = new List<SqlParameter> { new SqlParameter("tenantId", tenantId), new SqlParameter("userId", userId) };

            return await _connectionProvider.ExecuteListQueryAsync<UserInGroup>(GetUsersGroupsQuery, sqlParams.ToArray());
        }
        public async Task<int> RemoveAllUsersFromGroup(string reference, string topLevelOrgId)
        {
            return await _connectionProvider.ExecuteQueryAsync<int>(RemoveAllUsersFromGroupSQL, 
                new SqlParameter("tenantId", topLevelOrgId),
                 new SqlParameter("groupReference", reference));
        }
        /// <summary>
        /// userId3 is compared with Users.ExternalIdentifier, not UserId; the result is the
        /// pre-delete count from the query.
        /// </summary>
        public async Task<int> RemoveUserFromGroupByUserId3(string reference, string userId3, string topLevelOrgId)
        {
            return await _connectionProvider.ExecuteQueryAsync<int>(RemoveUserFromGroupByUserId3SQL, 
                new SqlParameter("tenantId", topLevelOrgId),
                new SqlParameter("userId3", userId3),
                 new SqlParameter("groupReference", reference));
        }

        /// <summary>
        /// Returns 0 when no group matches or the matched row has an empty GroupId, and 1 once
        /// DeleteGroup returns. Lookup errors and a failure of the local delete procedure propagate
        /// through the rethrow, while DeleteGroup's downstream failures do not.
        /// </summary>
        public async Task<int> DeleteGroupByIdentifier(string reference, string topLevelOrgId)
        {
            try
            {
                var group = await GetGroupByReferenceInHierarchyAsync(reference, topLevelOrgId);
                if (group == null)
                {
                    return 0;
                }
                if (group.GroupId == Guid.Empty)
                { 
                    return 0; 
                }
                // topLevelOrgId must parse as a Guid here. Otherwise DeleteGroup's tenant lookup
                // fails, and that failure is swallowed inside one of DeleteGroup's tries.
                await DeleteGroup(group.GroupId, topLevelOrgId);
                return 1;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

    }
}
