/*
 * Reads custom property definitions for an organisation's users, for the organisation itself and
 * for its group types; one user read takes no organisation id.
 */
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface ICustomPropertyService
{
    Task<List<UserCustomProperty>> GetUserCustomProperties(Guid orgId);
    Task<List<UserCustomProperty>> GetUserCustomPropertiesAndDescendants();
    Task<List<CustomProperty>> GetOrganisationCustomProperties(Guid orgId);
    Task<List<GroupTypeCustomProperty>> GetGroupTypeCustomProperties(Guid orgId);
}
