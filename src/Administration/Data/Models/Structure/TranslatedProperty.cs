namespace Administration.Data.Models.Structure;

/// <summary>
/// Text in several languages, keyed by language name (for example "en-GB").
/// </summary>
public class TranslatedProperty : Dictionary<string, string>
{
}
