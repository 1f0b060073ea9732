/*
 * Checks how group and user import records validate under data annotations. Each test builds a
 * record that is valid except for the organisation id or the dates it is given. Records with a
 * non-empty organisation id and ordered or absent dates give no results. An empty organisation id,
 * or each bad date case, gives exactly one result with a fixed message.
 */
using System.ComponentModel.DataAnnotations;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Backend.Tests;

public class ImportRecordValidationTests
{
    /// <summary>
    /// The message is compared exactly, including its OrgReference prefix, so any change in its
    /// wording breaks the organisation test.
    /// </summary>
    private const string NoOrganisation = "OrgReference: The record has no organisation.";

    private static List<ValidationResult> Validate(object record)
    {
        var results = new List<ValidationResult>();
        // With validateAllProperties set to true, every validation attribute on the properties
        // runs; without it, only [Required] attributes are checked.
        Validator.TryValidateObject(record, new ValidationContext(record), results, validateAllProperties: true);
        return results;
    }

    /// <summary>
    /// Every field other than the dates and the organisation id is filled, so any failure comes
    /// from the arguments.
    /// </summary>
    private static GroupRecord Group(string? start, string? end, Guid organisationId) => new()
    {
        Name = new TranslatedProperty { ["en-GB"] = "Team" },
        GroupTypeName = "Class",
        OrgReference = "ORG1",
        StartDate = start,
        EndDate = end,
        OrganisationId = organisationId,
    };

    /// <summary>
    /// The user record is complete apart from the organisation id, which the caller chooses.
    /// </summary>
    private static UserRecord User(Guid organisationId) => new()
    {
        FirstName = new TranslatedProperty { ["en-GB"] = "Ann" },
        LastName = new TranslatedProperty { ["en-GB"] = "Lee" },
        Email = "ann@example.com",
        OrgReference = "ORG1",
        MainRole = "Learner",
        OrganisationId = organisationId,
    };

    [Fact]
    public void Records_with_organisation_and_ordered_dates_pass()
    {
        Assert.Empty(Validate(Group("2024-01-01", "2024-12-31", Guid.NewGuid())));
        Assert.Empty(Validate(User(Guid.NewGuid())));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void Empty_organisation_id_fails(bool group)
    {
        // The group case has no dates, so only the organisation check can fail. Assert.Single also
        // shows that the message is not repeated.
        var results = Validate(group ? Group(null, null, Guid.Empty) : User(Guid.Empty));

        Assert.Equal(NoOrganisation, Assert.Single(results).ErrorMessage);
    }

    [Theory]
    [InlineData("2024-02-01", "2024-01-31", "Start date must be earlier than or equal to end date.")]
    [InlineData(null, "2024-01-31", "Start date must be provided if end date is provided.")]
    [InlineData("not a date", "2024-01-31", "Invalid start date format.")]
    [InlineData("2024-01-01", "not a date", "Invalid end date format.")]
    public void Bad_date_range_fails(string? start, string? end, string message)
    {
        // Each row triggers one date rule. A start of 1 Feb with an end of 31 Jan is reversed. An
        // end without a start is refused. An unparsable start or end gives its own message.
        var result = Assert.Single(Validate(Group(start, end, Guid.NewGuid())));

        Assert.Equal(message, result.ErrorMessage);
    }

    [Theory]
    [InlineData("2024-01-31", "2024-01-31")]
    [InlineData("2024-01-31", null)]
    [InlineData(null, null)]
    public void Equal_open_or_absent_dates_pass(string? start, string? end)
    {
        // Equal dates pass, so the order rule is inclusive. A start with no end passes, and so do
        // two absent dates.
        Assert.Empty(Validate(Group(start, end, Guid.NewGuid())));
    }
}
