namespace Administration.Data.Contracts;

/// <summary>
/// Sends JSON to another service of the product; the caller hands in the implementation.
/// </summary>
public interface IDataClient
{
    Task SendAsync(string baseUrl, string path, string authToken, string json);
}
