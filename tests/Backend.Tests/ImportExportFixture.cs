using System.Text.Json;
using Administration.Data;
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Services;
using ClosedXML.Excel;
using Microsoft.Extensions.Logging.Abstractions;
using NSubstitute;
using Synemex.Tenant.Core.Models;
using Tenant = Administration.Data.Models.Structure.Tenant;

namespace Backend.Tests;

/// <summary>
/// ImportExportService built as a caller builds it. The doubles hold a tenant with languages en-GB (default)
/// and cy-GB, one organisation ORG1, one role LEARNER, one group G1, one status Active, one group type Class,
/// a default SSO provider and a non-default one (Azure), and the external-identifier term "learner number".
/// </summary>
public class ImportExportFixture
{
    public static readonly Guid TenantId = Guid.NewGuid(), OrgId = Guid.NewGuid(), RoleId = Guid.NewGuid(),
        GroupId = Guid.NewGuid(), StatusId = Guid.NewGuid(), GroupTypeId = Guid.NewGuid();

    public static readonly string[] UserHeaders =
    {
        "UserIdentifier", "FirstName(en-GB)", "FirstName(cy-GB)", "LastName(en-GB)", "LastName(cy-GB)", "Email",
        "Learner Number", "Reference", "OrgReference", "MainRole", "UserStatusName", "Azure (SSO Identifier)",
        "Archived", "GroupReference1", "GroupRole1"
    };

    public static readonly string[] GroupHeaders =
    {
        "GroupIdentifier", "Name(en-GB)", "Name(cy-GB)", "Description(en-GB)", "Description(cy-GB)",
        "GroupTypeName", "OrgReference", "StartDate", "EndDate"
    };

    public readonly IOrganisationDataService Organisations = Substitute.For<IOrganisationDataService>();
    public readonly IGroupTypeDataService GroupTypes = Substitute.For<IGroupTypeDataService>();
    public readonly IGroupDataService Groups = Substitute.For<IGroupDataService>();
    public readonly IUserDataService Users = Substitute.For<IUserDataService>();
    public readonly IRoleDataService Roles = Substitute.For<IRoleDataService>();
    public readonly ITenantDataService Tenants = Substitute.For<ITenantDataService>();
    public readonly IUserStatusDataService Statuses = Substitute.For<IUserStatusDataService>();
    public readonly ICustomPropertyService CustomProperties = Substitute.For<ICustomPropertyService>();
    public readonly ITerminologyDataService Terms = Substitute.For<ITerminologyDataService>();
    public readonly Tenant Tenant = new();
    public readonly Group Group = new() { GroupId = GroupId, Reference = "G1", Name = Tp("Maths") };
    public readonly ImportExportService Service;

    // As ExcelDataReader asks of its host on .NET (Core): register the code pages at start-up.
    static ImportExportFixture() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

    public ImportExportFixture()
    {
        Tenants.GetTenant(TenantId).Returns(Tenant);
        Tenants.GetTenantLanguages(TenantId).Returns(new List<LocalizationModel>
        {
            new() { Name = "en-GB", LanguageCode = "en", CountryCode = "GB", Default = true },
            new() { Name = "cy-GB", LanguageCode = "cy", CountryCode = "GB" }
        });
        Tenants.GetTenantExternalAuthentication(TenantId).Returns(new List<ExternalAuthentication>
        {
            new() { Name = "Local", TechnicalProfileId = "local", Default = true },
            new() { Name = "Azure", TechnicalProfileId = "azure" }
        });
        Terms.GetSingleTerminologyValueFromLanguage(default, default, default).ReturnsForAnyArgs("learner number");
        CustomProperties.GetUserCustomPropertiesAndDescendants().Returns(new List<UserCustomProperty>());
        Statuses.GetAllUserStatuses().Returns(new List<UserStatus> { new() { UserStatusId = StatusId, Name = Tp("Active", "Gweithredol") } });
        Roles.GetAllRoles().Returns(new List<Role> { new() { RoleId = RoleId, Reference = "LEARNER", Name = Tp("Learner", "Dysgwr") } });
        Organisations.GetOrganisationsByReferencesAsync(default).ReturnsForAnyArgs(
            new Dictionary<string, Organisation> { ["ORG1"] = new() { OrganisationId = OrgId, Reference = "ORG1" } });
        Groups.GetGroupsByReferencesAsync(default).ReturnsForAnyArgs(new Dictionary<string, Group> { ["G1"] = Group });
        GroupTypes.GetGroupTypes(default).ReturnsForAnyArgs(new List<GroupType>());
        GroupTypes.GetGroupTypes(OrgId).Returns(new List<GroupType> { new() { GroupTypeId = GroupTypeId, Name = Tp("Class") } });
        Users.GetUsersByIdentifiers(default).ReturnsForAnyArgs(new Dictionary<string, User>());
        Users.GetUsersOutsideHierarchyByIdentifiers(default, default).ReturnsForAnyArgs(new Dictionary<string, Guid>());

        Service = new ImportExportService(Substitute.For<IConnectionProvider>(), new JsonSerializerOptions(), Organisations,
            GroupTypes, Groups, Users, Roles, Tenants, Statuses, CustomProperties, new EFCoreODataProvider(), Terms,
            NullLogger<ImportExportService>.Instance);
    }

    public static TranslatedProperty Tp(string en, string cy = null)
    {
        var property = new TranslatedProperty { ["en-GB"] = en };
        if (cy != null) property["cy-GB"] = cy;
        return property;
    }

    public Task<List<ValidationResult<T>>> Validate<T>(Stream sheet) where T : IImportRecord, new() =>
        Service.ValidateImportRecordsFromStream<T>(sheet, TenantId.ToString(), OrgId.ToString(), "/1/", "en-GB");

    /// <summary>An xlsx with the given header row and one row per dictionary (column name to text; null leaves the cell blank).</summary>
    public static MemoryStream Sheet(IEnumerable<string> headers, params Dictionary<string, string>[] rows)
    {
        using var workbook = new XLWorkbook();
        var sheet = workbook.AddWorksheet("Sheet1");
        var columns = headers.ToList();
        for (var c = 0; c < columns.Count; c++)
        {
            sheet.Cell(1, c + 1).Value = columns[c];
            for (var r = 0; r < rows.Length; r++)
                if (rows[r].TryGetValue(columns[c], out var text) && text != null) sheet.Cell(r + 2, c + 1).Value = text;
        }
        var stream = new MemoryStream();
        workbook.SaveAs(stream);
        stream.Position = 0;
        return stream;
    }

    /// <summary>The first worksheet of an xlsx.</summary>
    public static IXLWorksheet Read(byte[] xlsx) => new XLWorkbook(new MemoryStream(xlsx)).Worksheet(1);

    public static List<string> HeaderRow(IXLWorksheet sheet) =>
        sheet.Row(1).CellsUsed().Select(c => c.GetString()).ToList();
}
