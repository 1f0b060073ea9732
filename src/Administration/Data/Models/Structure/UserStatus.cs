/*
 * A user status with its id and per-language name.
 */
namespace Administration.Data.Models.Structure;

public class UserStatus
{
    public Guid UserStatusId { get; set; }
    public TranslatedProperty Name { get; set; } = new();
}
