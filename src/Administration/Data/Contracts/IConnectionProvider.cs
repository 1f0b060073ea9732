using Microsoft.Data.SqlClient;

namespace Administration.Data.Contracts;

/// <summary>
/// Runs SQL against the administration database. The query forms read FOR JSON output and
/// deserialize it; the scalar forms read the first column.
/// </summary>
public interface IConnectionProvider
{
    /// <summary>
    /// Returns default when the query gives no rows.
    /// </summary>
    Task<T> ExecuteQueryAsync<T>(string sql, params SqlParameter[] parameters);
    /// <summary>
    /// Returns an empty list when the query gives no rows.
    /// </summary>
    Task<List<T>> ExecuteListQueryAsync<T>(string sql, params SqlParameter[] parameters);
    Task<List<T>> ExecuteListQueryAsync<T>(string sql, SqlParameter parameter1, SqlParameter parameter2, int commandTimeout);
    Task<T> ExecuteScalarAsync<T>(string sql, params SqlParameter[] parameters);
    List<T> ExecuteListScalarQuery<T>(string sql, params SqlParameter[] parameters);
    Task<List<T>> ExecuteListScalarQueryAsync<T>(string sql, params SqlParameter[] parameters);
    Task<T> ExecuteScalarStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);
    Task<List<T>> ExecuteListScalarQueryStoredProcedureAsync<T>(string storedProcedure, params SqlParameter[] parameters);
    Task ExecuteNonQueryStoredProcedureAsync(string storedProcedure, params SqlParameter[] parameters);
}
