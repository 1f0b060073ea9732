/*
 * Stores an uploaded file in a tenant's blob container, stores a JSON record linked to the
 * returned file id, and reads either back by id.
 */
using Microsoft.AspNetCore.Http;

namespace Administration.Data.Contracts;

public interface IAzureStorageService
{
    Task<string> StoreFileAsync(IFormFile file, string containerName, string tenantId, string userId);
    Task<Stream> GetFileByIdAsync(string containerName, string fileId);
    Task<string> StoreJsonAsync(string fileId, string jsonContent, string containerName, string tenantId, string userId);
    Task<string> GetJsonByIdAsync(string containerName, string fileId);
}
