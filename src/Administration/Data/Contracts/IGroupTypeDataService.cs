using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

/// <summary>
/// Group types of an organisation; the caller hands in the implementation.
/// </summary>
public interface IGroupTypeDataService
{
    Task<List<GroupType>> GetGroupTypes(Guid organisationId);
    Task<GroupType> GetGroupTypeById(Guid groupTypeId);
    Task<GroupType> GetGroupTypeByReferenceAndOrg(string reference, Guid organisationId);
}
