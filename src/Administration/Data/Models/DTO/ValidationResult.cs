namespace Administration.Data.Models.DTO;

/// <summary>
/// The messages found for one import record; ImportObject is default when the messages concern
/// the whole sheet.
/// </summary>
public class ValidationResult<T>
{
    public T ImportObject { get; set; }
    public List<ValidationMessage> Messages { get; set; } = new();
}

public class ValidationMessage
{
    /// <summary>
    /// "Error", "Warning" or "Information".
    /// </summary>
    public string MessageType { get; set; }
    public string Message { get; set; }
}
