/*
 * Tests UserDataService against NSubstitute doubles for its connection provider, tenant lookup,
 * HTTP client and three mirror services. Creating a user stores it through sp_UserCreate, reads it
 * back by the new id and returns that stored copy. The user is then mirrored to progress and
 * reporting, and to the showcase mirror only when the tenant has it and the progress mirror
 * succeeded; mirror failures are not thrown. A failed update is thrown and mirrors nothing. The
 * read tests cover merging rows for external callers, first-row-wins reference lookup, and bulk
 * export filters.
 */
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

public class UserDataServiceTests
{
    /// <summary>
    /// Default serializer options, shared by the service and the real RLS connection provider.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new();
    private readonly IConnectionProvider _db = Substitute.For<IConnectionProvider>();
    private readonly ITenantDataService _tenants = Substitute.For<ITenantDataService>();
    private readonly IDataClient _client = Substitute.For<IDataClient>();
    private readonly IMyprogressUserDataService _progress = Substitute.For<IMyprogressUserDataService>();
    private readonly IReportingDataService _reporting = Substitute.For<IReportingDataService>();
    private readonly IMyusersUserDataService _myusers = Substitute.For<IMyusersUserDataService>();
    private readonly UserDataService _service;
    /// <summary>
    /// The service takes the tenant id as a string, while the doubles are keyed by new
    /// Guid(_tenantId).
    /// </summary>
    private readonly string _tenantId = Guid.NewGuid().ToString();
    /// <summary>
    /// This id is what the create procedure double returns. Tests use it to match the read-back and
    /// the mirror calls.
    /// </summary>
    private readonly Guid _newId = Guid.NewGuid();

    public UserDataServiceTests()
    {
        // Only _db is a double here. The NoHierachyRLSConnectionProvider is a real instance built
        // from a connection string.
        _service = new UserDataService(_db, new NoHierachyRLSConnectionProvider("Server=127.0.0.1;Database=none", Json), Json,
            NullLogger<UserDataService>.Instance, _tenants, Substitute.For<IRoleDataService>(), _client, _progress, _reporting, _myusers);
    }

    /// <summary>
    /// Parameter names are looked up without an @ prefix. Single requires exactly one parameter
    /// with that name.
    /// </summary>
    private static object Value(SqlParameter[] ps, string name) => ps.Single(p => p.ParameterName == name).Value;

    /// <summary>
    /// sp_UserCreate returns _newId, and the tenant gets the given showcase flag and two URLs. A
    /// query whose userId and tenantId match returns stored, which the service must hand back.
    /// </summary>
    private User ArrangeCreate(bool hasShowcase)
    {
        _db.ExecuteScalarStoredProcedureAsync<Guid>("sp_UserCreate", Arg.Any<SqlParameter[]>()).Returns(_newId);
        _tenants.GetTenant(new Guid(_tenantId)).Returns(new Tenant { HasMyShowcase = hasShowcase, MyShowcaseUrl = "https://ms", MyShowcaseAdminUrl = "https://msa" });
        var stored = new User { UserId = _newId, Email = "stored@x.org" };
        // The read-back is matched by its parameter values, not by its SQL text.
        _db.ExecuteQueryAsync<User>(Arg.Any<string>(), Arg.Is<SqlParameter[]>(ps => (Guid)Value(ps, "userId") == _newId && (Guid)Value(ps, "tenantId") == new Guid(_tenantId)))
            .Returns(stored);
        return stored;
    }

    [Fact]
    public async Task CreateUser_stores_the_user_mirrors_it_and_returns_it_as_read_back()
    {
        var stored = ArrangeCreate(hasShowcase: true);
        var user = new User { Email = "ann@x.org", ExternalIdentifier = "ext-1", OrganisationId = Guid.NewGuid() };
        var creator = Guid.NewGuid();

        // The creator id is expected to reach the showcase mirror as its last argument.
        var result = await _service.CreateUser(user, "token", _tenantId, false, true, creator);

        Assert.Same(stored, result);
        // The serialized user goes in as the "user" parameter, checked here only by whether it
        // contains the email.
        await _db.Received(1).ExecuteScalarStoredProcedureAsync<Guid>("sp_UserCreate",
            Arg.Is<SqlParameter[]>(ps => ((string)Value(ps, "user")).Contains("ann@x.org")));
        // The progress mirror gets the id returned by the procedure, not the id on the input user.
        await _progress.Received(1).CreateUser(user, _newId, "ext-1", user.OrganisationId, "ann@x.org", "ann@x.org", _tenantId);
        // The showcase mirror receives the organisation id as a string, plus the tenant's two
        // showcase URLs.
        await _myusers.Received(1).CreateUser(user, _newId, user.OrganisationId.ToString(), "ann@x.org", "ann@x.org", _tenantId, true, "https://ms", "https://msa", creator);
        // Reporting gets the user with its UserId set to the new id.
        await _reporting.Received(1).CreateUser(Arg.Is<User>(u => u.UserId == _newId), _tenantId);
        // With these flags, the create sends no HTTP request.
        await _client.DidNotReceiveWithAnyArgs().SendAsync(default, default, default, default);
    }

    // A failing progress mirror skips the showcase mirror; a tenant without MyShowcase never gets it.
    // Either way the reporting mirror gets the user with its new id, and its failure is not rethrown.
    [Theory]
    [InlineData(true, true)]
    [InlineData(false, false)]
    public async Task CreateUser_returns_the_user_when_mirrors_fail_and_skips_showcase_unless_it_can_run(bool progressFails, bool hasShowcase)
    {
        var stored = ArrangeCreate(hasShowcase);
        if (progressFails)
        {
            // Task.FromException makes the awaited mirror call fault instead of throwing when it
            // is called.
            _progress.CreateUser(default, default, default, default, default, default, default).ReturnsForAnyArgs(Task.FromException(new InvalidOperationException()));
        }
        // Reporting always faults in this test, so getting stored back shows that its failure is
        // swallowed.
        _reporting.CreateUser(default, default).ReturnsForAnyArgs(Task.FromException(new InvalidOperationException()));

        var result = await _service.CreateUser(new User { Email = "ann@x.org" }, "token", _tenantId, false, false, Guid.Empty);

        Assert.Same(stored, result);
        await _myusers.DidNotReceiveWithAnyArgs().CreateUser(default, default, default, default, default, default, default, default, default, default);
        await _reporting.Received(1).CreateUser(Arg.Is<User>(u => u.UserId == _newId), _tenantId);
    }

    [Fact]
    public async Task UpdateUser_rethrows_a_failed_update_and_mirrors_nothing()
    {
        _db.ExecuteNonQueryStoredProcedureAsync("sp_UserUpdate", Arg.Any<SqlParameter[]>()).Returns(Task.FromException(new InvalidOperationException()));

        await Assert.ThrowsAsync<InvalidOperationException>(() => _service.UpdateUser(_newId, new User(), _tenantId, Guid.Empty));
        // No mirror calls means mirroring starts only after the update succeeds.
        Assert.Empty(_progress.ReceivedCalls());
        Assert.Empty(_myusers.ReceivedCalls());
        Assert.Empty(_reporting.ReceivedCalls());
    }

    [Fact]
    public async Task CreateUserBulk_reads_the_new_users_back_with_no_parameter_it_does_not_pass()
    {
        var ids = new List<Guid> { _newId };
        var users = new List<User> { new() { UserId = _newId } };
        _db.ExecuteListScalarQueryStoredProcedureAsync<Guid>("sp_UserCreateBulk", Arg.Any<SqlParameter[]>()).Returns(ids);
        string sql = null;
        SqlParameter[] passed = null;
        // Arg.Do captures the SQL text and parameters of the read-back so the test can compare
        // them.
        _db.ExecuteListQueryAsync<User>(Arg.Do<string>(s => sql = s), Arg.Do<SqlParameter[]>(ps => passed = ps)).Returns(users);

        Assert.Same(users, await _service.CreateUserBulk(new List<User> { new() }));
        // The read-back passes exactly one parameter, named ids.
        Assert.Equal("ids", passed.Single().ParameterName);
        // Each @name in the SQL must be a passed parameter; for example, "@ids" must match the
        // "ids" parameter. SQL that refers to a parameter it was not given fails here.
        Assert.All(System.Text.RegularExpressions.Regex.Matches(sql, @"@(\w+)"), m => Assert.Contains(passed, p => p.ParameterName == m.Groups[1].Value));
    }

    [Theory]
    [InlineData("https://mp", "token", true)]
    [InlineData(null, "token", false)]
    [InlineData("https://mp", "", false)]
    public async Task SendVerification_sends_only_with_a_primary_url_and_a_token(string primaryUrl, string token, bool sent)
    {
        // A null primary URL, or the empty token in the third row, means no request is sent.
        _tenants.GetTenant(new Guid(_tenantId)).Returns(new Tenant { PrimaryUrl = primaryUrl });

        await _service.SendVerification(_newId, token, _tenantId, "{\"Email\":\"ann@x.org\"}");

        // The request goes to the verification path on the primary URL, with the token and body
        // unchanged.
        await _client.Received(sent ? 1 : 0).SendAsync("https://mp", "/api/epadadmin/verification", "token", "{\"Email\":\"ann@x.org\"}");
        // Counting all calls also catches a send made with other arguments, which Received alone
        // would miss.
        Assert.Equal(sent ? 1 : 0, _client.ReceivedCalls().Count());
    }

    [Fact]
    public async Task GetUserByIdForExternal_merges_rows_into_one_user_with_distinct_external_authentications()
    {
        var userId = Guid.NewGuid();
        // The rows share the same user columns and differ only in their external authentication
        // columns. The first row has none.
        UserExternalAuthenticationApiModel Row(string name, string profile, string sso) =>
            new() { UserId = userId, FirstName = "Ann", PrimaryEmail = "ann@x.org", UserId3 = "ext-1", Name = name, TechnicalProfileId = profile, UserId1 = sso, LoginCount = 2 };
        // The query is matched by tenantId "org", passed as a string, and by the user id.
        _db.ExecuteListQueryAsync<UserExternalAuthenticationApiModel>(Arg.Any<string>(),
                Arg.Is<SqlParameter[]>(ps => (string)Value(ps, "tenantId") == "org" && (Guid)Value(ps, "userId") == userId))
            .Returns(new List<UserExternalAuthenticationApiModel> { Row(null, null, null), Row("Google", "g", "sso-g"), Row("Google", "g", "sso-g"), Row("Okta", "o", "sso-o") });

        var model = await _service.GetUserByIdForExternal(userId, "org");

        // The user fields are taken once from the repeated rows.
        Assert.Equal((userId, "Ann", "ann@x.org", "ext-1"), (model.UserId, model.FirstName, model.PrimaryEmail, model.UserId3));
        // The row with a null name adds nothing and the duplicate Google row collapses, so entries
        // keep the order in which they first appear. UserId1 becomes SSOIdentifier.
        Assert.Equal(new[] { ("g", "Google", "sso-g"), ("o", "Okta", "sso-o") },
            model.ExternalAuthentications.Select(a => (a.TechnicalProfileId, a.Name, a.SSOIdentifier)));
        // LoginCount carries over to each entry.
        Assert.All(model.ExternalAuthentications, a => Assert.Equal(2, a.LoginCount));
    }

    [Fact]
    public async Task GetUserByUserId3ForExternal_gives_null_when_no_row_matches()
    {
        _db.ExecuteListQueryAsync<UserExternalAuthenticationApiModel>(Arg.Any<string>(), Arg.Any<SqlParameter[]>())
            .Returns(new List<UserExternalAuthenticationApiModel>());

        // No rows gives null, not an empty model.
        Assert.Null(await _service.GetUserByUserId3ForExternal("ext-1", "org"));
        await _db.Received(1).ExecuteListQueryAsync<UserExternalAuthenticationApiModel>(Arg.Any<string>(),
            Arg.Is<SqlParameter[]>(ps => (string)Value(ps, "userId3") == "ext-1" && (string)Value(ps, "tenantId") == "org"));
    }

    [Fact]
    public async Task GetUserIdsByIdentifiers_keeps_the_first_row_per_reference()
    {
        Guid a1 = Guid.NewGuid(), a2 = Guid.NewGuid(), b = Guid.NewGuid();
        // All references go in one parameter named references.
        _db.ExecuteListQueryAsync<ReferenceResult>(Arg.Any<string>(), Arg.Is<SqlParameter[]>(ps => ps.Single().ParameterName == "references"))
            .Returns(new List<ReferenceResult> { new() { Reference = "ann@x.org", Id = a1 }, new() { Reference = "ann@x.org", Id = a2 }, new() { Reference = "ext-b", Id = b } });

        var ids = await _service.GetUserIdsByIdentifiers(new List<string> { "ann@x.org", "ext-b" });

        // For two rows with the same reference, a1 (the first) is kept. a2 is dropped without a
        // duplicate-key error.
        Assert.Equal(new Dictionary<string, Guid> { ["ann@x.org"] = a1, ["ext-b"] = b }, ids);
    }

    [Fact]
    public async Task GetUsersForBulkExport_passes_its_filters_and_a_120_second_timeout()
    {
        var orgId = Guid.NewGuid();
        var records = new List<UserRecord> { new() };
        // The export is matched on the organisationId value, a true includeArchived and a final
        // 120, the timeout.
        _db.ExecuteListQueryAsync<UserRecord>(Arg.Any<string>(),
                Arg.Is<SqlParameter>(p => p.ParameterName == "organisationId" && (Guid)p.Value == orgId),
                Arg.Is<SqlParameter>(p => p.ParameterName == "includeArchived" && (bool)p.Value), 120)
            .Returns(records);

        // The records come back as the query returns them.
        Assert.Same(records, await _service.GetUsersForBulkExport(orgId, true));
    }
}
