namespace Administration.Data.Models.DTO;

/// <summary>
/// One user's membership of one group, as the integration API lists it.
/// </summary>
public class UserInGroup
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PrimaryEmail { get; set; }
    public Guid SynemexUserId { get; set; }
    public string SynemexUserName { get; set; }
    public string ExternalUserId { get; set; }
    public string Group { get; set; }
    public string ExternalGroupId { get; set; }
    public Guid? Role { get; set; }
    public DateTimeOffset DateJoinedGroup { get; set; }
}
