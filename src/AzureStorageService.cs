/*
 * Stores and reads uploaded files and JSON text in Azure Blob Storage through one
 * BlobServiceClient. The client is built from the configured import account URI and
 * DefaultAzureCredential. StoreFileAsync returns a blob path, which callers then use as the fileId
 * for GetFileByIdAsync and StoreJsonAsync. StoreJsonAsync returns the path that GetJsonByIdAsync
 * reads. Every method logs a failure and rethrows the same exception.
 */
using System;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Administration.Data.Contracts;
using Administration.Data.Models.Options;
using Azure.Identity;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

public class AzureStorageService : IAzureStorageService
{
    private readonly BlobServiceClient _importBlobServiceClient;
    private readonly ILogger _logger;

    public AzureStorageService(ILogger<AzureStorageService> log, IOptions<AzureStorageImportConnectionDetails> azureStorageImportConnectionDetailsOptions)
    {
        var azureStorageImportConnectionDetails = azureStorageImportConnectionDetailsOptions.Value;
        // DefaultAzureCredential tries a chain of sources, such as environment variables, managed
        // identity and developer tool sign-ins.
        DefaultAzureCredential credential = new DefaultAzureCredential();

        // ImportStorageAccount must be an absolute URI, or the Uri constructor throws.
        _importBlobServiceClient = new BlobServiceClient(new Uri(azureStorageImportConnectionDetails.ImportStorageAccount), credential);

        _logger = log;
    }

    public async Task<string> StoreFileAsync(IFormFile file, string containerName, string tenantId, string userId)
    {
        try
        {
            // The container is not created here. Uploads to a container that does not exist fail.
            var containerClient = _importBlobServiceClient.GetBlobContainerClient(containerName);

            // Lowercasing keeps paths consistent. Example: tenant "ABC" and user "U1" give
            // "abc/u1/" followed by a new GUID. A null id throws inside the try, so it is logged
            // and rethrown.
            var prefix = tenantId.ToLower() + "/" + userId.ToLower() + "/";
            var fileId = Guid.NewGuid().ToString();
            string blobPath = prefix + fileId;

            BlobClient blobClient = containerClient.GetBlobClient(blobPath);

            using var stream = file.OpenReadStream();

            // UploadAsync without overwrite fails if the blob already exists. The fresh GUID makes
            // a clash unlikely.
            await blobClient.UploadAsync(stream);

            return blobPath;

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error storing file to Azure Blob Storage");
            throw;
        }
    }

    public async Task<Stream> GetFileByIdAsync(string containerName, string fileId)
    {

        try
        {
            var containerClient = _importBlobServiceClient.GetBlobContainerClient(containerName);
            BlobClient blobClient = containerClient.GetBlobClient(fileId);

            // The whole blob is loaded into memory. The caller owns the returned stream.
            var stream = new MemoryStream();
            await blobClient.DownloadToAsync(stream);

            // Moves back to the start so the caller reads from the first byte.
            stream.Position = 0;
            return stream;

        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving file from Azure Blob Storage");
            throw;
        }
    }

    public async Task<string> StoreJsonAsync(string fileId, string jsonContent, string containerName, string tenantId, string userId)
    {
        try
        {
            var containerClient = _importBlobServiceClient.GetBlobContainerClient(containerName);

            // The JSON sits next to the file with a "-json" suffix, for example
            // "abc/u1/<guid>-json". Storing it twice for the same fileId fails because uploads do
            // not overwrite.
            string blobPath = fileId + "-json";

            BlobClient blobClient = containerClient.GetBlobClient(blobPath);

            // The JSON text is uploaded as UTF-8 bytes.
            using var stream = new MemoryStream(Encoding.UTF8.GetBytes(jsonContent));

            await blobClient.UploadAsync(stream);

            return blobPath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error storing JSON to Azure Blob Storage");
            throw;
        }
    }

    public async Task<string> GetJsonByIdAsync(string containerName, string fileId)
    {
        try
        {
            var containerClient = _importBlobServiceClient.GetBlobContainerClient(containerName);
            BlobClient blobClient = containerClient.GetBlobClient(fileId);

            var response = await blobClient.DownloadContentAsync();

            // BinaryData.ToString decodes the downloaded bytes as UTF-8.
            return response.Value.Content.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving JSON from Azure Blob Storage");
            throw;
        }
    }
}
