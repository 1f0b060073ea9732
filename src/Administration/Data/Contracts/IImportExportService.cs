/*
 * Moves organisations, groups and users between spreadsheets and the store. Validation reads a
 * sheet stream into one ValidationResult per record. The import calls take the records and return
 * an ImportReturnResult with a message per record, and the export and template calls return a
 * sheet as bytes. The remaining methods are lookups for matching rows to roles, groups, user
 * statuses and existing users.
 */
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;

namespace Administration.Data.Contracts;

public interface IImportExportService
{
    Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId, string organisationHierarchy, string currentLocalizationKey) where T : IImportRecord, new();
    Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string userId, string authToken) where T : IImportRecord;
    Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, Guid userId, Guid roleId, bool includeArchived, bool isGroupRole, string visibility, string currentLocalizationKey) where T : IImportRecord, new();
    Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId, string currentLocalizationKey) where T : IImportRecord, new();
    Task<ImportReturnResult> ImportIntegrationGroups(List<GroupRecord> groupIntegrationModels, string tenantId, string userId, string authToken, string defaultLocalizationKey);
    Task<ImportReturnResult> ImportIntegrationOrganisations(List<OrganisationRecord> organisationIntegrationModels, string tenantId, string userId, string authToken, string defaultLocalizationKey);
    Task<List<Role>> GetRolesFromReferences(List<string> references, string organisationId);
    Task<Dictionary<string, Group>> GetGroupsByReferences(List<string> references);
    /// <summary>
    /// existingUsers and invalidUsers may be null.
    /// </summary>
    Task SetExistingUser<T>(UserRecord userRecord, Dictionary<string, User>? existingUsers, Dictionary<string, Guid>? invalidUsers, ValidationResult<T> validationResult) where T : IImportRecord;
    Task<Guid> GetUserStatusIdByName(string name, string organisationId);
    /// <summary>
    /// Takes the shape of UserRecord.GroupRoleDictionary, group reference to role reference, and
    /// returns the shape of GroupRoleIdDictionary, group to role id.
    /// </summary>
    Task<Dictionary<Group, Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string tenantId);
}
