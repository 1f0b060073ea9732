/*
 * Builds table-valued SqlParameters from lists. Each item goes into a one-column DataTable row,
 * and the parameter is marked Structured with the name of a server-side table type.
 */
using Microsoft.Data.SqlClient;
using System;
using System.Data;
using System.Collections.Generic;

namespace Administration.Data.Utility
{
    public static class Sql
    {
        const string ColumnId = "GuidId";
        const string TypeName = "dbo.GuidIdList";
        const string StringList = "dbo.StringList";

        public static SqlParameter GuidIdListParameter(string name, List<Guid> guids)
        {
            // Create a data table to store the list of GUIDs   
            var table = new DataTable();
            // The column has no type given, so DataTable makes it a string column.
            table.Columns.Add(ColumnId);
            // An empty list gives an empty table. A null list throws when the loop starts.
            foreach (var guid in guids)
            {
                var row = table.NewRow();
                row[ColumnId] = guid;
                table.Rows.Add(row);
            }

            return new SqlParameter
            {
                ParameterName = name,
                Value = table,
                SqlDbType = SqlDbType.Structured,
                TypeName = TypeName,
            };
        }

        public static SqlParameter StringListParameter(string name, List<string> references)
        {
            // Create a data table to store the list of strings
            var table = new DataTable();
            // Strings use the same column name as the Guid list; only the table type name differs.
            table.Columns.Add(ColumnId);
            foreach (var reference in references)
            {
                var row = table.NewRow();
                row[ColumnId] = reference;
                table.Rows.Add(row);
            }

            return new SqlParameter
            {
                ParameterName = name,
                Value = table,
                SqlDbType = SqlDbType.Structured,
                TypeName = StringList,
            };
        }
    }
}
