namespace Administration.Data.Models.Structure;

/// <summary>
/// Values are explicit because they may be stored or compared numerically, so existing numbers must
/// not be renumbered.
/// </summary>
public enum RoleVisibility
{
    Self = 0,

    Group = 1,

    Organisation = 2,

    External = 3,
    ExternalOrganisation = 4,

    /// <summary>
    /// Another name for Self: a plain user's role, which is not an admin role.
    /// </summary>
    Standard = Self,
}
