// Plays the library's caller (an API host) when a user uploads an import spreadsheet: scan the
// file for viruses, store it and a JSON record about it in blob storage, then read both back.
// Settings come from the environment, with defaults that point at this machine.
using System.Text.Json;
using Administration.Converters;
using Administration.Data.Models.Options;
using Administration.Data.Models.Structure;
using Azure.Identity;
using Azure.Storage.Blobs;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Synemex.Tenant.Data.Services;

var filePath = args.FirstOrDefault();
if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
{
    Console.Error.WriteLine("Usage: UploadExample <file>");
    Console.Error.WriteLine("Settings: CLAMD_HOST, CLAMD_PORT, AZURE_STORAGE_ACCOUNT_URL, CONTAINER_NAME, TENANT_ID, USER_ID");
    return 2;
}

string Setting(string name, string fallback) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback;
var accountUrl = Setting("AZURE_STORAGE_ACCOUNT_URL", "https://127.0.0.1:10000/devstoreaccount1");
var containerName = Setting("CONTAINER_NAME", "imports");
var tenantId = Setting("TENANT_ID", "3F2504E0-4F89-11D3-9A0C-0305E82C3301");
var userId = Setting("USER_ID", "9B2D6A4C-1E7F-4A3B-8C5D-2F1E0A9B8C7D");

var jsonSerializerOptions = new JsonSerializerOptions();
jsonSerializerOptions.Converters.Add(new JsonIntEnumConverter<RoleVisibility>());
jsonSerializerOptions.Converters.Add(new NullableDateTimeOffsetConverter());

var content = await File.ReadAllBytesAsync(filePath);
var virusScanService = new VirusScanService(Setting("CLAMD_HOST", "127.0.0.1"), Setting("CLAMD_PORT", "3310"));
var (scanDetectedVirus, scannedContent) = await virusScanService.ScanAsync(content);
if (scanDetectedVirus)
{
    Console.Error.WriteLine($"{virusScanService.VIRUS_SCAN_ERROR_STRING} {filePath} was not stored.");
    return 1;
}

// Sign-in goes through the Azure CLI only (stubs/az in scripts/example.sh), never a managed-identity probe.
if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("AZURE_TOKEN_CREDENTIALS")))
{
    Environment.SetEnvironmentVariable("AZURE_TOKEN_CREDENTIALS", "AzureCliCredential");
}
await new BlobServiceClient(new Uri(accountUrl), new DefaultAzureCredential()).GetBlobContainerClient(containerName).CreateIfNotExistsAsync();
var storage = new AzureStorageService(NullLogger<AzureStorageService>.Instance,
    Options.Create(new AzureStorageImportConnectionDetails { ImportStorageAccount = accountUrl }));

using var upload = new MemoryStream(scannedContent);
var formFile = new FormFile(upload, 0, scannedContent.Length, "file", Path.GetFileName(filePath));
var fileId = await storage.StoreFileAsync(formFile, containerName, tenantId, userId);

// Imported stays MinValue until the file is imported, which the converter writes as null.
var record = new ImportUpload(formFile.FileName, scannedContent.Length, RoleVisibility.Organisation, DateTimeOffset.UtcNow, DateTimeOffset.MinValue);
var jsonId = await storage.StoreJsonAsync(fileId, JsonSerializer.Serialize(record, jsonSerializerOptions), containerName, tenantId, userId);

await using var stored = await storage.GetFileByIdAsync(containerName, fileId);
var json = await storage.GetJsonByIdAsync(containerName, jsonId);

Console.WriteLine($"Stored: {fileId}");
Console.WriteLine($"Bytes: {stored.Length}");
Console.WriteLine($"JSON: {json}");
return 0;

record ImportUpload(string FileName, int Bytes, RoleVisibility Visibility, DateTimeOffset Uploaded, DateTimeOffset Imported);
