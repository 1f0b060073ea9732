// Stand-in for the ExcelDataReader.DataSet package, which no registry serves: reads every sheet of
// an IExcelDataReader into a DataTable of a DataSet. Only what this library calls is here.
using System.Data;

namespace ExcelDataReader;

public class ExcelDataSetConfiguration
{
    /// <summary>
    /// Gives the settings of each sheet's table; called once per sheet.
    /// </summary>
    public Func<IExcelDataReader, ExcelDataTableConfiguration> ConfigureDataTable { get; set; }
}

public class ExcelDataTableConfiguration
{
    /// <summary>
    /// When true, the sheet's first row names the columns instead of being a data row.
    /// </summary>
    public bool UseHeaderRow { get; set; }
}

public static class ExcelDataReaderExtensions
{
    public static DataSet AsDataSet(this IExcelDataReader reader, ExcelDataSetConfiguration configuration = null)
    {
        var dataSet = new DataSet();
        do
        {
            var tableConfiguration = configuration?.ConfigureDataTable?.Invoke(reader) ?? new ExcelDataTableConfiguration();
            dataSet.Tables.Add(ReadTable(reader, tableConfiguration));
        }
        while (reader.NextResult());
        return dataSet;
    }

    private static DataTable ReadTable(IExcelDataReader reader, ExcelDataTableConfiguration configuration)
    {
        var table = new DataTable(reader.Name);
        var headerPending = configuration.UseHeaderRow;
        while (reader.Read())
        {
            while (table.Columns.Count < reader.FieldCount)
            {
                var name = headerPending ? Convert.ToString(reader.GetValue(table.Columns.Count)) : null;
                table.Columns.Add(string.IsNullOrEmpty(name) || table.Columns.Contains(name) ? $"Column{table.Columns.Count}" : name, typeof(object));
            }
            if (headerPending)
            {
                headerPending = false;
                continue;
            }
            var values = new object[table.Columns.Count];
            for (var i = 0; i < reader.FieldCount; i++)
            {
                values[i] = reader.GetValue(i) ?? DBNull.Value;
            }
            table.Rows.Add(values);
        }
        return table;
    }
}
