using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using ClosedXML.Excel;
using NSubstitute;
using NSubstitute.ExceptionExtensions;
using static Backend.Tests.ImportExportFixture;

namespace Backend.Tests;

public class ImportExportServiceTests
{
    /// <summary>
    /// xUnit builds a new class instance for every test, so each test gets its own fixture and
    /// substitutes set up in one test never reach another.
    /// </summary>
    private readonly ImportExportFixture f = new();

    /// <summary>
    /// One valid user row keyed by header. The Welsh first name gets "-cy" and the SSO value gets
    /// "-sso", so an assertion can tell which column a value came from.
    /// </summary>
    private static Dictionary<string, string> UserRow(string first, string email) => new()
    {
        ["FirstName(en-GB)"] = first, ["FirstName(cy-GB)"] = first + "-cy", ["LastName(en-GB)"] = "Smith", ["Email"] = email,
        ["Learner Number"] = "L-" + first, ["OrgReference"] = "ORG1", ["MainRole"] = "LEARNER", ["UserStatusName"] = "Active",
        ["Azure (SSO Identifier)"] = first + "-sso", ["Archived"] = "no", ["GroupReference1"] = "G1", ["GroupRole1"] = "LEARNER"
    };

    /// <summary>
    /// One valid group row with its dates in order. Tests change a single cell to provoke exactly
    /// the error they expect.
    /// </summary>
    private static Dictionary<string, string> GroupRow() => new()
    {
        ["Name(en-GB)"] = "Maths", ["Description(cy-GB)"] = "Mathemateg", ["GroupTypeName"] = "Class",
        ["OrgReference"] = "ORG1", ["StartDate"] = "2025-01-01", ["EndDate"] = "2025-01-31"
    };

    // Import template
    [Fact]
    public async Task GenerateImportTemplate_Users_HasHeadersPerLanguageProviderAndTermWithMandatoryComments()
    {
        // With this flag set, the expected headers include SendMyShowcaseVerification.
        f.Tenant.HasMyShowcase = true;
        // A custom property adds one column per tenant language after UserStatusName. These
        // columns are never marked mandatory.
        f.CustomProperties.GetUserCustomPropertiesAndDescendants().Returns(new List<UserCustomProperty> { new() { Reference = "Shoe" } });

        var sheet = Read(await f.Service.GenerateImportTemplate<UserRecord>(TenantId.ToString(), OrgId.ToString(), "en-GB"));

        // The whole sequence is compared, so reordering template columns breaks this test and the
        // export test, which checks export headers against the template.
        Assert.Equal(new[]
        {
            "UserIdentifier", "FirstName(en-GB)", "FirstName(cy-GB)", "LastName(en-GB)", "LastName(cy-GB)", "Email",
            "Learner Number", "Reference", "OrgReference", "MainRole", "UserStatusName", "Shoe(en-GB)", "Shoe(cy-GB)",
            "Azure (SSO Identifier)", "Archived", "SendVerification", "SendMyShowcaseVerification", "GroupReference1", "GroupRole1"
        }, HeaderRow(sheet));
        // A header cell has a comment only when the field is mandatory, so this dictionary holds
        // exactly the mandatory columns.
        var comments = sheet.Row(1).CellsUsed().Where(c => c.HasComment)
            .ToDictionary(c => c.GetString(), c => c.GetComment().Text);
        // For translated fields only the requested default language (en-GB) is mandatory. The
        // cy-GB columns carry no comment.
        Assert.Equal("Mandatory field for default language", comments["FirstName(en-GB)"]);
        Assert.Equal("Mandatory field for default language", comments["LastName(en-GB)"]);
        Assert.All(new[] { "Email", "OrgReference", "MainRole" }, h => Assert.Equal("Mandatory field", comments[h]));
        Assert.DoesNotContain("FirstName(cy-GB)", comments.Keys);
        Assert.DoesNotContain("Shoe(en-GB)", comments.Keys);
    }

    [Fact]
    public async Task GenerateImportTemplate_Groups_HasTranslatedAndMandatoryHeaders()
    {
        var sheet = Read(await f.Service.GenerateImportTemplate<GroupRecord>(TenantId.ToString(), OrgId.ToString(), "en-GB"));

        Assert.Equal(GroupHeaders, HeaderRow(sheet));
        var mandatory = sheet.Row(1).CellsUsed().Where(c => c.HasComment).ToDictionary(c => c.GetString(), c => c.GetComment().Text);
        Assert.Equal(new Dictionary<string, string>
        {
            ["Name(en-GB)"] = "Mandatory field for default language", ["GroupTypeName"] = "Mandatory field", ["OrgReference"] = "Mandatory field"
        }, mandatory);
    }

    [Fact]
    public async Task GenerateImportTemplate_Users_WithoutShowcaseStatusesOrTerm_UsesDefaults()
    {
        // Without a terminology value, the learner-number column falls back to the header
        // "External Identifier".
        f.Terms.GetSingleTerminologyValueFromLanguage(default, default, default).ReturnsForAnyArgs((string)null);
        // With no user statuses defined, the UserStatusName column is left out of the template.
        f.Statuses.GetAllUserStatuses().Returns(new List<UserStatus>());

        var headers = HeaderRow(Read(await f.Service.GenerateImportTemplate<UserRecord>(TenantId.ToString(), OrgId.ToString(), "en-GB")));

        Assert.Contains("External Identifier", headers);
        Assert.DoesNotContain("UserStatusName", headers);
        Assert.DoesNotContain("SendMyShowcaseVerification", headers);
        Assert.DoesNotContain("Local (SSO Identifier)", headers);
    }

    // Validation of an uploaded sheet
    [Fact]
    public async Task ValidateImportRecordsFromStream_UserSheet_GivesFilledRecords()
    {
        var existing = new User { UserId = Guid.NewGuid() };
        // Bob's email matches an existing user, so his record is linked to that user and reported
        // with one Information message instead of an error.
        f.Users.GetUsersByIdentifiers(default).ReturnsForAnyArgs(new Dictionary<string, User> { ["bob@example.org"] = existing });
        var bob = UserRow("Bob", "bob@example.org");
        // The padded value is a name other than "LEARNER", yet it must still resolve to RoleId.
        bob["MainRole"] = " Dysgwr ";
        // Blank group cells mean no membership: GroupRoleIdDictionary stays empty and no error is
        // raised.
        bob["GroupReference1"] = null;
        bob["GroupRole1"] = null;

        var results = await f.Validate<UserRecord>(Sheet(UserHeaders, UserRow("Ann", "ann@example.org"), bob));

        var ann = Assert.Single(results, r => r.ImportObject.Email == "ann@example.org");
        Assert.Empty(ann.Messages);
        var a = ann.ImportObject;
        Assert.Equal(("Ann", "Ann-cy", "Smith"), (a.FirstName["en-GB"], a.FirstName["cy-GB"], a.LastName["en-GB"]));
        // "L-Ann" from the Learner Number column lands in ExternalIdentifier, and "no" in Archived
        // reads as false.
        Assert.Equal(("L-Ann", OrgId, RoleId, StatusId, false), (a.ExternalIdentifier, a.OrganisationId, a.RoleId, a.UserStatusId, a.Archived));
        var sso = Assert.Single(a.UserExternalAuthentications);
        // The SSO column header "Azure (SSO Identifier)" becomes the technical profile id "azure".
        Assert.Equal(("azure", "Ann-sso"), (sso.TechnicalProfileId, sso.SSOIdentifier));
        Assert.Equal(new Dictionary<Group, Guid?> { [f.Group] = RoleId }, a.GroupRoleIdDictionary);
        // An email with no existing user leaves User null, which marks the record for creation.
        Assert.Null(a.User);

        var b = Assert.Single(results, r => r.ImportObject.Email == "bob@example.org");
        Assert.Equal(RoleId, b.ImportObject.RoleId);
        Assert.Empty(b.ImportObject.GroupRoleIdDictionary);
        Assert.Same(existing, b.ImportObject.User);
        Assert.Equal("Information", Assert.Single(b.Messages).MessageType);
        Assert.Equal(2, results.Count);
    }

    [Fact]
    public async Task ValidateImportRecordsFromStream_GroupSheet_GivesFilledRecords()
    {
        var row = GroupRow();
        row["GroupIdentifier"] = "G1";
        // A known GroupIdentifier fills GroupId and produces an information message saying the
        // existing group will be updated.
        f.Groups.GetGroupIdByReferenceAsync("G1").Returns(GroupId);

        var result = Assert.Single(await f.Validate<GroupRecord>(Sheet(GroupHeaders, row)));

        var g = result.ImportObject;
        Assert.Equal(("Maths", "Mathemateg", "2025-01-01", "2025-01-31"), (g.Name["en-GB"], g.Description["cy-GB"], g.StartDate, g.EndDate));
        Assert.Equal((OrgId, GroupTypeId, GroupId), (g.OrganisationId, g.GroupTypeId, g.GroupId));
        Assert.Equal("GroupIdentifier: A group with this identifier exists. This will update the existing group.", Assert.Single(result.Messages).Message);
    }

    /// <summary>
    /// Each case changes one cell of an otherwise valid row. Expected messages are compared in
    /// order, and all must be errors.
    /// </summary>
    [Theory]
    [InlineData("user", "MainRole", "Nobody", "MainRole: The role 'Nobody' does not exist in the organisation.")]
    [InlineData("user", "GroupReference1", "G9", "GroupReference: Group with reference G9 doesn't exist.")]
    [InlineData("user", "GroupRole1", "Boss", "GroupRole: Role with reference Boss doesn't exist or doesn't belong to the user's organisation.")]
    [InlineData("user", "UserStatusName", "Gone", "UserStatus: The user status 'Gone' does not exist.")]
    [InlineData("user", "FirstName(en-GB)", null, "FirstName is required for language: en-GB")]
    [InlineData("group", "StartDate", "2025-03-01", "Start date must be earlier than or equal to end date.")]
    [InlineData("group", "OrgReference", "NOPE", "OrgReference: No organisation can be found with this reference.",
        "GroupTypeName: No group types found for the organisation with reference NOPE.", "OrgReference: The record has no organisation.")]
    public async Task ValidateImportRecordsFromStream_ReportsRowErrors(string kind, string column, string? value, params string[] expected)
    {
        var row = kind == "user" ? UserRow("Ann", "ann@example.org") : GroupRow();
        // A null value stands for an empty cell.
        row[column] = value;

        var messages = kind == "user"
            ? Assert.Single(await f.Validate<UserRecord>(Sheet(UserHeaders, row))).Messages
            : Assert.Single(await f.Validate<GroupRecord>(Sheet(GroupHeaders, row))).Messages;

        Assert.Equal(expected, messages.Select(m => m.Message));
        Assert.All(messages, m => Assert.Equal("Error", m.MessageType));
    }

    /// <summary>
    /// "+X" appends a second X header, "-X" removes X, and "" leaves the headers untouched. withRow
    /// false with full headers gives a sheet that has no data.
    /// </summary>
    [Theory]
    [InlineData("+Email", true, "Duplicate headers found: Email")]
    [InlineData("", false, "Spreadsheet not set up correctly. Please make sure you have headers set according to template or that you have data present.")]
    [InlineData("-MainRole", true, "The Excel spreadsheet is missing the following expected headers: MainRole")]
    public async Task ValidateImportRecordsFromStream_SheetProblem_GivesOneSheetError(string headerChange, bool withRow, string expected)
    {
        // A header is dropped only when the change is "-" plus that header. For "+" and "" every
        // header stays.
        var headers = UserHeaders.Where(h => "-" + h != headerChange).ToList();
        if (headerChange.StartsWith('+')) headers.Add(headerChange[1..]);
        var rows = withRow ? new[] { UserRow("Ann", "ann@example.org") } : Array.Empty<Dictionary<string, string>>();

        var result = Assert.Single(await f.Validate<UserRecord>(Sheet(headers, rows)));

        // A sheet-level problem gives a single result with no ImportObject, not one result per
        // row.
        Assert.Null(result.ImportObject);
        Assert.Equal(expected, Assert.Single(result.Messages).Message);
    }

    [Fact]
    public async Task ValidateImportRecordsFromStream_BlankHeaderCell_IsNamedAndTheRowsAreRead()
    {
        using var workbook = new XLWorkbook(Sheet(UserHeaders, UserRow("Ann", "ann@example.org")));
        // Styling the cell after the last header makes that header cell blank but present. Reading
        // must not treat it as a sheet error, and the rows must still be read.
        workbook.Worksheet(1).Cell(1, UserHeaders.Length + 1).Style.Fill.BackgroundColor = XLColor.Yellow;
        var sheet = new MemoryStream();
        workbook.SaveAs(sheet);
        // SaveAs leaves the stream at its end, so it is rewound before the validator reads it.
        sheet.Position = 0;

        var result = Assert.Single(await f.Validate<UserRecord>(sheet));

        Assert.Empty(result.Messages);
        Assert.Equal("ann@example.org", result.ImportObject.Email);
    }

    [Fact]
    public async Task ValidateImportRecordsFromStream_DuplicateEmail_DropsLaterRowWithError()
    {
        // The second email differs only in case and surrounding spaces, yet it still counts as a
        // duplicate. The first occurrence keeps a clean result and the later row carries the
        // error.
        var results = await f.Validate<UserRecord>(Sheet(UserHeaders, UserRow("Ann", "ann@example.org"), UserRow("Bob", " ANN@example.org ")));

        Assert.Equal(2, results.Count);
        var duplicate = Assert.Single(results, r => r.ImportObject.FirstName["en-GB"] == "Bob");
        // The message shows the trimmed value with its original case.
        Assert.Equal("Duplicate email address 'ANN@example.org' found in the spreadsheet.", Assert.Single(duplicate.Messages).Message);
        Assert.Empty(Assert.Single(results, r => r.ImportObject.FirstName["en-GB"] == "Ann").Messages);
    }

    // Import
    [Fact]
    public async Task ImportRecords_Users_CreatesNewAndUpdatesExisting()
    {
        var creator = Guid.NewGuid();
        // The existing user has a Welsh first name and one group. The record below gives a blank
        // Welsh name and an empty last name, and neither may overwrite the stored values.
        var existing = new User { UserId = Guid.NewGuid(), OrganisationId = OrgId, FirstName = Tp("Old", "Hen"), LastName = Tp("Jones"),
            Email = "bob@example.org", Groups = new() { new Group { GroupId = Guid.NewGuid() } } };
        // Returning the user that was passed in lets the success message use the names that were
        // actually saved.
        f.Users.CreateUser(default, default, default, default, default, default).ReturnsForAnyArgs(c => c.Arg<User>());
        f.Users.UpdateUser(default, default, default, default).ReturnsForAnyArgs(c => c.Arg<User>());
        var records = new List<UserRecord>
        {
            new() { FirstName = Tp("Ann"), LastName = Tp("Smith"), Email = "ann@example.org", OrganisationId = OrgId, RoleId = RoleId,
                SendVerification = true, GroupRoleIdDictionary = new() { [f.Group] = RoleId } },
            new() { FirstName = Tp("Bob", " "), LastName = Tp(""), Email = "bob@example.org", RoleId = RoleId, User = existing,
                GroupRoleIdDictionary = new() { [new Group { GroupId = GroupId }] = RoleId } }
        };

        var result = await f.Service.ImportRecords(records, TenantId.ToString(), creator.ToString(), "token");

        // Bob's message uses the kept last name "Jones", because the empty imported value did not
        // replace it.
        Assert.Equal(new[] { "Ann Smith successfully imported", "Bob Jones successfully imported" }, result.Messages.Select(m => m.Message));
        await f.Users.Received(1).CreateUser(Arg.Is<User>(u => u.Email == "ann@example.org" && u.OrganisationId == OrgId && u.RoleId == RoleId
            && u.Groups.Single().GroupRoleId == RoleId), "token", TenantId.ToString(), true, false, creator);
        await f.Users.Received(1).UpdateUser(existing.UserId, existing, TenantId.ToString(), OrgId);
        // Two groups: the record's group is added to the existing one, not put in its place.
        Assert.Equal(("Bob", "Hen", "Jones", RoleId, 2), (existing.FirstName["en-GB"], existing.FirstName["cy-GB"], existing.LastName["en-GB"], existing.RoleId, existing.Groups.Count));
    }

    [Fact]
    public async Task ImportRecords_Groups_OneFailureBecomesMessageAndTheRestGoOn()
    {
        var existing = new Group { GroupId = GroupId, Name = Tp("Old") };
        // Every create throws. The failure must become a message while the next record still
        // imports.
        f.Groups.CreateGroup(default, default, default).ThrowsAsyncForAnyArgs(new InvalidOperationException("boom"));
        f.Groups.GetGroupById(GroupId).Returns(existing);
        f.Groups.UpdateGroup(default, default, default, default).ReturnsForAnyArgs(c => c.Arg<Group>());
        var records = new List<GroupRecord>
        {
            new() { Name = Tp("New"), GroupIdentifier = "N1", StartDate = "2025-01-01" },
            new() { GroupId = GroupId, Name = Tp("Maths"), EndDate = "2025-06-30", GroupTypeId = GroupTypeId, OrganisationId = OrgId }
        };

        var result = await f.Service.ImportRecords(records, TenantId.ToString(), Guid.NewGuid().ToString(), "token");

        Assert.Equal(new[] { "Error occurred while creating GroupRecord: boom", "Maths successfully imported" }, result.Messages.Select(m => m.Message));
        // The record's string StartDate is parsed into a DateTimeOffset on the group that is
        // saved.
        await f.Groups.Received(1).CreateGroup(Arg.Is<Group>(g => g.Reference == "N1" && g.StartDate == DateTimeOffset.Parse("2025-01-01")), TenantId.ToString(), Guid.Empty.ToString());
        Assert.Equal(("Maths", GroupTypeId, OrgId, DateTimeOffset.Parse("2025-06-30")), (existing.Name["en-GB"], existing.GroupTypeId, existing.OrganisationId, existing.EndDate));
        // Only saved objects appear in ImportedObjects; the failed create adds nothing.
        Assert.Same(existing, Assert.Single(result.ImportedObjects));
    }

    [Fact]
    public async Task ImportIntegrationGroups_ResolvesReferencesBeforeImporting()
    {
        f.Organisations.GetOrganisationIdByReferenceAsync("ORG1").Returns(OrgId);
        f.Groups.GetGroupIdByReferenceAsync("G1").Returns(GroupId);
        // The group type is looked up by reference within the resolved organisation. Its
        // translated name then replaces the reference on the record, so "CLASS" becomes "Class".
        f.GroupTypes.GetGroupTypeByReferenceAndOrg("CLASS", OrgId).Returns(new GroupType { GroupTypeId = GroupTypeId, Name = Tp("Class") });
        f.Groups.GetGroupById(GroupId).Returns(f.Group);
        f.Groups.UpdateGroup(default, default, default, default).ReturnsForAnyArgs(c => c.Arg<Group>());
        var record = new GroupRecord { GroupIdentifier = "G1", OrgReference = "ORG1", GroupTypeName = "CLASS", Name = Tp("Maths") };

        var result = await f.Service.ImportIntegrationGroups(new() { record }, TenantId.ToString(), "", "token", "en-GB");

        Assert.Equal(((Guid?)GroupId, OrgId, (Guid?)GroupTypeId, "Class"), (record.GroupId, record.OrganisationId, record.GroupTypeId, record.GroupTypeName));
        await f.Groups.Received(1).UpdateGroup(GroupId, Arg.Is<Group>(g => g.GroupTypeId == GroupTypeId && g.OrganisationId == OrgId), TenantId.ToString(), "");
        Assert.Equal("Maths successfully imported", Assert.Single(result.Messages).Message);
    }

    [Fact]
    public async Task ImportIntegrationOrganisations_ResolvesParentAndExisting_ThenUpdatesOrCreatesChild()
    {
        var existingId = Guid.NewGuid();
        // The existing organisation starts archived. Updating it through import must clear
        // Archived and keep Reference.
        var existing = new Organisation { OrganisationId = existingId, Name = Tp("Old"), Archived = true };
        f.Organisations.GetOrganisationIdByReferenceAsync("ORG1").Returns(OrgId);
        f.Organisations.GetOrganisationIdByReferenceAsync("OLD").Returns(existingId);
        f.Organisations.GetOrganisationByIdAsync(existingId).Returns(existing);
        f.Organisations.UpdateOrganisationAsync(default, default, default, default).ReturnsForAnyArgs(c => c.Arg<Organisation>());
        f.Organisations.CreateChildOrganisation(default, default, default, default).ReturnsForAnyArgs(c => c.Arg<Organisation>());
        var records = new List<OrganisationRecord>
        {
            new() { Reference = "OLD", ParentReference = "ORG1", Name = Tp("Renamed") },
            new() { Reference = "NEW", ParentReference = "ORG1", Name = Tp("Fresh"), SupportEmail = "help@example.org" }
        };

        var result = await f.Service.ImportIntegrationOrganisations(records, TenantId.ToString(), "", "token", "en-GB");

        Assert.Equal(new[] { "Renamed successfully imported", "Fresh successfully imported" }, result.Messages.Select(m => m.Message));
        await f.Organisations.Received(1).UpdateOrganisationAsync(existingId, existing, TenantId.ToString(), "");
        Assert.Equal(("Renamed", false, "OLD"), (existing.Name["en-GB"], existing.Archived, existing.Reference));
        // The new child is created under the parent id resolved from ParentReference, and it is
        // not archived.
        await f.Organisations.Received(1).CreateChildOrganisation(OrgId,
            Arg.Is<Organisation>(o => o.Reference == "NEW" && o.SupportEmail == "help@example.org" && !o.Archived), TenantId.ToString(), Guid.Empty.ToString());
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task ImportIntegration_MissingOrganisation_ThrowsBeforeImportingAny(bool groups)
    {
        // Only ORG1 resolves. The unknown reference in the second record must fail the whole call
        // before the first record is created, so all references are resolved up front.
        f.Organisations.GetOrganisationIdByReferenceAsync("ORG1").Returns(OrgId);

        var error = await Assert.ThrowsAsync<Exception>(() => groups
            ? f.Service.ImportIntegrationGroups(new() { new() { OrgReference = "ORG1" }, new() { OrgReference = "NOPE" } }, TenantId.ToString(), "", "t", "en-GB")
            : f.Service.ImportIntegrationOrganisations(new() { new() { ParentReference = "ORG1" }, new() { ParentReference = "NOPE" } }, TenantId.ToString(), "", "t", "en-GB"));

        Assert.Contains("must have a valid organisation id - organisation matching on NOPE does not exist", error.Message);
        await f.Groups.DidNotReceiveWithAnyArgs().CreateGroup(default, default, default);
        await f.Organisations.DidNotReceiveWithAnyArgs().CreateChildOrganisation(default, default, default, default);
    }

    /// <summary>
    /// Ann fills every optional field. Bob has no status, SSO or groups and is archived, so the
    /// round trip has to survive empty cells. His MainRole differs from Ann's only in case, and
    /// both must resolve to RoleId.
    /// </summary>
    private List<UserRecord> ExportableUsers() => new()
    {
        new() { UserIdentifier = "ann@example.org", FirstName = Tp("Ann", "Ann-cy"), LastName = Tp("Smith"), Email = "ann@example.org",
            ExternalIdentifier = "L-1", OrgReference = "ORG1", MainRole = "LEARNER", UserStatusName = "Active", User = new() { UserId = Guid.NewGuid() },
            UserExternalAuthentications = new() { new() { TechnicalProfileId = "azure", SSOIdentifier = "ann-sso" } },
            GroupRoleDictionary = new() { ["G1"] = "LEARNER" } },
        new() { UserIdentifier = "bob@example.org", FirstName = Tp("Bob"), LastName = Tp("Jones"), Email = "bob@example.org",
            OrgReference = "ORG1", MainRole = "Learner", Archived = true, User = new() { UserId = Guid.NewGuid() } }
    };

    // Export
    [Fact]
    public async Task ExportRecords_Users_MatchesTemplateAndReimports()
    {
        var users = ExportableUsers();
        // The bool passed to ExportRecords reaches GetUsersForBulkExport; this substitute answers
        // only for false.
        f.Users.GetUsersForBulkExport(OrgId, false).Returns(users);
        // On re-import both identifiers map to the exported users, so the rows are read as
        // updates.
        f.Users.GetUsersByIdentifiers(default).ReturnsForAnyArgs(new Dictionary<string, User> { ["ann@example.org"] = users[0].User, ["bob@example.org"] = users[1].User });

        var xlsx = await f.Service.ExportRecords<UserRecord>(TenantId, OrgId, Guid.NewGuid(), RoleId, false, false, "Organisation", "en-GB");

        var template = HeaderRow(Read(await f.Service.GenerateImportTemplate<UserRecord>(TenantId.ToString(), OrgId.ToString(), "en-GB")));
        // The export has every template column except SendVerification.
        Assert.Equal(template.Where(h => h != "SendVerification"), HeaderRow(Read(xlsx)));
        var results = await f.Validate<UserRecord>(new MemoryStream(xlsx));
        Assert.Equal(2, results.Count);
        var ann = results.Single(r => r.ImportObject.Email == "ann@example.org");
        var a = ann.ImportObject;
        Assert.Equal(("Ann-cy", "L-1", OrgId, RoleId, StatusId, "ann-sso"), (a.FirstName["cy-GB"], a.ExternalIdentifier, a.OrganisationId, a.RoleId, a.UserStatusId, a.UserExternalAuthentications.Single().SSOIdentifier));
        Assert.Equal(RoleId, a.GroupRoleIdDictionary[f.Group]);
        Assert.DoesNotContain(ann.Messages, m => m.MessageType == "Error");
        var bob = results.Single(r => r.ImportObject.Email == "bob@example.org");
        Assert.Equal((true, RoleId, users[1].User), (bob.ImportObject.Archived, bob.ImportObject.RoleId, bob.ImportObject.User));
        // Bob has no status: the export writes an empty text cell, which import must read as no status.
        Assert.Null(bob.ImportObject.UserStatusId);
        Assert.DoesNotContain(bob.Messages, m => m.MessageType == "Error");
    }

    /// <summary>
    /// Organisation visibility without a group role exports every user. A group role, or Group
    /// visibility, limits the export to members of the caller's groups.
    /// </summary>
    [Theory]
    [InlineData("Organisation", false, "ann@example.org,bob@example.org")]
    [InlineData("Organisation", true, "bob@example.org")]
    [InlineData("Group", false, "bob@example.org")]
    public async Task ExportRecords_Users_LimitedToCallersGroupMembersUnlessOrganisationVisibility(string visibility, bool isGroupRole, string emails)
    {
        var users = ExportableUsers();
        var caller = Guid.NewGuid();
        f.Users.GetUsersForBulkExport(OrgId, true).Returns(users);
        f.Groups.GetUserIdsByGroupMembership(caller, RoleId).Returns(new List<Guid> { users[1].User.UserId });

        var sheet = Read(await f.Service.ExportRecords<UserRecord>(TenantId, OrgId, caller, RoleId, true, isGroupRole, visibility, "en-GB"));

        // ClosedXML columns are 1-based; Skip(1) below drops the header row.
        var emailColumn = HeaderRow(sheet).IndexOf("Email") + 1;
        Assert.Equal(emails, string.Join(",", sheet.RowsUsed().Skip(1).Select(r => r.Cell(emailColumn).GetString())));
    }

    [Fact]
    public async Task ExportRecords_Groups_WritesTemplateColumnsForCallersGroups()
    {
        var caller = Guid.NewGuid();
        f.Groups.GetGroupsForBulkExport(OrgId, false).Returns(new List<GroupRecord>
        {
            new() { GroupId = GroupId, GroupIdentifier = "G1", Name = Tp("Maths", "Mathemateg"), GroupTypeName = "Class", OrgReference = "ORG1", StartDate = "2025-01-01" },
            new() { GroupId = Guid.NewGuid(), GroupIdentifier = "G2", Name = Tp("Art") }
        });
        // Only G1 belongs to the caller, so under Group visibility G2 is not written and the last
        // used row is 2 (header plus one row).
        f.Groups.GetGroupIdsForUserId(caller, RoleId).Returns(new List<Guid> { GroupId });

        var sheet = Read(await f.Service.ExportRecords<GroupRecord>(TenantId, OrgId, caller, RoleId, false, false, "Group", "en-GB"));

        Assert.Equal(GroupHeaders, HeaderRow(sheet));
        Assert.Equal(2, sheet.LastRowUsed().RowNumber());
        // Missing values, such as G1's empty descriptions and end date, are written as empty
        // cells.
        Assert.Equal(new[] { "G1", "Maths", "Mathemateg", "", "", "Class", "ORG1", "2025-01-01", "" },
            Enumerable.Range(1, GroupHeaders.Length).Select(c => sheet.Cell(2, c).GetString()));
    }

    [Fact]
    public async Task ExportRecords_Organisations_NotSupported()
    {
        await Assert.ThrowsAsync<NotSupportedException>(() =>
            f.Service.ExportRecords<OrganisationRecord>(TenantId, OrgId, Guid.NewGuid(), RoleId, false, false, "Organisation", "en-GB"));
    }
}
