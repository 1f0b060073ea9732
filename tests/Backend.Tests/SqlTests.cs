/*
 * Checks that the Sql helpers build table-valued parameters. Each result is a Structured
 * SqlParameter with the given name and type name. Its value is a one-column DataTable whose rows
 * keep the input order.
 */
using System.Data;
using Administration.Data.Utility;
using Microsoft.Data.SqlClient;

namespace Backend.Tests;

public class SqlTests
{
    /// <summary>
    /// Row values are compared as strings, so the GUID and string lists share one check.
    /// Assert.Equal compares the sequences item by item, so order matters.
    /// </summary>
    private static void AssertList(SqlParameter parameter, string name, string typeName, IEnumerable<string> values)
    {
        Assert.Equal(name, parameter.ParameterName);
        Assert.Equal(SqlDbType.Structured, parameter.SqlDbType);
        Assert.Equal(typeName, parameter.TypeName);
        var table = Assert.IsType<DataTable>(parameter.Value);
        Assert.Single(table.Columns);
        Assert.Equal(values, table.Rows.Cast<DataRow>().Select(r => r[0].ToString()));
    }

    [Fact]
    public void GuidIdListParameter_holds_guids_in_order()
    {
        var guids = new List<Guid> { Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid() };

        AssertList(Sql.GuidIdListParameter("@ids", guids), "@ids", "dbo.GuidIdList", guids.Select(g => g.ToString()));
    }

    [Fact]
    public void StringListParameter_holds_strings_in_order()
    {
        // The input is not sorted, so a helper that sorted its values would fail the order check.
        var references = new List<string> { "B2", "A1", "C3" };

        AssertList(Sql.StringListParameter("@refs", references), "@refs", "dbo.StringList", references);
    }
}
