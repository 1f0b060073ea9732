/*
 * Reads custom property definitions for users, organisations and group types from SQL views. Each
 * query asks the server for FOR JSON PATH output and hands it, with the element type, to the
 * connection provider's ExecuteListQueryAsync. The queries scoped to an organisation join the view
 * to Organisations on the same tenant. They keep the rows whose OrganisationHierarchy is the given
 * organisation or one of its ancestors, because hierarchyid IsDescendantOf counts a node as its
 * own descendant.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using static Administration.Data.Models.StandardDataModels;

namespace Administration.Data.Services
{
    public class CustomPropertyService : ICustomPropertyService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        /// <summary>
        /// Example: for an organisation under a tenant root, rows defined on the root and on that
        /// organisation match. Rows on sibling or child organisations do not.
        /// </summary>
        private const string GetUserCustomPropertiesByOrgId = """
            select ucp.* 
            from [dbo].[vw_UserCustomProperties_Get] as ucp
            inner join [Organisations] as o on ucp.TenantId = o.TenantId and o.OrganisationId = @OrganisationId and o.[OrganisationHierarchy].IsDescendantOf(ucp.[OrganisationHierarchy]) = 1
            FOR JSON PATH
            """;
        private const string GetOrganisationCustomPropertiesByOrgId = """
            select ocp.* 
            from [dbo].[vw_OrganisationCustomProperties_Get] as ocp
            inner join [Organisations] as o on ocp.TenantId = o.TenantId and o.OrganisationId = @OrganisationId and o.[OrganisationHierarchy].IsDescendantOf(ocp.[OrganisationHierarchy]) = 1
            FOR JSON PATH
            """;
        private const string GetGroupTypeCustomPropertiesByOrgId = """
            select gtcp.* 
            from [dbo].[vw_GroupTypeCustomProperties_Get] as gtcp
            inner join [Organisations] as o on gtcp.TenantId = o.TenantId and o.OrganisationId = @OrganisationId and o.[OrganisationHierarchy].IsDescendantOf(gtcp.[OrganisationHierarchy]) = 1
            FOR JSON PATH
            """;

        /// <summary>
        /// This query has no parameter and no join, so it returns every row of the view for all
        /// tenants. The hierarchyid is cast to its text path, such as "/1/3/", in
        /// OrganisationHierarchyString, so callers can compare positions themselves.
        /// </summary>
        private const string GetUserCustomPropertiesAndDescendantsByOrgId = """
            SELECT 
                ucp.*, 
                CAST(ucp.OrganisationHierarchy AS VARCHAR(MAX)) AS OrganisationHierarchyString
            FROM 
                [dbo].[vw_UserCustomProperties_Get] AS ucp
            FOR JSON PATH;
        """;
        public CustomPropertyService(
            IConnectionProvider connectionProvider,
            JsonSerializerOptions jsonSerializerOptions,
            ILogger<CustomPropertyService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _logger = log;
        }

        public async Task<List<UserCustomProperty>> GetUserCustomProperties(Guid orgId)
        {
            // orgId is bound to @OrganisationId. An org id that matches no organisation gives no
            // rows.
            return await _connectionProvider.ExecuteListQueryAsync<UserCustomProperty>(GetUserCustomPropertiesByOrgId, new SqlParameter("OrganisationId", orgId));
        }

        public async Task<List<UserCustomProperty>> GetUserCustomPropertiesAndDescendants()
        {
            return await _connectionProvider.ExecuteListQueryAsync<UserCustomProperty>(GetUserCustomPropertiesAndDescendantsByOrgId);
        }

        public async Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<CustomProperty>(GetOrganisationCustomPropertiesByOrgId, new SqlParameter("OrganisationId", orgId));
        }

        public async Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId)
        {
            return await _connectionProvider.ExecuteListQueryAsync<GroupTypeCustomProperty>(GetGroupTypeCustomPropertiesByOrgId, new SqlParameter("OrganisationId", orgId));
        }

    }
}
