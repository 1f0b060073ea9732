namespace Administration.Data.Models.DTO;

/// <summary>
/// A group as the external API shows it; GroupId1 is its system id, or its reference when it has
/// none.
/// </summary>
public class GroupApiModel
{
    public Guid GroupId { get; set; }
    public string GroupId1 { get; set; }
    public string Reference { get; set; }
    public string GroupName { get; set; }
    public string GroupType { get; set; }
    public DateTimeOffset? StartDate { get; set; }
    public DateTimeOffset? EndDate { get; set; }
    public Guid ParentId { get; set; }
    public string ParentReference { get; set; }
    public string SubgroupType { get; set; }
}
