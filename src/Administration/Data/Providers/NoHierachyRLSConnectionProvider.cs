using System.Data;
using System.Text;
using System.Text.Json;
using Administration.Data.Contracts;
using Microsoft.Data.SqlClient;

namespace Administration.Data.Providers;

/// <summary>
/// Runs SQL on a connection of its own with no organisation hierarchy filtering, so callers can
/// reach rows outside their own branch of the hierarchy.
/// </summary>
public class NoHierachyRLSConnectionProvider : IConnectionProvider
{
    private readonly string _connectionString;
    private readonly JsonSerializerOptions _jsonSerializerOptions;

    public NoHierachyRLSConnectionProvider(string connectionString, JsonSerializerOptions jsonSerializerOptions)
    {
        _connectionString = connectionString;
        _jsonSerializerOptions = jsonSerializerOptions;
    }

    public async Task<T> ExecuteQueryAsync<T>(string sql, params SqlParameter[] parameters)
    {
        var json = await ReadJsonAsync(sql, CommandType.Text, parameters, null);
        return json.Length == 0 ? default : JsonSerializer.Deserialize<T>(json, _jsonSerializerOptions);
    }

    public Task<List<T>> ExecuteListQueryAsync<T>(string sql, params SqlParameter[] parameters)
    {
        return ReadListAsync<T>(sql, parameters, null);
    }

    public Task<List<T>> ExecuteListQueryAsync<T>(string sql, SqlParameter parameter1, SqlParameter parameter2, int commandTimeout)
    {
        return ReadListAsync<T>(sql, new[] { parameter1, parameter2 }, commandTimeout);
    }

    public Task<T> ExecuteScalarAsync<T>(string sql, params SqlParameter[] parameters)
    {
        return ReadScalarAsync<T>(sql, CommandType.Text, parameters);
    }

    public List<T> ExecuteListScalarQuery<T>(string sql, params SqlParameter[] parameters)
    {
        using var connection = new SqlConnection(_connectionString);
        using var command = CreateCommand(connection, sql, CommandType.Text, parameters, null);
        connection.Open();
        using var reader = command.ExecuteReader();
        var values = new List<T>();
        while (reader.Read())
        {
            values.Add(FromDb<T>(reader.GetValue(0)));
        }
        return values;
    }

    public Task<List<T>> ExecuteListScalarQueryAsync<T>(string sql, params SqlParameter[] parameters)
    {
        return ReadScalarListAsync<T>(sql, CommandType.Text, parameters);
    }

    public Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters)
    {
        return ReadScalarAsync<T>(storedProcedure, CommandType.StoredProcedure, parameters);
    }

    public Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters)
    {
        return ReadScalarListAsync<T>(storedProcedure, CommandType.StoredProcedure, parameters);
    }

    public async Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, params SqlParameter[] parameters)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = CreateCommand(connection, storedProcedure, CommandType.StoredProcedure, parameters, null);
        await connection.OpenAsync();
        await command.ExecuteNonQueryAsync();
    }

    private async Task<List<T>> ReadListAsync<T>(string sql, SqlParameter[] parameters, int? commandTimeout)
    {
        var json = await ReadJsonAsync(sql, CommandType.Text, parameters, commandTimeout);
        return json.Length == 0 ? new List<T>() : JsonSerializer.Deserialize<List<T>>(json, _jsonSerializerOptions);
    }

    /// <summary>
    /// SQL Server splits FOR JSON output over several rows, so the first column of every row is
    /// joined. No rows give an empty string.
    /// </summary>
    private async Task<string> ReadJsonAsync(string sql, CommandType commandType, SqlParameter[] parameters, int? commandTimeout)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = CreateCommand(connection, sql, commandType, parameters, commandTimeout);
        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        var json = new StringBuilder();
        while (await reader.ReadAsync())
        {
            if (!await reader.IsDBNullAsync(0))
            {
                json.Append(reader.GetValue(0));
            }
        }
        return json.ToString();
    }

    private async Task<T> ReadScalarAsync<T>(string sql, CommandType commandType, SqlParameter[] parameters)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = CreateCommand(connection, sql, commandType, parameters, null);
        await connection.OpenAsync();
        return FromDb<T>(await command.ExecuteScalarAsync());
    }

    private async Task<List<T>> ReadScalarListAsync<T>(string sql, CommandType commandType, SqlParameter[] parameters)
    {
        await using var connection = new SqlConnection(_connectionString);
        await using var command = CreateCommand(connection, sql, commandType, parameters, null);
        await connection.OpenAsync();
        await using var reader = await command.ExecuteReaderAsync();
        var values = new List<T>();
        while (await reader.ReadAsync())
        {
            values.Add(FromDb<T>(reader.GetValue(0)));
        }
        return values;
    }

    private static SqlCommand CreateCommand(SqlConnection connection, string sql, CommandType commandType, SqlParameter[] parameters, int? commandTimeout)
    {
        var command = new SqlCommand(sql, connection) { CommandType = commandType };
        if (commandTimeout.HasValue)
        {
            command.CommandTimeout = commandTimeout.Value;
        }
        command.Parameters.AddRange(parameters);
        return command;
    }

    /// <summary>
    /// A missing value or NULL gives default, so nullable types come back as null.
    /// </summary>
    private static T FromDb<T>(object value)
    {
        return value == null || value is DBNull ? default : (T)value;
    }
}
