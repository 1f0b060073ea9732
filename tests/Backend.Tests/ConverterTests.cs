using System.Globalization;
using System.Text.Json;
using Administration.Converters;
using Administration.Data.Models.Structure;

namespace Backend.Tests;

public class ConverterTests
{
    private class Item
    {
        public RoleVisibility Visibility { get; set; }
        public DateTimeOffset Date { get; set; }
    }

    private static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new JsonIntEnumConverter<RoleVisibility>(), new NullableDateTimeOffsetConverter() },
    };

    [Fact]
    public void Item_round_trips_with_enum_as_number_and_date_as_string()
    {
        var item = new Item { Visibility = RoleVisibility.External, Date = new DateTimeOffset(2024, 5, 1, 10, 0, 0, TimeSpan.FromHours(2)) };

        var json = JsonSerializer.Serialize(item, Options);
        var back = JsonSerializer.Deserialize<Item>(json, Options);

        Assert.Equal("""{"Visibility":3,"Date":"2024-05-01T10:00:00+02:00"}""", json);
        Assert.Equal(RoleVisibility.External, back.Visibility);
        Assert.Equal(item.Date, back.Date);
        Assert.Equal(item.Date.Offset, back.Date.Offset);
    }

    [Theory]
    [InlineData("2", RoleVisibility.Organisation)]
    [InlineData("\"eXternalOrganisation\"", RoleVisibility.ExternalOrganisation)]
    public void Enum_reads_number_or_case_insensitive_name(string json, RoleVisibility expected)
    {
        Assert.Equal(expected, JsonSerializer.Deserialize<RoleVisibility>(json, Options));
    }

    [Theory]
    [InlineData("\"Nobody\"")]
    [InlineData("true")]
    public void Enum_rejects_unknown_name_or_wrong_token(string json)
    {
        Assert.Throws<JsonException>(() => JsonSerializer.Deserialize<RoleVisibility>(json, Options));
    }

    [Theory]
    [InlineData("0001-01-01T00:00:00+00:00")]
    [InlineData("9999-12-31T23:59:59.9999999+00:00")]
    public void Min_and_max_date_are_written_as_null_and_read_back_as_min(string value)
    {
        var item = new Item { Date = DateTimeOffset.Parse(value, CultureInfo.InvariantCulture) };

        var json = JsonSerializer.Serialize(item, Options);

        Assert.Equal("""{"Visibility":0,"Date":null}""", json);
        Assert.Equal(DateTimeOffset.MinValue, JsonSerializer.Deserialize<Item>(json, Options).Date);
    }
}
