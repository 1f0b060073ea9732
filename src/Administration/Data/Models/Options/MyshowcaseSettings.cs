namespace Administration.Data.Models.Options;

public class MyshowcaseSettings
{
    /// <summary>
    /// Base URL of the myusers service, ending in "/".
    /// </summary>
    public string MyUsersServiceUrl { get; set; }
    public string MyShowcaseApplicationId { get; set; }
    public string MyShowcaseAdminApplicationId { get; set; }
}
