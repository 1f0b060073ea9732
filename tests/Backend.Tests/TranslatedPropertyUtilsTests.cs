/*
 * Tests TranslatedPropertyUtils. TrimValues trims each value in place, returns the same instance
 * and passes null through. GetTranslationValue returns the requested language's value when it is
 * non-empty, otherwise the first non-empty value. It returns an empty string when there is no
 * value or the property is null.
 */
using Administration.Data.Models.Structure;
using Administration.Data.Utility;

namespace Backend.Tests;

public class TranslatedPropertyUtilsTests
{
    [Fact]
    public void TrimValues_trims_in_place_and_keeps_nulls()
    {
        var property = new TranslatedProperty { ["en-GB"] = "  Team ", ["fi-FI"] = null };

        var result = TranslatedPropertyUtils.TrimValues(property);

        Assert.Same(property, result);
        Assert.Equal("Team", property["en-GB"]);
        Assert.Null(property["fi-FI"]);
        Assert.Null(TranslatedPropertyUtils.TrimValues(null));
    }

    [Theory]
    [InlineData("sv-SE", "Hej")]
    [InlineData("fi-FI", "Hello")]
    public void GetTranslationValue_picks_default_or_first_non_empty(string language, string expected)
    {
        // fi-FI is empty, so asking for it falls back to en-GB, the first non-empty entry in
        // insertion order. sv-SE has its own value.
        var property = new TranslatedProperty { ["fi-FI"] = "", ["en-GB"] = "Hello", ["sv-SE"] = "Hej" };

        Assert.Equal(expected, property.GetTranslationValue(language));
    }

    [Fact]
    public void GetTranslationValue_without_any_value_gives_empty()
    {
        Assert.Equal("", new TranslatedProperty { ["en-GB"] = "", ["fi-FI"] = null }.GetTranslationValue("en-GB"));
        // The call on a null reference works only because GetTranslationValue is an extension
        // method, and it must give an empty string.
        Assert.Equal("", ((TranslatedProperty)null).GetTranslationValue("en-GB"));
    }
}
