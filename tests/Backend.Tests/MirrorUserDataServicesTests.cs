/*
 * Tests the guard steps of the two mirror user data services, using NSubstitute doubles for
 * settings and tenant lookups. MyusersUserDataService must throw ArgumentNullException, naming the
 * missing argument, before it calls either double. Its UpdateUser must also pass a failed write on
 * to the caller. MyprogressUserDataService.CreateUser must fail before any settings lookup when
 * the tenant has no default language. Its CreateOrganisation must look up the connection by the
 * tenant's primary URL and then refuse an organisation with an empty name.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using NSubstitute;
using Synemex.Security.B2C.Contracts;
using Synemex.Tenant.Core.Models;

namespace Backend.Tests;

// Both mirrors open their own SqlConnection for their writes, so only what runs before that is tested.
public class MirrorUserDataServicesTests
{
    /// <summary>
    /// xUnit creates a new test class instance for each test, so these doubles start each test with
    /// no recorded calls. The guard test relies on that.
    /// </summary>
    private readonly IApplicationSettingsProvider _settings = Substitute.For<IApplicationSettingsProvider>();
    private readonly ITenantDataService _tenants = Substitute.For<ITenantDataService>();
    /// <summary>
    /// Myprogress() wires GetTenant and GetTenantLanguages to this id, and the calls pass it as a
    /// string.
    /// </summary>
    private readonly Guid _tenantId = Guid.NewGuid();

    /// <summary>
    /// Only the settings and tenant doubles are kept in fields. The other dependencies are new
    /// substitutes whose calls are never checked.
    /// </summary>
    private MyusersUserDataService Myusers() => new MyusersUserDataService(_settings, NullLogger<MyusersUserDataService>.Instance,
        Options.Create(new ConfiguredAppSettings { AppConfigLabel = "label" }), Options.Create(new MyshowcaseSettings()),
        Substitute.For<IRoleDataService>(), Substitute.For<IGroupTypeDataService>(), Substitute.For<IUserStatusDataService>(), _tenants);

    [Theory]
    [InlineData("CreateGroup", "model")]
    [InlineData("UpdateGroup", "model")]
    [InlineData("CreateOrganisation", "model")]
    [InlineData("UpdateOrganisation", "model")]
    [InlineData("CreateUser", "user")]
    [InlineData("DeleteOrgOrGroup", "id")]
    public async Task Myusers_refuses_a_missing_model_user_or_id_before_any_lookup(string method, string paramName)
    {
        var service = Myusers();
        var id = Guid.NewGuid();
        var tenant = _tenantId.ToString();
        // Each case passes null for the model or user, or Guid.Empty for the id in the delete
        // case. All the other arguments are plausible values.
        Func<Task> call = method switch
        {
            "CreateGroup" => () => service.CreateGroup(id, id, "by", null, tenant),
            "UpdateGroup" => () => service.UpdateGroup(id, id, "by", null, tenant),
            "CreateOrganisation" => () => service.CreateOrganisation(id, id, tenant, "by", null, tenant),
            "UpdateOrganisation" => () => service.UpdateOrganisation(id, id, null, tenant, "by"),
            "CreateUser" => () => service.CreateUser(null, id, tenant, "ann@x.org", "ann@x.org", tenant, true, "https://ms", "https://msa", id),
            _ => () => service.DeleteOrgOrGroup(Guid.Empty, tenant),
        };

        // ParamName ties the failure to the expected argument. The two empty call lists show that
        // the check runs before any settings or tenant lookup.
        Assert.Equal(paramName, (await Assert.ThrowsAsync<ArgumentNullException>(call)).ParamName);
        Assert.Empty(_settings.ReceivedCalls());
        Assert.Empty(_tenants.ReceivedCalls());
    }

    // The settings double gives an empty connection string, so every write fails at once.
    [Fact]
    public async Task Myusers_UpdateUser_rethrows_a_failed_write()
    {
        var service = Myusers();

        // The exception must reach the caller rather than be logged and dropped.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.UpdateUser(new User { Email = "ann@x.org" }, Guid.NewGuid(), Guid.NewGuid().ToString(), _tenantId.ToString(), Guid.NewGuid()));
    }

    private MyprogressUserDataService Myprogress(List<LocalizationModel> languages)
    {
        // The primary URL returned here is the value the CreateOrganisation test expects to see
        // passed to the connection string lookup.
        _tenants.GetTenant(_tenantId).Returns(new Tenant { PrimaryUrl = "https://mp" });
        _tenants.GetTenantLanguages(_tenantId).Returns(languages);
        return new MyprogressUserDataService(_settings, NullLogger<MyprogressUserDataService>.Instance, _tenants, Substitute.For<IRoleDataService>());
    }

    [Fact]
    public async Task Myprogress_CreateUser_stops_before_finding_the_database_when_the_tenant_has_no_default_language()
    {
        // A single language entry that has only a name gives the tenant no default.
        var service = Myprogress(new List<LocalizationModel> { new() { Name = "en-GB" } });

        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.CreateUser(new User(), Guid.NewGuid(), "ext-1", Guid.NewGuid(), "ann@x.org", "ann@x.org", _tenantId.ToString()));
        // No settings call means the language check comes before the connection string lookup.
        Assert.Empty(_settings.ReceivedCalls());
    }

    [Fact]
    public async Task Myprogress_CreateOrganisation_finds_the_database_by_primary_url_and_refuses_an_organisation_without_a_name()
    {
        // An empty language list does not stop CreateOrganisation from reaching the lookup.
        var service = Myprogress(new List<LocalizationModel>());

        // The organisation's only translation of its name is an empty string.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            service.CreateOrganisation(Guid.NewGuid(), Guid.NewGuid(), new Organisation { Name = new() { ["en-GB"] = "" } }, _tenantId.ToString()));
        // This text is what LINQ's First or Single reports when no element matches the predicate,
        // and the test depends on that text.
        Assert.Contains("no matching element", error.Message);
        // The lookup runs exactly once, keyed by the tenant's primary URL, with null as its second
        // argument.
        await _settings.Received(1).GetMPConnectionStringFromReplyUrlOrShortCodeAsync("https://mp", null);
    }
}
