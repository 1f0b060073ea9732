using Administration.Data.Models.Structure;

namespace Administration.Data.Models.DTO;

/// <summary>
/// One membership of a group: the group, the member's id and the member's role in the group.
/// </summary>
public class GroupWithUsersAndRoles : Group
{
    public Guid UserId { get; set; }
    public Group GroupData { get; set; }
    public Guid? RoleId { get; set; }
    public string RoleReference { get; set; }
    public string RoleName { get; set; }
}
