namespace Administration.Data.Models.Structure;

/// <summary>
/// The definition of a custom property; UserCustomProperty and GroupTypeCustomProperty add what
/// is particular to users and group types.
/// </summary>
public class CustomProperty
{
    public Guid CustomPropertyId { get; set; }
    public string Reference { get; set; }
    public TranslatedProperty Name { get; set; }
    public TranslatedProperty Description { get; set; }
    public string DataType { get; set; }
    public string ValidationRegex { get; set; }
    public string Default { get; set; }
    public bool Mandatory { get; set; }
    public DateTimeOffset DateCreated { get; set; }
    public DateTimeOffset DateUpdated { get; set; }
}

public class UserCustomProperty : CustomProperty
{
    /// <summary>
    /// When set, only users with this organisation role may hold the property.
    /// </summary>
    public Guid? RoleId { get; set; }
    public bool UserEditable { get; set; }
    public bool UserMandatory { get; set; }
}

public class GroupTypeCustomProperty : CustomProperty
{
    public Guid GroupTypeId { get; set; }
}

/// <summary>
/// An organisation's value of a custom property, per language.
/// </summary>
public class CustomPropertyValue : CustomProperty
{
    public TranslatedProperty Value { get; set; } = new();
}

/// <summary>
/// A user's value of a custom property, per language.
/// </summary>
public class UserCustomPropertyValue : UserCustomProperty
{
    public TranslatedProperty Value { get; set; } = new();
}
