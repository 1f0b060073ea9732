namespace Administration.Data;

/// <summary>
/// The OData database context of the caller's API host. The library only receives it;
/// ImportExportService keeps it and uses none of its members.
/// </summary>
public class EFCoreODataProvider
{
}
