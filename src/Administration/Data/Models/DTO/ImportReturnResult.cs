namespace Administration.Data.Models.DTO;

/// <summary>
/// What an import did: the users, groups or organisations it stored, and a message per record.
/// </summary>
public class ImportReturnResult
{
    public List<object> ImportedObjects { get; set; } = new();
    public List<ImportReturnMessage> Messages { get; set; } = new();
}

public class ImportReturnMessage
{
    /// <summary>
    /// "Success" or "Error".
    /// </summary>
    public string MessageType { get; set; }
    public string Message { get; set; }
}
