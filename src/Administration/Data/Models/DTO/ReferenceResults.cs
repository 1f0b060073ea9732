using Administration.Data.Models.Structure;

namespace Administration.Data.Models.DTO;

/// <summary>
/// An id found for a reference that the caller passed in.
/// </summary>
public class ReferenceResult
{
    public string Reference { get; set; }
    public Guid Id { get; set; }
}

public class UserReferenceResult
{
    public string UserReference { get; set; }
    public User UserData { get; set; }
}

public class GroupReferenceResult
{
    public string GroupReference { get; set; }
    public Group GroupData { get; set; }
}
