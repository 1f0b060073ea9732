// Stand-in for the maker's package synemex.myusers.Models, which no registry serves.
// Only the types and members that this library uses are here.
namespace synemex.myusers.Models;

public class UserModel
{
    public Guid UserId { get; set; }
    public string UserId1 { get; set; }
    public string UserId2 { get; set; }
    public string UserId3 { get; set; }
    public string UserProfileId { get; set; }
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string PrimaryEmail { get; set; }
    public string UserStatus { get; set; }
    public string UserStatusReason { get; set; }
    public bool IsTenantAdministrator { get; set; }
    public List<GroupModel> Groups { get; set; } = new();
}

public class GroupModel
{
    public Guid GroupId { get; set; }
    public string GroupName { get; set; }
    public List<RoleModel> Roles { get; set; } = new();
}

public class RoleModel
{
    public Guid RoleId { get; set; }
}
