/*
 * An email address with flags for whether it is verified and primary.
 */
namespace Administration.Data.Models.Structure;

public class Email
{
    public string EmailAddress { get; set; }
    public bool Verified { get; set; }
    public bool Primary { get; set; }
}
