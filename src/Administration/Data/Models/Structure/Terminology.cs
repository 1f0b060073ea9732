namespace Administration.Data.Models.Structure;

/// <summary>
/// An organisation's terminology, read and written whole through ITerminologyDataService.
/// </summary>
public class Terminology
{
}
