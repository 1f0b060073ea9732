namespace Administration.Data.Models.Options;

public class AzureStorageImportConnectionDetails
{
    /// <summary>
    /// The blob service URI of the storage account that holds uploaded import files.
    /// </summary>
    public string ImportStorageAccount { get; set; }
}
