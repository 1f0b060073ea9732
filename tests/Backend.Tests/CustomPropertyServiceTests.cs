using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;

namespace Backend.Tests;

public class CustomPropertyServiceTests
{
    private static bool ByOrg(SqlParameter[] ps, Guid id) => ps.Length == 1 && ps[0].ParameterName == "OrganisationId" && (Guid)ps[0].Value == id;

    [Fact]
    public async Task Each_list_comes_from_its_view_with_the_organisation_id_as_parameter()
    {
        var db = Substitute.For<IConnectionProvider>();
        var service = new CustomPropertyService(db, new JsonSerializerOptions(), NullLogger<CustomPropertyService>.Instance);
        var orgId = Guid.NewGuid();
        var users = new List<UserCustomProperty> { new() };
        var all = new List<UserCustomProperty> { new(), new() };
        var organisations = new List<CustomProperty> { new() };
        var groupTypes = new List<GroupTypeCustomProperty> { new() };
        db.ExecuteListQueryAsync<UserCustomProperty>(Arg.Is<string>(s => s.Contains("vw_UserCustomProperties_Get") && s.Contains("@OrganisationId")), Arg.Is<SqlParameter[]>(ps => ByOrg(ps, orgId))).Returns(users);
        db.ExecuteListQueryAsync<UserCustomProperty>(Arg.Is<string>(s => s.Contains("vw_UserCustomProperties_Get") && s.Contains("OrganisationHierarchyString")), Arg.Is<SqlParameter[]>(ps => ps.Length == 0)).Returns(all);
        db.ExecuteListQueryAsync<CustomProperty>(Arg.Is<string>(s => s.Contains("vw_OrganisationCustomProperties_Get") && s.Contains("@OrganisationId")), Arg.Is<SqlParameter[]>(ps => ByOrg(ps, orgId))).Returns(organisations);
        db.ExecuteListQueryAsync<GroupTypeCustomProperty>(Arg.Is<string>(s => s.Contains("vw_GroupTypeCustomProperties_Get") && s.Contains("@OrganisationId")), Arg.Is<SqlParameter[]>(ps => ByOrg(ps, orgId))).Returns(groupTypes);

        Assert.Same(users, await service.GetUserCustomProperties(orgId));
        Assert.Same(all, await service.GetUserCustomPropertiesAndDescendants());
        Assert.Same(organisations, await service.GetOrganisationCustomProperties(orgId));
        Assert.Same(groupTypes, await service.GetGroupTypeCustomProperties(orgId));
    }
}
