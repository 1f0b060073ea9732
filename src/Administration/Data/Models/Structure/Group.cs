namespace Administration.Data.Models.Structure;

public class Group
{
    public Guid GroupId { get; set; }
    public Guid OrganisationId { get; set; }
    public Guid? GroupTypeId { get; set; }
    /// <summary>
    /// The member's role in this group, when the group is listed among a user's groups.
    /// </summary>
    public Guid? GroupRoleId { get; set; }
    public TranslatedProperty Name { get; set; } = new();
    public TranslatedProperty Description { get; set; }
    public string SystemId { get; set; }
    public string Reference { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public bool Archived { get; set; }
    public bool Integrated { get; set; }
    public Role Role { get; set; }
    public List<User> Users { get; set; }
}
