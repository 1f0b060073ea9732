/*
 * Holds shared string constants for property and parameter names, such as organisation, user,
 * group, role, terminology, email and paging keys. Each value is the camelCase spelling of the
 * name. Code that reads or writes these names can use the constant, so every use has the same
 * spelling.
 */
namespace Administration.Data.Utility;

public static class Strings
{
    public const string pProperties = "properties";
    public const string pCustomProperties = "customProperties";
    public const string pIntegrationId = "integrationId";
    public const string pExternalId = "externalId";
    public const string pParentId = "parentId";

    public const string pOrganisation = "organisation";
    public const string pOrganisationId = "organisationId";
    public const string pOrganisationReference = "organisationReference";
    /// <summary>
    /// The organisation name and description keys are the bare strings "name" and "description",
    /// with no organisation prefix, unlike the other organisation keys above.
    /// </summary>
    public const string pOrganisationName = "name";
    public const string pOrganisationDescription = "description";
    public const string pOrganisationHierarchy = "organisationHierarchy";

    public const string pUserId = "userId";
    /// <summary>
    /// userId, userId2 and userId3 are three separate keys, and code that uses one does not reach
    /// the others.
    /// </summary>
    public const string pUserId2 = "userId2";
    public const string pUserId3 = "userId3";
    public const string pSystemId = "systemId";
    public const string pTenantId = "tenantId";

    public const string pUser = "user";
    public const string pUsers = "users";
    public const string pUserIdentifier = "userIdentifier";
    public const string pUserStatusId = "userStatusId";

    public const string pGroupId = "groupId";
    public const string pGroup = "group";
    public const string pGroupReference = "groupReference";
    public const string pGroupTypeId = "groupTypeId";
    public const string pGroupType = "groupType";
    public const string pGroupName = "groupName";

    public const string pRoleId = "roleId";
    public const string pRole = "role";

    public const string pReference = "reference";
    public const string pReferences = "references";

    public const string pTerminology = "terminology";
    public const string pTerminologyKey = "terminologyKey";
    public const string pTerminologyLanguage = "terminologyLanguage";
    public const string pTerminologyValue = "terminologyValue";

    public const string pIds = "ids";

    public const string pEmail = "email";
    public const string pEmails = "emails";

    public const string pIncludeArchived = "includeArchived";

    /// <summary>
    /// These two keys carry the paging values for a paged request.
    /// </summary>
    public const string pPageNumber = "pageNumber";
    public const string pPageSize = "pageSize";
}
