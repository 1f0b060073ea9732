using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using synemex.myusers.Models;
using Synemex.Tenant.Core.Models;

namespace Backend.Tests;

public class ApprenticeshipUsersDataServiceTests
{
    private readonly IUserDataService _users = Substitute.For<IUserDataService>();
    private readonly IGroupDataService _groups = Substitute.For<IGroupDataService>();
    private readonly ITenantDataService _tenants = Substitute.For<ITenantDataService>();
    private readonly ApprenticeshipUsersDataService _service;
    private const string TenantRef = "tenant";

    public ApprenticeshipUsersDataServiceTests()
    {
        _service = new ApprenticeshipUsersDataService(NullLogger.Instance, _users, Substitute.For<IConnectionProvider>(), _groups, _tenants);
    }

    [Fact]
    public async Task AddUsersToGroups_adds_only_missing_groups_and_updates_only_users_with_something_new()
    {
        Guid g1 = Guid.NewGuid(), g2 = Guid.NewGuid(), role = Guid.NewGuid();
        var ann = new User { UserId = Guid.NewGuid(), OrganisationId = Guid.NewGuid(), Groups = new() { new() { GroupId = g1 } } };
        var bob = new User { UserId = Guid.NewGuid(), Groups = new() { new() { GroupId = g1 } } };
        _users.GetUserById(TenantRef, ann.UserId).Returns(ann);
        _users.GetUserById(TenantRef, bob.UserId).Returns(bob);
        var models = new[]
        {
            new UserModel { UserId = ann.UserId, Groups = new() { new() { GroupId = g1 }, new() { GroupId = g2, Roles = new() { new() { RoleId = role } } } } },
            new UserModel { UserId = bob.UserId, Groups = new() { new() { GroupId = g1 } } },
            new UserModel { UserId = Guid.NewGuid(), Groups = new() { new() { GroupId = g2 } } },
        };

        Assert.Equal(3, await _service.AddUsersToGroups(models, "creator", TenantRef));

        Assert.Equal(new (Guid, Guid?)[] { (g1, null), (g2, role) }, ann.Groups.Select(g => (g.GroupId, g.GroupRoleId)));
        await _users.Received(1).UpdateUser(ann.UserId, ann, TenantRef, ann.OrganisationId);
        Assert.Single(_users.ReceivedCalls(), c => c.GetMethodInfo().Name == nameof(IUserDataService.UpdateUser));
    }

    [Fact]
    public async Task RemoveUserFromGroups_updates_the_user_and_deletes_listed_groups_left_empty()
    {
        Guid g1 = Guid.NewGuid(), g2 = Guid.NewGuid(), g3 = Guid.NewGuid();
        var ann = new User { UserId = Guid.NewGuid(), OrganisationId = Guid.NewGuid(), Groups = new() { new() { GroupId = g1 }, new() { GroupId = g2 }, new() { GroupId = g3 } } };
        _users.GetUserById(TenantRef, ann.UserId).Returns(ann);
        _groups.GetGroupById(g1).Returns(new Group { GroupId = g1, Users = new() });
        _groups.GetGroupById(g2).Returns(new Group { GroupId = g2, Users = new() { new() } });

        Assert.Equal(3, await _service.RemoveUserFromGroups(new[] { g1.ToString(), g2.ToString(), "not-a-guid" }, ann.UserId.ToString(), "updater", TenantRef));

        Assert.Equal(new[] { g3 }, ann.Groups.Select(g => g.GroupId));
        await _users.Received(1).UpdateUser(ann.UserId, ann, TenantRef, ann.OrganisationId);
        await _groups.Received(1).DeleteGroup(g1, TenantRef);
        await _groups.DidNotReceive().DeleteGroup(g2, Arg.Any<string>());
    }

    [Theory]
    [InlineData(true, new[] { "Existing", "New" })]
    [InlineData(false, new[] { "Existing" })]
    public async Task GetGroupsByNames_creates_missing_groups_in_the_default_language_when_asked(bool create, string[] expected)
    {
        Guid tenantId = Guid.NewGuid(), parentId = Guid.NewGuid(), existingId = Guid.NewGuid(), newId = Guid.NewGuid();
        _tenants.GetTenantLanguages(tenantId).Returns(new List<LocalizationModel> { new() { Name = "cy-GB" }, new() { Name = "en-GB", Default = true } });
        _groups.GetGroupByName("Existing", tenantId).Returns(new Group { GroupId = existingId, Name = new() { ["en-GB"] = "Existing" } });
        _groups.CreateGroupNonHierarchy(Arg.Is<Group>(g => g.OrganisationId == parentId && g.Name.Single().Key == "en-GB" && g.Name["en-GB"] == "New"), tenantId.ToString(), "creator")
            .Returns(ci => new Group { GroupId = newId, Name = ci.Arg<Group>().Name });

        var groups = (await _service.GetGroupsByNames(tenantId.ToString(), parentId.ToString(), new[] { "Existing", "New" }, "creator", create)).ToList();

        Assert.Equal(expected, groups.Select(g => g.GroupName));
        Assert.Equal(new[] { existingId, newId }.Take(expected.Length), groups.Select(g => g.GroupId));
        await _groups.Received(create ? 1 : 0).CreateGroupNonHierarchy(Arg.Any<Group>(), Arg.Any<string>(), Arg.Any<string>());
    }

    [Fact]
    public async Task GetGroupsByNames_refuses_null_names_and_a_tenant_without_default_language()
    {
        var tenantId = Guid.NewGuid();
        _tenants.GetTenantLanguages(tenantId).Returns(new List<LocalizationModel> { new() { Name = "en-GB" } });

        await Assert.ThrowsAsync<ArgumentNullException>(() => _service.GetGroupsByNames(tenantId.ToString(), tenantId.ToString(), null, "creator"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.GetGroupsByNames(tenantId.ToString(), tenantId.ToString(), new[] { "A" }, "creator"));
        await _groups.DidNotReceiveWithAnyArgs().GetGroupByName(default, default);
    }

    [Fact]
    public async Task GetUserByUserId3_maps_the_external_user_and_gives_an_empty_model_when_none()
    {
        var userId = Guid.NewGuid();
        _users.GetUserByUserId3ForExternal("ext-1", "org").Returns(new UserApiModel { UserId = userId, UserId1 = "sso", UserId3 = "ext-1", PrimaryEmail = "ann@x.org" });

        var found = await _service.GetUserByUserId3("org", "ext-1");
        var missing = await _service.GetUserByUserId3("org", "ext-2");

        Assert.Equal((userId, "sso", "ext-1", "ann@x.org"), (found.UserId, found.UserId1, found.UserId3, found.PrimaryEmail));
        Assert.Equal((Guid.Empty, null, null), (missing.UserId, missing.UserId3, missing.PrimaryEmail));
    }
}
