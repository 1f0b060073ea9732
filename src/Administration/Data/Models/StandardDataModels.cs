namespace Administration.Data.Models;

/// <summary>
/// Holder for shared data models that callers import with "using static".
/// </summary>
public static class StandardDataModels
{
}
