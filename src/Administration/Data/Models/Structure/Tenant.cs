/*
 * A tenant's primary URL and, when it has myshowcase, that site's two URLs.
 */
namespace Administration.Data.Models.Structure;

public class Tenant
{
    public string PrimaryUrl { get; set; }
    public bool HasMyShowcase { get; set; }
    public string MyShowcaseUrl { get; set; }
    public string MyShowcaseAdminUrl { get; set; }
}
