namespace Administration.Data.Models.Options;

public class ConfiguredAppSettings
{
    /// <summary>
    /// The label under which the myusers and myroles connection strings are configured.
    /// </summary>
    public string AppConfigLabel { get; set; }
}
