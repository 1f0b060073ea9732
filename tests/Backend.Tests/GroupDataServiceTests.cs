using System.Text.Json;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Providers;
using Administration.Data.Services;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;

namespace Backend.Tests;

public class GroupDataServiceTests
{
    private static readonly JsonSerializerOptions Json = new();
    private readonly IConnectionProvider _db = Substitute.For<IConnectionProvider>();
    private readonly ITenantDataService _tenants = Substitute.For<ITenantDataService>();
    private readonly IMyprogressUserDataService _progress = Substitute.For<IMyprogressUserDataService>();
    private readonly IReportingDataService _reporting = Substitute.For<IReportingDataService>();
    private readonly IMyusersUserDataService _myusers = Substitute.For<IMyusersUserDataService>();
    private readonly GroupDataService _service;
    private readonly string _tenantId = Guid.NewGuid().ToString();

    public GroupDataServiceTests()
    {
        _service = new GroupDataService(_db, new NoHierachyRLSConnectionProvider("Server=127.0.0.1;Database=none", Json), Json,
            NullLogger<GroupDataService>.Instance, _progress, _reporting, _myusers, _tenants);
        _tenants.GetTenant(new Guid(_tenantId)).Returns(new Tenant { HasMyShowcase = true });
    }

    private static object Value(SqlParameter[] ps, string name) => ps.Single(p => p.ParameterName == name).Value;

    private Group ArrangeStoredGroup(Guid groupId, List<User> users)
    {
        var stored = new Group { GroupId = groupId, OrganisationId = Guid.NewGuid(), Users = users };
        _db.ExecuteQueryAsync<Group>(Arg.Any<string>(), Arg.Is<SqlParameter[]>(ps => (Guid)Value(ps, "groupId") == groupId)).Returns(stored);
        return stored;
    }

    [Fact]
    public async Task CreateGroup_stores_the_group_fills_member_groups_before_the_showcase_mirror_and_returns_it()
    {
        var groupId = Guid.NewGuid();
        var member = new User { UserId = Guid.NewGuid() };
        var memberGroups = new List<Group> { new() { GroupId = groupId } };
        _db.ExecuteScalarStoredProcedureAsync<Guid>("sp_GroupCreate", Arg.Any<SqlParameter[]>()).Returns(groupId);
        var stored = ArrangeStoredGroup(groupId, new List<User> { member });
        _db.ExecuteListQueryAsync<Group>(Arg.Any<string>(), Arg.Is<SqlParameter[]>(ps => (Guid)Value(ps, "userId") == member.UserId)).Returns(memberGroups);
        List<Group> groupsSeenByShowcase = null;
        _myusers.CreateGroup(groupId, stored.OrganisationId, "creator", stored, _tenantId)
            .Returns(ci => { groupsSeenByShowcase = ci.Arg<Group>().Users[0].Groups; return Task.CompletedTask; });

        var result = await _service.CreateGroup(new Group { SystemId = "G-1" }, _tenantId, "creator");

        Assert.Same(stored, result);
        Assert.Same(memberGroups, groupsSeenByShowcase);
        await _db.Received(1).ExecuteScalarStoredProcedureAsync<Guid>("sp_GroupCreate",
            Arg.Is<SqlParameter[]>(ps => ((string)Value(ps, "group")).Contains("\"G-1\"")));
        await _progress.Received(1).CreateGroup(groupId, stored.OrganisationId, stored, _tenantId);
        await _reporting.Received(1).CreateGroup(stored, _tenantId);
    }

    [Fact]
    public async Task GetGroupById_never_returns_a_null_Users_list_and_gives_null_for_an_unknown_id()
    {
        var groupId = Guid.NewGuid();
        ArrangeStoredGroup(groupId, null);

        Assert.Empty((await _service.GetGroupById(groupId)).Users);
        Assert.Null(await _service.GetGroupById(Guid.NewGuid()));
    }

    [Theory]
    [InlineData(4500, new[] { 2000, 2000, 500 })]
    [InlineData(0, new int[0])]
    public async Task GetUsersInGroupsByReferencesAsync_queries_references_in_batches_of_2000(int count, int[] batches)
    {
        var references = Enumerable.Range(0, count).Select(i => $"ref-{i}").ToList();
        _db.ExecuteListQueryAsync<UserInGroup>(Arg.Any<string>(), Arg.Any<SqlParameter[]>())
            .Returns(ci => ci.ArgAt<SqlParameter[]>(1).Skip(1).Select(p => new UserInGroup()).ToList());

        var result = await _service.GetUsersInGroupsByReferencesAsync(references, _tenantId);

        Assert.Equal(count, result.Count);
        var sent = _db.ReceivedCalls().Select(c => (sql: (string)c.GetArguments()[0], ps: (SqlParameter[])c.GetArguments()[1])).ToList();
        Assert.Equal(batches, sent.Select(c => c.ps.Length - 1));
        Assert.Equal(references, sent.SelectMany(c => c.ps.Skip(1).Select(p => (string)p.Value)));
        Assert.All(sent, c =>
        {
            Assert.Equal(("tenantId", (object)_tenantId), (c.ps[0].ParameterName, c.ps[0].Value));
            var names = c.ps.Skip(1).Select(p => p.ParameterName).ToList();
            Assert.Equal(Enumerable.Range(0, names.Count).Select(i => $"@Reference{i}"), names);
            Assert.Contains($"IN ({string.Join(", ", names)})", c.sql);
        });
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task DeleteGroupByIdentifier_gives_0_for_an_unknown_reference(bool rowWithoutId)
    {
        var rows = rowWithoutId ? new List<GroupApiModel> { new() } : new List<GroupApiModel>();
        _db.ExecuteListQueryAsync<GroupApiModel>(Arg.Any<string>(),
                Arg.Is<SqlParameter[]>(ps => (string)Value(ps, "groupReference") == "G-1" && (string)Value(ps, "tenantId") == _tenantId))
            .Returns(rows);

        Assert.Equal(0, await _service.DeleteGroupByIdentifier("G-1", _tenantId));
        await _db.DidNotReceiveWithAnyArgs().ExecuteNonQueryStoredProcedureAsync(default);
    }

    [Fact]
    public async Task DeleteGroupByIdentifier_deletes_the_group_and_its_mirrors_and_gives_1()
    {
        var groupId = Guid.NewGuid();
        _db.ExecuteListQueryAsync<GroupApiModel>(Arg.Any<string>(), Arg.Any<SqlParameter[]>())
            .Returns(new List<GroupApiModel> { new() { GroupId = groupId } });

        Assert.Equal(1, await _service.DeleteGroupByIdentifier("G-1", _tenantId));
        await _db.Received(1).ExecuteNonQueryStoredProcedureAsync("sp_GroupDelete", Arg.Is<SqlParameter[]>(ps => (Guid)Value(ps, "groupId") == groupId));
        await _progress.Received(1).DeleteOrganisationGroup(groupId, _tenantId);
        await _myusers.Received(1).DeleteOrgOrGroup(groupId, _tenantId);
        await _reporting.Received(1).DeleteGroup(groupId, _tenantId);
    }
}
