namespace Administration.Data.Models.Structure;

public class Role
{
    public Guid RoleId { get; set; }
    public string Reference { get; set; }
    public TranslatedProperty Name { get; set; } = new();
    public RoleVisibility Visibility { get; set; }
    /// <summary>
    /// The matching role in the myroles database, when the role is mirrored there.
    /// </summary>
    public Guid? MyShowcaseRoleId { get; set; }
}
