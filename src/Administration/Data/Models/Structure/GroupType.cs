/*
 * A group type with its id, reference and per-language name.
 */
namespace Administration.Data.Models.Structure;

public class GroupType
{
    public Guid GroupTypeId { get; set; }
    public string Reference { get; set; }
    public TranslatedProperty Name { get; set; } = new();
}
