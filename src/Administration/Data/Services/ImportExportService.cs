/*
 * Moves user, group and organisation records between Excel workbooks and the tenant's data
 * services. An upload is read into a DataTable, and its header row is checked against column names
 * derived from the record type's properties, the tenant languages, user custom properties and
 * non-default external authentications. Each row is then mapped onto a new record by reflection,
 * and the records are validated in parallel against looked-up organisations, roles, groups and
 * users. Validation writes resolved ids and matched entities onto the records, and ImportRecords
 * uses these to choose between creating and updating. Export and template generation write headers
 * in the same naming scheme the importer expects.
 */
using Administration.Data.Contracts;
using Administration.Data.Models.DTO;
using Administration.Data.Models.Structure;
using Administration.Data.Utility;
using ClosedXML.Excel;
using ExcelDataReader;
using Microsoft.Extensions.Logging;
using Synemex.Tenant.Core.Models;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Data;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Group = Administration.Data.Models.Structure.Group;

namespace Administration.Data.Services
{
    /// <summary>
    /// Every field is read-only and assigned once in the constructor, so the service keeps no state
    /// between calls. Each public method loads the languages, statuses, custom properties and
    /// reference lookups it needs itself. The parallel validation step reads those per-call lookups
    /// from many tasks at once without changing them.
    /// </summary>
    public class ImportExportService : IImportExportService
    {
        private readonly IConnectionProvider _connectionProvider;
        private readonly IOrganisationDataService _organisationDataService;
        private readonly IGroupTypeDataService _groupTypeDataService;
        private readonly IUserDataService _userDataService;
        private readonly IGroupDataService _groupDataService;
        private readonly IRoleDataService _roleDataService;
        private readonly IUserStatusDataService _userStatusDataService;
        private readonly ICustomPropertyService _customPropertyService;
        private readonly ITerminologyDataService _teminologyDataService;
        private readonly JsonSerializerOptions _jsonSerializerOptions;
        private readonly ILogger _logger;
        private readonly ITenantDataService _tenantDataService;
        private readonly EFCoreODataProvider _dbContext;
        /// <summary>
        /// Placeholder key that HandleUserRecordGroups stores in a user's GroupRoleDictionary when
        /// a GroupReferenceN cell is empty. It keeps that pair's role so ValidateUserRecord can
        /// report a role given without a group. ValidateUserRecord does not report the placeholder
        /// itself as an unknown group, and ValidateImportRecords passes it to the group lookup
        /// along with the real references.
        /// </summary>
        private const string missingGroupReferenceKey = "__MISSING__";
        /// <summary>
        /// Stores the injected dependencies without checking them and does no I/O.
        /// </summary>
        public ImportExportService(IConnectionProvider connectionProvider, JsonSerializerOptions jsonSerializerOptions, IOrganisationDataService organisationDataService, IGroupTypeDataService groupTypeDataService, IGroupDataService groupDataService, IUserDataService userDataService, IRoleDataService roleDataService, ITenantDataService tenantDataService, IUserStatusDataService userStatusDataService, ICustomPropertyService customPropertyService, EFCoreODataProvider dbContext, ITerminologyDataService terminologyDataService, ILogger<ImportExportService> log)
        {
            _connectionProvider = connectionProvider;
            _jsonSerializerOptions = jsonSerializerOptions;
            _organisationDataService = organisationDataService;
            _groupTypeDataService = groupTypeDataService;
            _groupDataService = groupDataService;
            _userDataService = userDataService;
            _userStatusDataService = userStatusDataService;
            _roleDataService = roleDataService;
            _tenantDataService = tenantDataService;
            _customPropertyService = customPropertyService;
            _teminologyDataService = terminologyDataService;
            _dbContext = dbContext;
            _logger = log;
        }

        /// <summary>
        /// Turns an uploaded workbook into per-record validation results without saving anything. A
        /// sheet-level problem (duplicate headers, no data rows, no default language, missing
        /// headers) yields one result whose ImportObject is default(T) and ends the method.
        /// Otherwise the list holds an error for each duplicate-email row, followed by one result
        /// per remaining record. tenantId must be a Guid string, since Guid.Parse throws otherwise;
        /// organisationHierarchy is passed on to the out-of-hierarchy user lookup.
        /// </summary>
        public async Task<List<ValidationResult<T>>> ValidateImportRecordsFromStream<T>(Stream stream, string tenantId, string organisationId, string organisationHierarchy, string currentLocalizationKey) where T : IImportRecord, new()
        {
            var validationResults = new List<ValidationResult<T>>();

            // Get the worksheet
            bool hasDuplicateHeaders;
            List<string> duplicateHeaders;
            // On success the returned table has its header row removed and its columns renamed to
            // the header texts, so later code reads cells by header name. On duplicate headers the
            // raw table comes back with the header row still in place.
            var worksheet = GetExcelWorksheet(stream, out hasDuplicateHeaders, out duplicateHeaders);

            // Checked before the row count because, with duplicates, the table still holds its
            // header row and the count would include it.
            if (hasDuplicateHeaders)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
            {
                new ValidationMessage { MessageType = "Error", Message = $"Duplicate headers found: {string.Join(", ", duplicateHeaders)}" }
            }
                });
                return validationResults;
            }


            // Counts data rows only, so a sheet holding nothing but a header row gives 0 here and
            // ends in the template error below. The empty table returned for an empty-string
            // header cell ends the same way.
            var rowCount = worksheet.Rows.Count;

            
            if (rowCount == 0)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
            {
                new ValidationMessage { MessageType = "Error", Message = "Spreadsheet not set up correctly. Please make sure you have headers set according to template or that you have data present." }
            }
                });
                return validationResults;
            }

            Guid? guidOrganisationId = null;
            // An empty organisationId leaves the id null, and the terminology lookup below then
            // receives Guid.Empty. A non-empty value that is not a Guid throws FormatException.
            if (!string.IsNullOrEmpty(organisationId)) guidOrganisationId = Guid.Parse(organisationId);

            // Process the rows
            List<T> records = new();

            // The same reflected property array drives both the expected-header check and the row
            // mapping, so both use one property-based naming scheme for columns.
            var properties = typeof(T).GetProperties();

            var tenant = await _tenantDataService.GetTenant(Guid.Parse(tenantId));

            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            var externalAuthentications = new List<ExternalAuthentication>();


            var customProperties = new List<UserCustomProperty>();
            var userStatuses = new List<UserStatus>();
            string? userExternalIdentificationTerm = null;

            // These lookups are loaded for UserRecord alone. For other record types the lists stay
            // empty and the term stays null, so no custom property, SSO or status columns are
            // derived from them.
            if (typeof(T) == typeof(UserRecord))
            {
                externalAuthentications = await _tenantDataService.GetTenantExternalAuthentication(Guid.Parse(tenantId));
                var fetchedCustomProperties = await _customPropertyService.GetUserCustomPropertiesAndDescendants();
                customProperties = fetchedCustomProperties ?? new List<UserCustomProperty>();

                var fetchedStatuses = await _userStatusDataService.GetAllUserStatuses();
                userStatuses = fetchedStatuses ?? new List<UserStatus>();




                // The ExternalIdentifier column is named after this terminology value for the
                // organisation and localisation key. With no value stored, it falls back to
                // "external identifier". Export and template generation derive the same text, so a
                // file produced under a different key or organisation can carry a header the check
                // below does not expect.
                userExternalIdentificationTerm = await _teminologyDataService.GetSingleTerminologyValueFromLanguage(guidOrganisationId ?? Guid.Empty, "userExternalIdentifier", currentLocalizationKey);


                if (string.IsNullOrEmpty(userExternalIdentificationTerm))
                {
                    userExternalIdentificationTerm = "external identifier";
                }

                // ToTitleCase under the current culture turns "external identifier" into "External
                // Identifier". HandleStandardProperty reads the ExternalIdentifier property from a
                // column with exactly this text.
                userExternalIdentificationTerm = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(userExternalIdentificationTerm);
            }

            // Read headers based on the first row
            var actualHeaders = worksheet.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();

            // Validate the headers
            if (!ValidateHeaders(properties, tenant, languages, customProperties, actualHeaders, userStatuses, externalAuthentications, validationResults, userExternalIdentificationTerm))
            {
                return validationResults;
            }

            var userIdentifiers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Loop through the rows starting from the first row
            for (int i = 0; i < rowCount; i++)
            {
                var dataRow = worksheet.Rows[i];
                var record = new T();

                // Fills the record's scalar, translated, custom-property and SSO properties from
                // the row. The duplicate check below compares the Email set here.
                ProcessDataRow(record, dataRow, properties, languages, customProperties, externalAuthentications, userExternalIdentificationTerm);
                if (record is UserRecord userRecord)
                {
                    // GroupReferenceN/GroupRoleN pairs are not properties, so they are read
                    // separately into GroupRoleDictionary. The header list tells the reader how
                    // many pairs the sheet has.
                    HandleUserRecordGroups(userRecord, dataRow, actualHeaders);
                    if (CheckForDuplicateEmail<T>(userRecord, userIdentifiers, validationResults)) continue;
                }
                records.Add(record);
            }

            if (records.Count == 0)
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
            {
                new ValidationMessage { MessageType = "Error", Message = "No records can be found within the spreadsheet."}
            }
                });
                return validationResults;
            }

            // Record-level results are appended after any duplicate-email errors. Their order
            // among themselves follows the parallel validation, not the row order.
            validationResults.AddRange(await ValidateImportRecords(records, languages, customProperties, userStatuses, organisationHierarchy));

            return validationResults;
        }

        /// <summary>
        /// Returns true and adds an error carrying the record when its trimmed email is already in
        /// emailSet; otherwise it remembers the email and returns false. A blank or missing email
        /// is not recorded or reported, so several rows without an email all pass. The set's
        /// comparer, chosen by the caller, decides whether case matters.
        /// </summary>
        private bool CheckForDuplicateEmail<T>(UserRecord userRecord, HashSet<string> emailSet, List<ValidationResult<T>> validationResults) where T : IImportRecord, new()
        {
            var email = userRecord.Email?.Trim();
            if (!string.IsNullOrEmpty(email))
            {
                if (emailSet.Contains(email))
                {
                    validationResults.Add(new ValidationResult<T>
                    {
                        ImportObject = (T)(object)userRecord,
                        Messages = new List<ValidationMessage>
                        {
                            new ValidationMessage { MessageType = "Error", Message = $"Duplicate email address '{email}' found in the spreadsheet." }
                        }
                    });
                    return true;
                }

                emailSet.Add(email);
            }

            return false;
        }

        /// <summary>
        /// Creates or updates the given records one at a time, awaiting each save before starting
        /// the next, and collects a message per object plus the saved entities. The path a record
        /// takes depends on the User, GroupId and OrganisationId values that the validation and
        /// integration methods write onto it. An exception from one object is caught and reported,
        /// and the loop moves on to the next object.
        /// </summary>
        public async Task<ImportReturnResult> ImportRecords<T>(List<T> importObjects, string tenantId, string userId, string authToken) where T : IImportRecord
        {
            var importResult = new ImportReturnResult();
            var languages = await _tenantDataService.GetTenantLanguages(Guid.Parse(tenantId));
            // Names in the messages are read in the tenant's default language, taken as the first
            // language flagged Default.
            var defaultLanguage = languages.Where(x => x.Default).FirstOrDefault();

            foreach (var importObject in importObjects)
            {
                try
                {
                    // The three type checks are separate if statements, so a T that matches none
                    // of them is skipped without any message.
                    if (importObject is UserRecord userImport)
                    {
                        // A null result from the user service is treated as a failed save and
                        // reported by name rather than thrown.
                        var successfulUser = await ImportUserObject(userImport, tenantId, authToken, userId);

                        if (successfulUser != null)
                        {
                            var successfulMessage = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = successfulUser.FirstName[defaultLanguage.Name] + " " + successfulUser.LastName[defaultLanguage.Name] + " successfully imported"
                            };
                            // ImportedObjects holds the saved entities returned by the services,
                            // not the import records.
                            importResult.ImportedObjects.Add(successfulUser);
                            importResult.Messages.Add(successfulMessage);
                        }
                        else
                        {
                            var failureMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = "Failed to create " + userImport.FirstName[defaultLanguage.Name] + " " + userImport.LastName[defaultLanguage.Name]
                            };
                            importResult.Messages.Add(failureMessage);
                        }
                    }
                    if (importObject is GroupRecord groupImport)
                    {
                        var successfulGroup = await ImportGroupObject(groupImport, tenantId, userId);

                        if (successfulGroup != null)
                        {
                            var successfulMessage = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = successfulGroup.Name[defaultLanguage.Name] + " successfully imported"
                            };
                            importResult.ImportedObjects.Add(successfulGroup);
                            importResult.Messages.Add(successfulMessage);
                        }
                        else
                        {
                            var failureMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = "Failed to create " + groupImport.Name[defaultLanguage.Name]
                            };
                            importResult.Messages.Add(failureMessage);
                        }
                    }
                    if (importObject is OrganisationRecord orgImport)
                    {
                        var successfulOrganisation = await ImportOrganisationObject(orgImport, tenantId, userId);
                        if (successfulOrganisation != null)
                        {

                            var successfulMessage = new ImportReturnMessage
                            {
                                MessageType = "Success",
                                Message = successfulOrganisation.Name[defaultLanguage.Name] + " successfully imported"
                            };
                            importResult.ImportedObjects.Add(successfulOrganisation);
                            importResult.Messages.Add(successfulMessage);
                        }
                        else
                        {

                            var failureMessage = new ImportReturnMessage
                            {
                                MessageType = "Error",
                                Message = "Failed to create " + orgImport.Name[defaultLanguage.Name]
                            };
                            importResult.Messages.Add(failureMessage);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // The message names the generic type, for example "Error occurred while
                    // creating UserRecord: ", followed by the exception text.
                    var errorMessage = new ImportReturnMessage
                    {
                        MessageType = "Error",
                        Message = $"Error occurred while creating {typeof(T).Name}: {ex.Message}"
                    };
                    importResult.Messages.Add(errorMessage);
                }
            }

            return importResult;
        }

        /// <summary>
        /// Builds an Excel workbook of users or groups for an organisation and returns its bytes;
        /// any other record type throws NotSupportedException. Row 1 holds headers, and each record
        /// fills one row from row 2. Translated values are split into one column per tenant
        /// language and custom properties into one column per property and language. Each
        /// non-default SSO provider gets one column, and group memberships become
        /// GroupReferenceN/GroupRoleN pairs.
        /// </summary>
        public async Task<byte[]> ExportRecords<T>(Guid tenantId, Guid organisationId, Guid userId, Guid roleId, bool includeArchived, bool isGroupRole, string visibility, string currentLocalizationKey) where T : IImportRecord, new()
        {
            var organisation = await _organisationDataService.GetOrganisationByIdAsync(organisationId);

            // Uses the same terminology lookup, fallback and title-casing as the import path. The
            // exported ExternalIdentifier header therefore matches the one the importer expects
            // for the same organisation and localisation key.
            string? userExternalIdentificationTerm = await _teminologyDataService.GetSingleTerminologyValueFromLanguage(organisationId, "userExternalIdentifier", currentLocalizationKey);


            if (string.IsNullOrEmpty(userExternalIdentificationTerm))
            {
                userExternalIdentificationTerm = "external identifier";
            }

            userExternalIdentificationTerm = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(userExternalIdentificationTerm);

            var fetchedCustomProperties = await _customPropertyService.GetUserCustomPropertiesAndDescendants();
            var customProperties = fetchedCustomProperties ?? new List<UserCustomProperty>();
            IEnumerable<T> records;

            if (typeof(T) == typeof(UserRecord))
            {
                var allUserRecords = await _userDataService.GetUsersForBulkExport(organisationId, includeArchived);
                records = allUserRecords.Cast<T>();

                // The filter is skipped only when the caller has no group role and visibility is
                // "Organisation". Otherwise users are narrowed to the ids returned by the
                // group-membership lookup for this user and role, and records without a User are
                // dropped.
                if (isGroupRole || visibility != "Organisation")
                {
                    var visibleUsers = await _groupDataService.GetUserIdsByGroupMembership(userId, roleId);
                    records = records.OfType<UserRecord>()
                                     .Where(a => a.User != null && visibleUsers.Contains(a.User.UserId))
                                     .Cast<T>();
                }
            }
            else if (typeof(T) == typeof(GroupRecord))
            {
                var allGroupRecords = await _groupDataService.GetGroupsForBulkExport(organisationId, includeArchived);
                records = allGroupRecords.Cast<T>();
                // Groups follow the same visibility rule. A record without a GroupId is compared
                // as Guid.Empty.
                if (isGroupRole || visibility != "Organisation")
                {
                    var visibleGroups = await _groupDataService.GetGroupIdsForUserId(userId, roleId);
                    records = records.OfType<GroupRecord>()
                                     .Where(a => visibleGroups.Contains(a.GroupId ?? Guid.Empty))
                                     .Cast<T>();
                }
            }
            else
            {
                throw new NotSupportedException($"Export for {typeof(T).Name} is not supported.");
            }

            var languages = await _tenantDataService.GetTenantLanguages(tenantId);
            var externalAuthentications = await _tenantDataService.GetTenantExternalAuthentication(tenantId);

            //Create a sheet
            using (var workbook = new XLWorkbook())
            {

                // The sheet is named after the type plus "s", for example "UserRecords".
                var worksheet = workbook.Worksheets.Add(typeof(T).Name + "s");

                // Get all properties of the T type
                var properties = typeof(T).GetProperties();

                // Add headers
                int colIndex = 1;
                // Set while writing headers and read again while writing rows, so the header loop
                // has to run first. Every row then writes exactly maxKvpCount pairs, blank where a
                // user has fewer groups.
                int maxKvpCount = 0;
                foreach (var property in properties)
                {
                    // GroupRoleDictionary passes this test even when it carries
                    // ExcelIgnoreAttribute, because its pairs are exported as columns. Other
                    // ignored properties produce no column.
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null || property.Name == "GroupRoleDictionary")
                    {
                        if (property.PropertyType == typeof(TranslatedProperty))
                        {

                            foreach (var language in languages)
                            {
                                // One column per tenant language, such as FirstName(en) and
                                // FirstName(fr). HandleTranslatedProperty looks up the same
                                // pattern on import.
                                worksheet.Cell(1, colIndex).Value = $"{property.Name}({language.Name})";
                                colIndex++;
                            }
                        }
                        else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                        {
                            if (customProperties != null && customProperties.Count > 0)
                            {

                                foreach (var customProperty in customProperties)
                                {
                                    foreach (var language in languages)
                                    {
                                        // Custom property columns use the property's Reference
                                        // rather than its name, one per language, for example
                                        // Department(en).
                                        worksheet.Cell(1, colIndex).Value = $"{customProperty.Reference}({language.Name})";
                                        colIndex++;
                                    }
                                }
                            }
                        }
                        else if (property.PropertyType == typeof(List<UserExternalAuthentication>))
                        {
                            if (externalAuthentications != null && externalAuthentications.Count > 0)
                            {
                                // The default provider gets no column, and each other provider
                                // gets "<Name> (SSO Identifier)".
                                foreach (var externalAuthetication in externalAuthentications.Where(ea => !ea.Default))
                                {
                                    worksheet.Cell(1, colIndex).Value = $"{externalAuthetication.Name} (SSO Identifier)";
                                    colIndex++;
                                }
                            }
                        }
                        else if (property.Name == "ExternalIdentifier")
                        {
                            worksheet.Cell(1, colIndex).Value = userExternalIdentificationTerm;
                            colIndex++;
                        }
                        else if (property.Name == "GroupRoleDictionary")
                        {
                            // For users with 3, 1 and 0 groups, maxKvpCount is 3, giving
                            // GroupReference1, GroupRole1 through GroupReference3, GroupRole3.
                            // When no record has a dictionary, no pair columns are written.
                            var dictionaries = records.Select(record => property.GetValue(record) as Dictionary<string, string?>)
                                                      .Where(dict => dict != null);
                            if (dictionaries.Any())
                            {
                                maxKvpCount = dictionaries.Select(dict => dict!.Count).DefaultIfEmpty(0).Max();
                                for (int i = 1; i <= maxKvpCount; i++)
                                {
                                    worksheet.Cell(1, colIndex).Value = $"GroupReference{i}";
                                    colIndex++;
                                    worksheet.Cell(1, colIndex).Value = $"GroupRole{i}";
                                    colIndex++;
                                }
                            } 
                        }
                        else if (property.Name == "SendVerification" || property.Name == "SendMyShowcaseVerification")
                        {
                            // Skip setting headers for these properties
                        }
                        else
                        {
                            worksheet.Cell(1, colIndex).Value = property.Name;
                            colIndex++;
                        }
                    }
                }

                // Add data
                int rowIndex = 2;
                // Each row must walk the properties with the same branch choices as the header
                // loop, or values land under the wrong headers. colIndex is reset to 1 for every
                // record.
                foreach (var record in records)
                {
                    colIndex = 1;
                    foreach (var property in properties)
                    {
                        if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null || property.Name == "GroupRoleDictionary")
                        {
                            var value = property.GetValue(record);

                            if (property.PropertyType == typeof(TranslatedProperty))
                            {
                                var translatedProperty = value as TranslatedProperty;
                                foreach (var language in languages)
                                {
                                    // A language missing from the value, or a null property, gives
                                    // an empty cell so later columns keep their positions.
                                    worksheet.Cell(rowIndex, colIndex).Value = translatedProperty != null && translatedProperty.ContainsKey(language.Name) ? translatedProperty[language.Name] : string.Empty;
                                    colIndex++;
                                }
                            }
                            else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                            {
                                var userProperty = value as List<UserCustomPropertyValue> ?? new List<UserCustomPropertyValue>();
                                foreach (var customProperty in customProperties)
                                {
                                    // Values are matched to columns by CustomPropertyId. A user
                                    // without that property, or without a value in a language,
                                    // gets empty cells for it.
                                    var userCustomProperty = userProperty.FirstOrDefault(p => p.CustomPropertyId == customProperty.CustomPropertyId);
                                    foreach (var language in languages)
                                    {
                                        string languageKey = language.Name;
                                        worksheet.Cell(rowIndex, colIndex).Value = userCustomProperty != null && userCustomProperty.Value != null && userCustomProperty.Value.ContainsKey(languageKey) ? userCustomProperty.Value[languageKey] : string.Empty;
                                        colIndex++;
                                    }
                                }
                            }
                            else if (property.PropertyType == typeof(List<UserExternalAuthentication>) && externalAuthentications != null)
                            {
                                var userExternalAuthentications = value as List<UserExternalAuthentication> ?? new List<UserExternalAuthentication>();

                                foreach (var externalAuthetication in externalAuthentications.Where(ea => !ea.Default))
                                {
                                    // Matched by TechnicalProfileId; a provider the user has no
                                    // entry for leaves a blank cell.
                                    var userExternalAuthetication = userExternalAuthentications.FirstOrDefault(p => p.TechnicalProfileId == externalAuthetication.TechnicalProfileId);
                                    worksheet.Cell(rowIndex, colIndex).Value = userExternalAuthetication != null && userExternalAuthetication.SSOIdentifier != null ? userExternalAuthetication.SSOIdentifier : string.Empty;
                                    colIndex++;
                                }
                            }
                            else if (property.Name == "SendVerification" || property.Name == "SendMyShowcaseVerification")
                            {
                                // Skip setting values for these properties
                            }
                            else if (property.Name == "GroupRoleDictionary")
                            {
                                var dictionary = value as Dictionary<string, string?>;
                                if (dictionary != null && maxKvpCount > 0)
                                {
                                    // Pairs are written in the dictionary's enumeration order and
                                    // then padded. For example, a user with 1 group under
                                    // maxKvpCount 3 gets one filled pair and two blank pairs.
                                    var kvpList = dictionary.ToList();
                                    for (int i = 0; i < maxKvpCount; i++)
                                    {
                                        if (i < kvpList.Count)
                                        {
                                            worksheet.Cell(rowIndex, colIndex).Value = kvpList[i].Key;
                                            colIndex++;
                                            worksheet.Cell(rowIndex, colIndex).Value = kvpList[i].Value;
                                            colIndex++;
                                        }
                                        else
                                        {
                                            worksheet.Cell(rowIndex, colIndex).Value = string.Empty;
                                            colIndex++;
                                            worksheet.Cell(rowIndex, colIndex).Value = string.Empty;
                                            colIndex++;
                                        }
                                    }
                                }
                                else if (maxKvpCount > 0)
                                {
                                    // A record with no dictionary still writes maxKvpCount blank
                                    // pairs to keep the columns aligned.
                                    for (int i = 0; i < maxKvpCount; i++)
                                    {
                                        worksheet.Cell(rowIndex, colIndex).Value = string.Empty;
                                        colIndex++;
                                        worksheet.Cell(rowIndex, colIndex).Value = string.Empty;
                                        colIndex++;
                                    }
                                }
                            }
                            else
                            {
                                // Everything else is written as trimmed text. A bool becomes
                                // "True" or "False", which HandleStandardProperty reads back
                                // through bool.TryParse, and null becomes an empty cell.
                                worksheet.Cell(rowIndex, colIndex).Value = value?.ToString()?.Trim() ?? string.Empty;
                                colIndex++;
                            }
                        }
                    }
                    rowIndex++;
                }

                // Autofit columns
                worksheet.Columns().AdjustToContents();

                // Save the workbook
                using (var memoryStream = new MemoryStream())
                {
                    // The workbook is serialised into memory and returned as a byte array. The
                    // stream and the workbook are disposed when their using blocks end.
                    workbook.SaveAs(memoryStream);
                    return memoryStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Produces a header-only workbook for users or groups that the importer can read back.
        /// Required columns get the bold, light yellow mandatoryStyle and a note, and some optional
        /// columns get instruction notes. For any other record type no headers are written and an
        /// empty sheet is returned. Both ids must be Guid strings, since Guid.Parse throws
        /// otherwise.
        /// </summary>
        public async Task<byte[]> GenerateImportTemplate<T>(string tenantId, string organisationId, string currentLocalizationKey) where T : IImportRecord, new()
        {

            using var workbook = new XLWorkbook();
            IXLStyle mandatoryStyle;
            // Named like "UserRecord Import Template"; the importer reads the first sheet whatever
            // its name.
            var worksheet = workbook.Worksheets.Add(typeof(T).Name + " Import Template");

            var tenantGuid = Guid.Parse(tenantId);
            var organisationGuid = Guid.Parse(organisationId);

            var tenant = await _tenantDataService.GetTenant(tenantGuid);
            // Null lookups fall back to empty lists. A tenant without languages, statuses or
            // providers then gets a template without those columns rather than an exception.
            var languages = await _tenantDataService.GetTenantLanguages(tenantGuid) ?? new List<LocalizationModel>();
            var userStatuses = await _userStatusDataService.GetAllUserStatuses() ?? new List<UserStatus>();
            var externalAuthentications = await _tenantDataService.GetTenantExternalAuthentication(tenantGuid) ?? new List<ExternalAuthentication>();
            string? userExternalIdentificationTerm = await _teminologyDataService.GetSingleTerminologyValueFromLanguage(
                organisationGuid,
                "userExternalIdentifier",
                currentLocalizationKey
            );
            if (string.IsNullOrEmpty(userExternalIdentificationTerm))
                userExternalIdentificationTerm = "external identifier";
            userExternalIdentificationTerm = CultureInfo.CurrentCulture.TextInfo.ToTitleCase(userExternalIdentificationTerm);

            var customProperties = typeof(T) == typeof(UserRecord)
                ? await _customPropertyService.GetUserCustomPropertiesAndDescendants()
                : null;

            var properties = typeof(T).GetProperties();
            int colIndex = 1;

            // Used in helper methods:
            var usedHeaders = new HashSet<string>();
            // Assigned before any AddHeader call because the local function SetCellAsMandatory
            // reads this captured variable.
            mandatoryStyle = workbook.Style;
            mandatoryStyle.Font.Bold = true;
            mandatoryStyle.Fill.BackgroundColor = XLColor.LightYellow;

            // Group templates take every non-ignored property and mark [Required] ones mandatory;
            // no group pair columns are added.
            if (typeof(T) == typeof(GroupRecord))
            {
                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                    {
                        bool isRequired = property.GetCustomAttribute<RequiredAttribute>() != null;
                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            foreach (var language in languages)
                            {
                                string headerName = $"{property.Name}({language.Name})";
                                // A required translated property is mandatory only in its
                                // default-language column. With en as default and fr as a second
                                // language, FirstName(en) is highlighted and FirstName(fr) is not,
                                // matching the default-language rule in ValidateRecord.
                                bool isMandatoryForThisColumn = isRequired && language.Default;
                                string? comment = isMandatoryForThisColumn ? "Mandatory field for default language" : null;
                                AddHeader(worksheet, ref colIndex, headerName, isMandatoryForThisColumn, comment);
                            }
                        }
                        else
                        {
                            // GetHeaderName swaps in the external-identifier term for
                            // ExternalIdentifier; other properties keep their own names.
                            string headerName = GetHeaderName(property);
                            string? comment = isRequired ? "Mandatory field" : null;
                            AddHeader(worksheet, ref colIndex, headerName, isRequired, comment);
                        }
                    }
                }
            }

            // User templates add custom property, SSO and group pair columns on top of the
            // translated and plain columns, and attach instruction notes to a few optional
            // columns.
            if (typeof(T) == typeof(UserRecord))
            {

                foreach (var property in properties)
                {
                    if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                    {
                        bool isRequired = property.GetCustomAttribute<RequiredAttribute>() != null;

                        if (property.PropertyType == typeof(TranslatedProperty))
                        {
                            foreach (var language in languages)
                            {
                                string headerName = $"{property.Name}({language.Name})";
                                bool isMandatoryForThisColumn = isRequired && language.Default;
                                string? comment = isMandatoryForThisColumn ? "Mandatory field for default language" : null;
                                AddHeader(worksheet, ref colIndex, headerName, isMandatoryForThisColumn, comment);
                            }
                        }
                        else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                        {

                            if (customProperties != null && customProperties.Count > 0)
                            {
                                foreach (var customProperty in customProperties)
                                {
                                    foreach (var language in languages)
                                    {
                                        string headerName = $"{customProperty.Reference}({language.Name})";
                                        AddHeader(worksheet, ref colIndex, headerName, mandatory: false);
                                    }
                                }
                            }
                        }
                        else if (property.PropertyType == typeof(List<UserExternalAuthentication>))
                        {
                            if (externalAuthentications.Any())
                            {
                                foreach (var externalAuthetication in externalAuthentications.Where(ea => !ea.Default))
                                {
                                    string headerName = $"{externalAuthetication.Name} (SSO Identifier)";
                                    AddHeader(worksheet, ref colIndex, headerName, mandatory: false);
                                }
                            }
                        }
                        else if (property.Name != "UserStatusName" || userStatuses.Any())
                        {
                            // UserStatusName reaches this branch only when statuses exist, as
                            // GetExpectedHeaders requires; every other plain property reaches it
                            // too.
                            string headerName = GetHeaderName(property);
                            // Optionally, add comments for non-mandatory fields with instructions
                            string? comment = null;
                            if (property.Name == "UserIdentifier")
                                comment = "Only use this column if you want to update an existing user.";
                            else if (property.Name == "Reference")
                                comment = "Used as an SSO Identifier";
                            else if (property.Name == "SendVerification")
                                comment = "Default is false. Set this to true if you want a verification email sent.";
                            else if (property.Name == "SendMyShowcaseVerification")
                            {
                                // continue leaves the column out entirely when the tenant is
                                // missing or lacks the feature, so colIndex does not move.
                                if (tenant == null || !tenant.HasMyShowcase) continue;
                                else comment = "Default is false. Set this to true if you want a myshowcase verification email sent.";
                            }

                            AddHeader(worksheet, ref colIndex, headerName, isRequired, comment);
                        }
                    }
                }

                // One pair is written as an example. The importer reads GroupReference1,
                // GroupReference2 and so on until a number has no column, so more pairs can be
                // added by hand.
                AddHeader(worksheet, ref colIndex, "GroupReference1", mandatory: false);
                AddHeader(worksheet, ref colIndex, "GroupRole1", mandatory: false);
            }
            
            worksheet.Columns().AdjustToContents();

            using (var memoryStream = new MemoryStream())
            {
                workbook.SaveAs(memoryStream);
                return memoryStream.ToArray();
            }
           


            // These local functions capture userExternalIdentificationTerm, usedHeaders and
            // mandatoryStyle from the method body.
            string GetHeaderName(PropertyInfo property)
            {
                if (property.Name == "ExternalIdentifier")
                    return userExternalIdentificationTerm;

                return property.Name;
            }
            // Helper: If this column is a duplicate (i.e. already used), skip.
            void AddHeader(IXLWorksheet sheet, ref int colIndex, string value, bool mandatory = false, string? comment = null)
            {
                // Skipping returns before colIndex++, so a duplicate name leaves no gap in the
                // columns. The ref parameter updates the caller's colIndex.
                if (usedHeaders.Contains(value))
                    return;
                usedHeaders.Add(value);

                var cell = sheet.Cell(1, colIndex);
                cell.Value = value;
                // For a mandatory column, the supplied comment, or "Mandatory field" if there is
                // none, becomes its note. Otherwise a non-blank comment is added as a plain note.
                if (mandatory)
                    SetCellAsMandatory(cell, comment ?? "Mandatory field");
                else if (!string.IsNullOrWhiteSpace(comment) && !cell.HasComment)
                     cell.CreateComment().AddText(comment);
                colIndex++;
            }
            void SetCellAsMandatory(IXLCell cell, string commentText)
            {
                cell.Style = mandatoryStyle;
                if (!cell.HasComment)
                    cell.CreateComment().AddText(commentText);

            }
        }



        /// <summary>
        /// Prepares groups sent by an integration, then imports them through ImportRecords. Each
        /// model's OrgReference must resolve to an organisation; an unresolved one throws before
        /// anything is saved, so one bad model stops the whole batch. A GroupIdentifier matching an
        /// existing group sets GroupId, which makes ImportGroupObject update that group. A matching
        /// GroupTypeName has its id stored and is replaced by the type's name under
        /// defaultLocalizationKey.
        /// </summary>
        public async Task<ImportReturnResult> ImportIntegrationGroups(List<GroupRecord> groupIntegrationModels, string tenantId, string userId, string authToken, string defaultLocalizationKey)
        {
            foreach (var groupIntegrationModel in groupIntegrationModels)
            {
                var lookedUpOrganisationId = await _organisationDataService.GetOrganisationIdByReferenceAsync(groupIntegrationModel.OrgReference);

                // A null id and Guid.Empty both count as not found.
                if (lookedUpOrganisationId.HasValue && lookedUpOrganisationId != Guid.Empty)
                {
                    groupIntegrationModel.OrganisationId = lookedUpOrganisationId.GetValueOrDefault();
                    _logger.LogInformation($"ImportIntegrationOrganisations: Found organisation with id {lookedUpOrganisationId} for group {groupIntegrationModel.GroupIdentifier}");
                }
                else
                {
                    //We require a valid organisation, if there is none present we'll not import this group.
                    _logger.LogError($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {groupIntegrationModel.OrgReference} does not exist");
                    throw new Exception($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {groupIntegrationModel.OrgReference} does not exist");
                }
                if (!string.IsNullOrEmpty(groupIntegrationModel.GroupIdentifier))
                {
                    var fetchedGroupId = await _groupDataService.GetGroupIdByReferenceAsync(groupIntegrationModel.GroupIdentifier);
                    if (fetchedGroupId.HasValue && fetchedGroupId != Guid.Empty)
                    {
                        groupIntegrationModel.GroupId = fetchedGroupId.Value;
                        _logger.LogInformation($"ImportIntegrationOrganisations: Group with id {fetchedGroupId} was found with identifier {groupIntegrationModel.GroupIdentifier}");
                    }
                }

                if (!string.IsNullOrEmpty(groupIntegrationModel.GroupTypeName))
                {
                    var fetchedGroupType = await _groupTypeDataService.GetGroupTypeByReferenceAndOrg(groupIntegrationModel.GroupTypeName, lookedUpOrganisationId.GetValueOrDefault());
                    if (fetchedGroupType != null)
                    {
                        groupIntegrationModel.GroupTypeId = fetchedGroupType.GroupTypeId;
                        // If the type has no name under defaultLocalizationKey, FirstOrDefault
                        // yields a default pair and GroupTypeName becomes null.
                        var groupTypeName = fetchedGroupType.Name.FirstOrDefault(x => x.Key == defaultLocalizationKey);
                        groupIntegrationModel.GroupTypeName = groupTypeName.Value;
                        _logger.LogInformation($"ImportIntegrationOrganisations: Group type named {groupTypeName} has been found with groupTypeId {groupIntegrationModel.GroupTypeId}");
                    }
                }
            }


            // From here on, ImportRecords catches failures per group, so save errors come back as
            // messages rather than exceptions.
            return await ImportRecords(groupIntegrationModels, tenantId, userId, authToken);
        }

        /// <summary>
        /// Passes the references and organisation id string to the role service unchanged.
        /// </summary>
        public async Task<List<Role>> GetRolesFromReferences(List<string> references, string organisationId)
        {
            return await _roleDataService.GetRolesByReferences(references, organisationId);
        }

        /// <summary>
        /// Passes the references to the group service; the rest of this class reads the result by
        /// reference key.
        /// </summary>
        public async Task<Dictionary<string, Group>> GetGroupsByReferences(List<string> references)
        {
            return await _groupDataService.GetGroupsByReferencesAsync(references);
        }



        /// <summary>
        /// Prepares organisations sent by an integration and imports them through ImportRecords.
        /// ParentReference must resolve to an existing organisation, which becomes ParentId for a
        /// new child; an unresolved parent throws before anything is saved. A Reference that
        /// already matches an organisation sets OrganisationId, which makes
        /// ImportOrganisationObject update that organisation instead of creating one.
        /// </summary>
        public async Task<ImportReturnResult> ImportIntegrationOrganisations(List<OrganisationRecord> organisationIntegrationModels, string tenantId, string userId, string authToken, string defaultLocalizationKey)
        {
            foreach (var organisationIntegrationModel in organisationIntegrationModels)
            {

                var lookedUpOrganisationId = await _organisationDataService.GetOrganisationIdByReferenceAsync(organisationIntegrationModel.ParentReference);

                if (lookedUpOrganisationId.HasValue && lookedUpOrganisationId != Guid.Empty)
                {
                    organisationIntegrationModel.ParentId = lookedUpOrganisationId.GetValueOrDefault();
                    _logger.LogInformation($"ImportIntegrationOrganisations: Found organisation with id {lookedUpOrganisationId} for organisation {organisationIntegrationModel.ParentReference}");
                }
                else
                {
                    //We require a valid organisation, if there is none present we'll not import this group.
                    _logger.LogError($"ImportIntegrationOrganisations: An organisation must have a valid organisation id - organisation matching on {organisationIntegrationModel.ParentReference} does not exist");

                    throw new Exception($"ImportIntegrationOrganisations: A group must have a valid organisation id - organisation matching on {organisationIntegrationModel.ParentReference} does not exist");
                }
                if (!string.IsNullOrEmpty(organisationIntegrationModel.Reference))
                {
                    var fetchedOrganisationId = await _organisationDataService.GetOrganisationIdByReferenceAsync(organisationIntegrationModel.Reference);
                    if (fetchedOrganisationId.HasValue && fetchedOrganisationId != Guid.Empty)
                    {
                        organisationIntegrationModel.OrganisationId = fetchedOrganisationId.Value;
                        _logger.LogInformation($"ImportIntegrationOrganisations: Organisation with id {fetchedOrganisationId} was found with identifier {organisationIntegrationModel.Reference}");
                    }
                }
            }
            return await ImportRecords(organisationIntegrationModels, tenantId, userId, authToken);
        }

        /// <summary>
        /// Decides whether a user row updates an existing account and records the outcome as a
        /// message. The out-of-hierarchy check comes first and returns early, so such a row is
        /// never matched for update. With existingUsers supplied, the preloaded dictionary is
        /// searched by email, then by identifier. Without it, the user service is queried by
        /// identifier first and then by email. A record with a null Email is left untouched and
        /// gets no message.
        /// </summary>
        public async Task SetExistingUser<T>(UserRecord userRecord, Dictionary<string, User>? existingUsers, Dictionary<string, Guid>? invalidUsers, ValidationResult<T> validationResult) where T : IImportRecord
        {
            if (userRecord.Email == null) return;

            // Check if this email or identifier exists outside the hierarchy
            if (invalidUsers != null && invalidUsers.Count > 0)
            {
                // A hit on either the email or a non-empty UserIdentifier is enough to reject the
                // row.
                if (invalidUsers.ContainsKey(userRecord.Email) ||
                    (!string.IsNullOrEmpty(userRecord.UserIdentifier) && invalidUsers.ContainsKey(userRecord.UserIdentifier)))
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = "A user with this email or identifier exists outside your organisation hierarchy."
                    });
                    return; // Ensures it does NOT proceed to the main update query
                }
            }

            // First check by email
            User? user = null;
            if (existingUsers != null)
            {
                user = existingUsers.TryGetValue(userRecord.Email, out var foundUser) ? foundUser : null;
            }
            else
            {
                user = await _userDataService.GetUserByAnyIdentifier(userRecord.UserIdentifier);
                if(user == null) user = await _userDataService.GetUserByAnyIdentifier(userRecord.Email);
            }

                // A match sets User, so ImportUserObject later updates that account instead of
                // creating one.
                if (user != null)
            {
                userRecord.User = user;
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Information",
                    Message = $"Email: A user with this email exists. This will update the existing user."
                });
                return;
            }

            // If we didn't find by email but we have a user identifier, check that
            if (userRecord.UserIdentifier != null && user == null)
            {
                // Reached only when nothing was found above. A found identifier gives an
                // Information message and an unknown one a Warning rather than an Error, so the
                // row can still go on to create a new user.
                if (existingUsers != null)
                {
                    user = existingUsers.TryGetValue(userRecord.UserIdentifier, out var foundUser) ? foundUser : null;
                }
                else if (!string.IsNullOrEmpty(userRecord.UserIdentifier))
                {
                    user = await _userDataService.GetUserByAnyIdentifier(userRecord.UserIdentifier);
                }

                userRecord.User = user;
                if (user != null)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = $"UserIdentifier: A user with this identifier exists. This will update the existing user."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = $"UserIdentifier: A user with this identifier doesn't exist. Please update or continue to create a new user."
                    });
                }
            }
        }

        /// <summary>
        /// Returns the id of the organisation's first status whose name, in any language, equals
        /// name exactly and case-sensitively. An unparsable organisationId, an organisation without
        /// statuses, or no match each give Guid.Empty.
        /// </summary>
        public async Task<Guid> GetUserStatusIdByName(string name, string organisationId)
        {
            if (Guid.TryParse(organisationId, out Guid organisationIdResult))
            {
                var userStatuses = await _userStatusDataService.GetUserStatuses(organisationIdResult);
                if (userStatuses == null || !userStatuses.Any())
                {
                    return Guid.Empty;
                }

                var userStatus = userStatuses.FirstOrDefault(x => x.Name.Any(kvp => kvp.Value == name));
                if (userStatus == null)
                {
                    return Guid.Empty;
                }

                return userStatus.UserStatusId;
            }
            return Guid.Empty;

        }
        /// <summary>
        /// Maps group references to groups and role references to role ids, keeping only pairs
        /// where both resolve. For example, {"G1": "Lead", "G2": "Ghost"} with no role referenced
        /// "Ghost" yields G1's group alone. An unparsable tenantId is not rejected: TryParse leaves
        /// Guid.Empty, which is passed to the role lookup.
        /// </summary>
        public async Task<Dictionary<Group, Guid?>> CreateGroupRoleIdDictionary(Dictionary<string, string> groupToRoleIdentifiers, string tenantId)
        {

            var dict = new Dictionary<Group, Guid?>();

            Guid.TryParse(tenantId, out Guid tenantIdResult);
            List<Role> roles = await _roleDataService.GetRoles(tenantIdResult);

            var groups = await _groupDataService.GetGroupsByReferencesAsync(
                groupToRoleIdentifiers.Select(x => x.Key).ToList()
            );
            if (groups == null || groups.Count == 0)
            {
                return dict;
            }
            foreach (var groupToRole in groupToRoleIdentifiers)
            {
                if (roles != null && roles.Any())
                {
                    // Groups are found by exact key in the returned dictionary. Roles are found by
                    // Reference alone, not also by name as in ValidateUserRecord.
                    var group = groups.FirstOrDefault(x => x.Key == groupToRole.Key);
                    if (group.Value != null)
                    {
                        var role = roles.FirstOrDefault(x => x.Reference == groupToRole.Value);
                        if (role != null)
                        {
                            dict.Add(group.Value, role.RoleId);
                        }
                    }
                }
            }
            return dict;
        }

        #region Helper Methods

        /// <summary>
        /// Builds the header names a valid upload must contain, in the naming scheme the exporter
        /// and template use. Extra columns are allowed, because ValidateHeaders checks only for
        /// missing names. SendVerification is not required, and a UserExternalAuthentications
        /// property is skipped when the provider list is null. UserStatusName is required only when
        /// statuses exist, and the external-identifier column is expected under the localised term.
        /// </summary>
        private List<string> GetExpectedHeaders<T>(PropertyInfo[] properties, Tenant tenant, List<LocalizationModel>? languages,
            List<UserCustomProperty>? customProperties, List<UserStatus>? userStatuses,
            List<ExternalAuthentication> externalAutentications, List<string> actualHeaders, string userExternalIdentificationTerm)
        {
            List<string> expectedHeaders = new List<string>();

            foreach (PropertyInfo property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        foreach (var language in languages)
                        {
                            expectedHeaders.Add($"{property.Name}({language.Name})");
                        }
                    }
                    else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                    {
                        foreach (var customProperty in customProperties)
                        {
                            foreach (var language in languages)
                            {
                                expectedHeaders.Add($"{customProperty.Reference}({language.Name})");
                            }
                        }
                    }
                    else if ((property.PropertyType == typeof(List<UserExternalAuthentication>) && externalAutentications != null))
                    {
                        foreach (var externalAuthetication in externalAutentications.Where(ea => !ea.Default))
                        {
                            expectedHeaders.Add($"{externalAuthetication.Name} (SSO Identifier)");
                        }
                    }
                    else if (property.Name == "UserExternalAuthentications" || property.Name == "SendVerification")
                    {
                        continue;
                    }
                    else if (property.Name == "SendMyShowcaseVerification")
                    {
                        // Neither outcome of this branch adds a header, so
                        // SendMyShowcaseVerification is not required in any case.
                        if (tenant != null && !tenant.HasMyShowcase) continue;
                    }
                    else if (property.Name == "UserStatusName")
                    {
                        // With at least one status defined, UserStatusName becomes a required
                        // column.
                        if (userStatuses.Count() == 0) continue;
                        expectedHeaders.Add(property.Name);
                    }
                    else if (property.Name == "ExternalIdentifier")
                    {
                        expectedHeaders.Add(userExternalIdentificationTerm);
                    }
                    else
                    {
                        expectedHeaders.Add(property.Name);
                    }
                }
            }

            // Add headers for maximum GroupReference and GroupRole columns in all rows
            int groupIndex = 1;
            // Pairs are expected for as long as GroupReferenceN is present. With GroupReference1
            // and GroupReference2 in the sheet, GroupRole1 and GroupRole2 are expected too, so a
            // reference column without its role column fails the header check. A sheet without
            // GroupReference1 expects no pair columns.
            while (true)
            {
                var groupReferenceHeader = $"GroupReference{groupIndex}";
                var groupRoleHeader = $"GroupRole{groupIndex}";
                if (!actualHeaders.Contains(groupReferenceHeader))
                {
                    break;
                }
                expectedHeaders.Add(groupReferenceHeader);
                expectedHeaders.Add(groupRoleHeader);
                groupIndex++;
            }

            return expectedHeaders;
        }



        /// <summary>
        /// Loads the shared lookups once for the whole batch, then validates every record in
        /// parallel against them. Organisations are fetched by the distinct non-blank references
        /// and groups by the trimmed GroupRoleDictionary keys of user records. Existing and
        /// out-of-hierarchy users are fetched by the records' emails and identifiers, and roles
        /// come from GetAllRoles.
        /// </summary>
        private async Task<List<ValidationResult<T>>> ValidateImportRecords<T>(IEnumerable<T> records, List<LocalizationModel> languages, List<UserCustomProperty> customProperties, List<UserStatus> userStatuses, string organisationHierarchy) where T : IImportRecord
        {
            var organisationReferences = records.Select(r => r.GetOrganisationReference()).Where(reference => !string.IsNullOrWhiteSpace(reference)).Distinct().ToList();

            var organisations = new Dictionary<string, Organisation>();
            if (organisationReferences.Any())
            {
                organisations = await _organisationDataService.GetOrganisationsByReferencesAsync(organisationReferences);
            }

            var rolesInOrg = await _roleDataService.GetAllRoles();


            // Keys are trimmed here and again in ValidateUserRecord, so " G1 " in a cell is looked
            // up as "G1". The placeholder key for empty references is included in this list.
            var groupRefrences = records.OfType<UserRecord>()
                                       .SelectMany(u => u.GroupRoleDictionary.Keys)
                                       .Select(reference => reference.Trim())
                                       .Distinct()
                                       .ToList();
            var groups = await _groupDataService.GetGroupsByReferencesAsync(groupRefrences);

            // Emails and identifiers are trimmed, lower-cased and merged into one distinct list,
            // so both user lookups receive either kind of value in a single call.
            var userIdentifiers = records.OfType<UserRecord>().Select(u => u.Email?.Trim().ToLowerInvariant()).Concat(records.OfType<UserRecord>().Select(u => u.UserIdentifier?.Trim().ToLowerInvariant())).Where(id => !string.IsNullOrEmpty(id)).Distinct().ToList();

            Dictionary<string, User>? existingUsers = null;
            Dictionary<string, Guid>? invalidUsers = null;
            // With no emails or identifiers, the services are not called and empty dictionaries
            // are used instead. SetExistingUser then takes its dictionary path and finds nothing.
            if (userIdentifiers.Any())
            {
                existingUsers = await _userDataService.GetUsersByIdentifiers(userIdentifiers);
                invalidUsers = await _userDataService.GetUsersOutsideHierarchyByIdentifiers(userIdentifiers, organisationHierarchy);
            }
            else
            {
                existingUsers = new Dictionary<string, User>();
                invalidUsers = new Dictionary<string, Guid>();
            }

            // ConcurrentBag collects results from the parallel tasks without keeping the input
            // order, so results come back in no fixed order.
            var validationResults = new ConcurrentBag<ValidationResult<T>>();

            // Process validations in parallel with a limit of 25 concurrent tasks
            var options = new ParallelOptions { MaxDegreeOfParallelism = 25 };
            // At most 25 records are validated at once. Each task writes only to its own record,
            // its own result and the shared bag.
            await Parallel.ForEachAsync(records, options, async (record, cancellationToken) =>
            {
                var validationResult = await ValidateRecord(record, languages, organisations, existingUsers, invalidUsers, rolesInOrg, groups, userStatuses, customProperties);
                validationResults.Add(validationResult);
            });

            return validationResults.ToList();
        }
        /// <summary>
        /// Validates one record, writes resolved ids onto it, and gathers all its messages in one
        /// result whose ImportObject is the record itself. The organisation reference is resolved
        /// first because ValidateGroupRecord loads group types for the OrganisationId set here. Any
        /// exception inside is logged and turned into one generic error, so one bad record does not
        /// fail the batch.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateRecord<T>(
            T record,
            List<LocalizationModel> languages,
            Dictionary<string, Organisation> organisations,
            Dictionary<string, User>? existingUsers,
            Dictionary<string, Guid>? invalidUsers,
            List<Role> rolesInOrg,
            Dictionary<string, Group> groups,
            List<UserStatus> userStatuses,
            List<UserCustomProperty> customProperties) where T : IImportRecord
        {
            var validationResult = new ValidationResult<T>
            {
                ImportObject = record,
                Messages = new List<ValidationMessage>()
            };

            try
            {
                // Common validations
                var organisationReference = record.GetOrganisationReference();
                if (!string.IsNullOrWhiteSpace(organisationReference))
                {
                    if (organisations == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"OrgReference: No organisation can be found with this reference."
                        });
                    }
                    else
                    {
                        if (organisations.TryGetValue(organisationReference, out var org))
                        {
                            // Set by reflection so any record type with an OrganisationId property
                            // receives it; a type without one is left unchanged.
                            record.GetType().GetProperty("OrganisationId")?.SetValue(record, org.OrganisationId);
                        }
                        else
                        {
                            validationResult.Messages.Add(new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = $"OrgReference: No organisation can be found with this reference."
                            });
                        }
                    }

                }

                var recordProperties = typeof(T).GetProperties()
                    .Where(p => p.PropertyType == typeof(TranslatedProperty));
                foreach (var property in recordProperties)
                {
                    // A [Required] translated property must have a non-empty value in the default
                    // language, while other languages may be blank. For example, FirstName {"fr":
                    // "Luc"} with en as default gives "FirstName is required for language: en".
                    if (property.GetCustomAttributes(typeof(RequiredAttribute), false).Any())
                    {
                        var propertyValue = (TranslatedProperty)property.GetValue(record)!;
                        foreach (var language in languages)
                        {
                            if (language.Default)
                            {
                                if (!propertyValue.ContainsKey(language.Name) || string.IsNullOrEmpty(propertyValue[language.Name]))
                                {
                                    validationResult.Messages.Add(new ValidationMessage
                                    {
                                        MessageType = "Error",
                                        Message = $"{property.Name} is required for language: {language.Name}"
                                    });
                                }
                            }
                        }
                    }
                }

                // Conditional validations based on record type
                if (record is UserRecord userRecord)
                {
                    await ValidateUserRecord(validationResult, userRecord, languages, existingUsers, invalidUsers, rolesInOrg, groups, userStatuses, customProperties);
                }

                if (record is GroupRecord groupRecord)
                {
                    await ValidateGroupRecord(validationResult, groupRecord, languages);
                }

                // Validate the record
                var validationResults = new List<System.ComponentModel.DataAnnotations.ValidationResult>();
                var context = new ValidationContext(record);

                // validateAllProperties: true makes every validation attribute on every property
                // run, not only [Required]. Each failure becomes an Error message.
                Validator.TryValidateObject(record, context, validationResults, validateAllProperties: true);

                foreach (var vr in validationResults)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = vr.ErrorMessage
                    });
                }

            }
            catch (Exception ex)
            {
                // Log the exception and add an error message
                _logger.LogError(ex, "An error occurred during import validation.");
                // The message shown to the user hides the exception, which is written only to the
                // log.
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = "An unexpected error occurred during validation. Please try again."
                });
            }

            return validationResult;
        }

        /// <summary>
        /// Resolves a user's references into ids and adds an error for each one that does not
        /// resolve. It runs SetExistingUser first, then the 64-character name limits, MainRole,
        /// group pairs, status and custom properties. Every check runs even after earlier errors,
        /// so one result can list several problems. The returned result is the same object that was
        /// passed in.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateUserRecord<T>(ValidationResult<T> validationResult, UserRecord userRecord, List<LocalizationModel> languages, Dictionary<string, User>? existingUsers, Dictionary<string, Guid>? invalidUsers, List<Role> rolesInOrg, Dictionary<string, Group> groups, List<UserStatus> userStatuses, List<UserCustomProperty> customProperties) where T : IImportRecord
        {
            await SetExistingUser(userRecord, existingUsers, invalidUsers, validationResult);

            ValidateTranslatedPropertyLength(userRecord.FirstName, "FirstName", 64, validationResult);
            ValidateTranslatedPropertyLength(userRecord.LastName, "LastName", 64, validationResult);

            // Validate MainRole within the context of the organisation
            var mainRoleTrimmed = !string.IsNullOrEmpty(userRecord.MainRole) ? userRecord.MainRole.Trim() : userRecord.MainRole;
            // A role matches on its Reference or any translated name, using either the raw or the
            // trimmed value, so " Manager " finds a role referenced "Manager". The first match
            // wins, and RoleId is left unchanged when nothing matches.
            var role = rolesInOrg.FirstOrDefault(x =>
                x.Reference == userRecord.MainRole ||
                x.Reference == mainRoleTrimmed ||
                x.Name.Values.Any(value => value == userRecord.MainRole || value == mainRoleTrimmed));
            if (role != null)
            {
                userRecord.RoleId = role.RoleId;
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = $"MainRole: The role '{userRecord.MainRole}' does not exist in the organisation."
                });
            }

            // Each pair is checked on its own. A found group is added to GroupRoleIdDictionary
            // with a null role id even when its role is blank or unknown, while an unknown role
            // still adds an error.
            foreach (var groupToRole in userRecord.GroupRoleDictionary)
            {
                var groupReference = groupToRole.Key.Trim();
                var roleReference = !string.IsNullOrEmpty(groupToRole.Value) ? groupToRole.Value.Trim() : groupToRole.Value;
                Guid? roleId = null;

                // The placeholder key means the reference cell was empty, so a role in that pair
                // has no group to attach to.
                if (!string.IsNullOrEmpty(roleReference) && groupReference == missingGroupReferenceKey)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"GroupRole: A role is specified without a corresponding group reference."
                    });
                }
                if (!string.IsNullOrEmpty(roleReference))
                {

                    roleId = rolesInOrg.FirstOrDefault(x =>
                        x.Reference == roleReference ||
                        x.Name.Values.Any(value => value == roleReference))?.RoleId;

                    if (roleId == null)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"GroupRole: Role with reference {roleReference} doesn't exist or doesn't belong to the user's organisation."
                        });
                    }
                }

                // The lookup uses the trimmed key, so a reference typed with surrounding spaces
                // still finds its group.
                if (groups.TryGetValue(groupReference, out var group))
                {
                    userRecord.GroupRoleIdDictionary[group] = roleId;
                }
                else if (groupReference != missingGroupReferenceKey)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"GroupReference: Group with reference {groupReference} doesn't exist."
                    });
                }
            }

            if (!string.IsNullOrWhiteSpace(userRecord.UserStatusName))
            {
                // Status names are matched in any language against the trimmed input, exactly and
                // case-sensitively.
                var userStatus = userStatuses.FirstOrDefault(us =>
                    us.Name.Any(kvp => kvp.Value == userRecord.UserStatusName.Trim()));
                if (userStatus != null)
                {
                    userRecord.UserStatusId = userStatus.UserStatusId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"UserStatus: The user status '{userRecord.UserStatusName}' does not exist."
                    });
                }
            }

            // Checked only when the row produced at least one custom property value.
            if(userRecord.CustomProperties != null && userRecord.CustomProperties.Count() > 0)
            {
                ValidateCustomProperties(validationResult, userRecord, customProperties, languages);
            }

            return validationResult;
        }
        /// <summary>
        /// Checks each imported value entry. A property tied to a role must be tied to the user's
        /// main role. Every value must be at most 250 characters, and every non-empty value must
        /// match the property's ValidationRegex. The role test compares against the RoleId resolved
        /// from MainRole, so it has to run after that step.
        /// </summary>
        private void ValidateCustomProperties<T>(ValidationResult<T> validationResult, UserRecord userRecord, List<UserCustomProperty> customProperties, List<LocalizationModel> languages) where T : IImportRecord
        {
            foreach (var customProperty in userRecord.CustomProperties)
            {
                // Validate if the custom property is available for the user's role
                if (customProperty.RoleId != null && userRecord.RoleId != customProperty.RoleId)
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"Custom Property: The custom property '{customProperty.Reference}' is not available on this user's organisation role"
                    });
                }

                foreach (var value in customProperty.Value.Values)
                {
                    // Validate the length of property values
                    if (!string.IsNullOrEmpty(value) && value.Length > 250)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"Custom Property: The value '{value}' for custom property '{customProperty.Reference}' exceeds the 250 character limit."
                        });
                    }

                    // Validate the regex format of property values
                    if (!string.IsNullOrEmpty(customProperty.ValidationRegex))
                    {
                        // A malformed ValidationRegex throws from the Regex constructor, and
                        // ValidateRecord's catch turns that into the generic validation error.
                        var regex = new Regex(customProperty.ValidationRegex);
                        if (!string.IsNullOrEmpty(value) && !regex.IsMatch(value))
                        {
                            validationResult.Messages.Add(new ValidationMessage
                            {
                                MessageType = "Error",
                                Message = $"Custom Property: The value '{value}' for custom property '{customProperty.Reference}' does not match the required format."
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads an Excel stream into a DataTable and turns the first row into column names.
        /// ExcelReaderFactory picks the reader from the file content. UseHeaderRow = false keeps
        /// the header row as data, so it can be checked for blanks and duplicates before use.
        /// Returns the raw table when there are no rows or when headers are duplicated (with the
        /// out values set); otherwise it returns the data rows under renamed columns.
        /// </summary>
        private DataTable GetExcelWorksheet(Stream stream, out bool hasDuplicateHeaders, out List<string> duplicateHeaders)
        {
            hasDuplicateHeaders = false;
            duplicateHeaders = new List<string>();

            using var reader = ExcelReaderFactory.CreateReader(stream);
            var result = reader.AsDataSet(new ExcelDataSetConfiguration()
            {
                ConfigureDataTable = (_) => new ExcelDataTableConfiguration()
                {
                    UseHeaderRow = false
                }
            });

            // Only the first sheet is read; any further sheets are ignored.
            var worksheet = result.Tables[0];

            if (worksheet.Rows.Count == 0)
            {
                // No rows at all
                return worksheet;
            }

            var headerRow = worksheet.Rows[0];
            var actualHeaders = new List<string>();

            // Gather headers from the first row, handling empty headers
            for (int i = 0; i < worksheet.Columns.Count; i++)
            {
                // A blank cell falls back to a "ColumnN" name. A cell that holds an empty string
                // stays empty and makes the whole sheet count as empty below.
                var headerValue = headerRow.IsNull(i) ? $"Column{i}" : headerRow[i].ToString();
                if (string.IsNullOrEmpty(headerValue))
                {
                    return new DataTable();
                }
                actualHeaders.Add(headerValue);
            }

            // Check for duplicates
            var duplicates = actualHeaders
                .GroupBy(name => name)
                .Where(g => g.Count() > 1)
                .Select(g => g.Key)
                .ToList();

            // Duplicate detection is exact and case-sensitive: "Email" twice collides, but "Email"
            // and "email" do not. Blank cells are named after their column index, so two blank
            // headers never collide.
            if (duplicates.Any())
            {
                // We have duplicates, signal back to caller
                hasDuplicateHeaders = true;
                duplicateHeaders = duplicates;

                // Return the raw worksheet here so caller can short-circuit
                return worksheet;
            }

            // Remove the header row from data rows
            worksheet.Rows.RemoveAt(0);

            // Rename columns to our unique header names
            for (int i = 0; i < worksheet.Columns.Count; i++)
            {
                // Columns are renamed in position order, so actualHeaders[i] names column i. From
                // here on, cells are read by header name throughout the import.
                worksheet.Columns[i].ColumnName = actualHeaders[i];
            }

            return worksheet;
        }



        /// <summary>
        /// Adds one error per language whose value is longer than maxLength. With a limit of 64, a
        /// 65-character FirstName in en gives "FirstName in language 'en' cannot exceed 64
        /// characters." A null property and empty values are skipped.
        /// </summary>
        private static void ValidateTranslatedPropertyLength<T>(TranslatedProperty property, string propertyName, int maxLength, ValidationResult<T> validationResult) where T : IImportRecord
        {
            if (property != null)
            {
                foreach (var (language, value) in property)
                {
                    if (!string.IsNullOrEmpty(value) && value.Length > maxLength)
                    {
                        validationResult.Messages.Add(new ValidationMessage
                        {
                            MessageType = "Error",
                            Message = $"{propertyName} in language '{language}' cannot exceed {maxLength} characters."
                        });
                    }
                }
            }
        }

        /// <summary>
        /// Returns false after adding a single sheet-level error when no tenant language is marked
        /// default or when expected headers are missing, and the caller then stops before reading
        /// rows. Missing names are listed together, for example "missing the following expected
        /// headers: LastName(fr), MainRole".
        /// </summary>
        private bool ValidateHeaders<T>(PropertyInfo[] properties, Tenant tenant, List<LocalizationModel>? languages,
            List<UserCustomProperty>? validateCustomProperties, List<string> actualHeaders,
            List<UserStatus> userStatuses, List<ExternalAuthentication> externalAuhentications,
            List<ValidationResult<T>> validationResults, string userExternalIdentificationTerm) where T : IImportRecord
        {
            if (!languages.Any(l => l.Default))
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
            {
                new ValidationMessage { MessageType = "Error", Message = "At least one language must be set as default."}
            }
                });
                return false;
            }

            var expectedHeaders = GetExpectedHeaders<T>(properties, tenant, languages, validateCustomProperties, userStatuses, externalAuhentications, actualHeaders, userExternalIdentificationTerm).ToList();
            // Except compares exact strings, so header case and spacing must match:
            // "firstname(en)" does not satisfy FirstName(en). Columns beyond the expected list are
            // ignored.
            var missingHeaders = expectedHeaders.Except(actualHeaders).ToList();

            if (missingHeaders.Any())
            {
                validationResults.Add(new ValidationResult<T>
                {
                    ImportObject = default(T),
                    Messages = new List<ValidationMessage>
            {
                new ValidationMessage { MessageType = "Error", Message = $"The Excel spreadsheet is missing the following expected headers: {string.Join(", ", missingHeaders)}" }
            }
                });
                return false;
            }

            return true;
        }
        /// <summary>
        /// Sends each non-ignored property to a handler by type: translated values, custom property
        /// values, SSO identifiers, or the standard handler for everything else, including dates
        /// and booleans. When the provider list is null, a List&lt;UserExternalAuthentication&gt;
        /// property falls through to the standard handler.
        /// </summary>
        private void ProcessDataRow<T>(T record, DataRow dataRow, PropertyInfo[] properties, List<LocalizationModel>? languages, List<UserCustomProperty>? customProperties, List<ExternalAuthentication>? externalAuthentications, string userExtenalIdentifierTerm)
        {
            foreach (var property in properties)
            {
                if (property.GetCustomAttribute<ExcelIgnoreAttribute>() == null)
                {
                    if (property.PropertyType == typeof(TranslatedProperty))
                    {
                        HandleTranslatedProperty(record, property, dataRow, languages);
                    }
                    else if (property.PropertyType == typeof(List<UserCustomPropertyValue>))
                    {
                        HandleUserCustomPropertyValue(record, property, dataRow, languages, customProperties);
                    }
                    else if (property.PropertyType == typeof(List<UserExternalAuthentication>) && externalAuthentications != null)
                    {
                        HandleUserExternalAuthenticationValue(record, property, dataRow, externalAuthentications);
                    }
                    else
                    {
                        HandleStandardProperty(record, property, dataRow, userExtenalIdentifierTerm, languages);
                    }
                }
            }
        }

        /// <summary>
        /// Collects one value per tenant language from the Property(Language) columns. A missing
        /// column or blank cell leaves that language out of the dictionary instead of storing an
        /// empty string. The property is replaced even when no language had a value.
        /// </summary>
        private void HandleTranslatedProperty<T>(T record, PropertyInfo property, DataRow dataRow, List<LocalizationModel> languages)
        {
            var multiLanguage = new TranslatedProperty();
            foreach (var language in languages)
            {
                var languageKey = $"{property.Name}({language.Name})";
                if (dataRow.Table.Columns.Contains(languageKey))
                {
                    var value = dataRow[languageKey];
                    if (value != null && value != DBNull.Value)
                    {
                        // Values are stored untrimmed, unlike standard properties, and a numeric
                        // cell is stored as its ToString text.
                        multiLanguage[language.Name] = value.ToString();
                    }
                }
            }
            property.SetValue(record, multiLanguage);
        }

        /// <summary>
        /// Creates one UserCustomPropertyValue per filled cell, so a property with values in two
        /// languages yields two entries for the same CustomPropertyId, each holding one language.
        /// The definition's settings are copied onto every entry, and ValidateCustomProperties
        /// reads RoleId and ValidationRegex from these copies.
        /// </summary>
        private void HandleUserCustomPropertyValue<T>(T record, PropertyInfo property, DataRow dataRow, List<LocalizationModel>? languages, List<UserCustomProperty>? customProperties)
        {
            var userCustomPropertyValues = new List<UserCustomPropertyValue>();

            foreach (var customProperty in customProperties)
            {
                foreach (var language in languages)
                {
                    var columnName = $"{customProperty.Reference}({language.Name})";
                    if (dataRow.Table.Columns.Contains(columnName))
                    {
                        var value = dataRow[columnName];
                        if (value != null && value != DBNull.Value)
                        {
                            var userCustomPropertyValue = new UserCustomPropertyValue
                            {
                                CustomPropertyId = customProperty.CustomPropertyId,
                                RoleId = customProperty.RoleId,
                                UserEditable = customProperty.UserEditable,
                                UserMandatory = customProperty.UserMandatory,
                                DataType = customProperty.DataType,
                                ValidationRegex = customProperty.ValidationRegex,
                                Default = customProperty.Default,
                                Mandatory = customProperty.Mandatory,
                                Reference = customProperty.Reference,
                                Name = customProperty.Name,
                                Description = customProperty.Description,
                                DateCreated = customProperty.DateCreated,
                                DateUpdated = customProperty.DateUpdated
                            };
                            userCustomPropertyValue.Value[language.Name] = value.ToString();
                            userCustomPropertyValues.Add(userCustomPropertyValue);
                        }
                    }
                }
            }
            property.SetValue(record, userCustomPropertyValues);
        }

        /// <summary>
        /// Builds one entry per provider whose "&lt;Name&gt; (SSO Identifier)" column exists and is
        /// filled. Exported and template files have no such column for the default provider, so it
        /// gets no entry unless the sheet adds one.
        /// </summary>
        private void HandleUserExternalAuthenticationValue<T>(T record, PropertyInfo property, DataRow dataRow, List<ExternalAuthentication>? externalAuthentications)
        {
            var userExternalAuthenticationsValues = new List<UserExternalAuthentication>();

            foreach (var externalAuthetication in externalAuthentications)
            {
                var columnName = $"{externalAuthetication.Name} (SSO Identifier)";
                if (dataRow.Table.Columns.Contains(columnName))
                {
                    var value = dataRow[columnName];
                    if (value != null && value != DBNull.Value)
                    {
                        var userExternalAuthenticationValue = new UserExternalAuthentication
                        {
                            TechnicalProfileId = externalAuthetication.TechnicalProfileId,
                            SSOIdentifier = value.ToString()
                        };
                        userExternalAuthenticationsValues.Add(userExternalAuthenticationValue);
                    }
                }
            }
            property.SetValue(record, userExternalAuthenticationsValues);
        }
        /// <summary>
        /// Reads one scalar column by property name, or by the localised term for
        /// ExternalIdentifier, and trims it. A missing column or blank cell leaves the property at
        /// its current value.
        /// </summary>
        private void HandleStandardProperty<T>(T record, PropertyInfo property, DataRow dataRow, string userExternalIdentifierTerm, List<LocalizationModel> languages)
        {
            string headerName = property.Name;
            if (property.Name == "ExternalIdentifier") headerName = userExternalIdentifierTerm;

            if (dataRow.Table.Columns.Contains(headerName))
            {
                var value = dataRow[headerName];
                if (value != null && value != DBNull.Value)
                {
                    var stringValue = value.ToString()!.Trim();
                    // Dates are parsed with the current culture. Text that does not parse leaves
                    // the property unset and raises no error here.
                    if (property.PropertyType == typeof(DateTimeOffset) || property.PropertyType == typeof(DateTimeOffset?))
                    {
                        if (DateTimeOffset.TryParse(stringValue, out var dateValue))
                        {
                            property.SetValue(record, dateValue);
                            return;
                        }
                    }
                    else if (property.PropertyType == typeof(bool) || property.PropertyType == typeof(bool?))
                    {
                        // Accepted booleans are yes/no in any case, true/false as bool.TryParse
                        // reads them, and 0 or 1. So "Yes" and "1" give true, while "maybe" or "2"
                        // leave the property unset.
                        if (stringValue.Equals("yes", StringComparison.OrdinalIgnoreCase))
                        {
                            property.SetValue(record, true);
                            return;
                        }
                        else if (stringValue.Equals("no", StringComparison.OrdinalIgnoreCase))
                        {
                            property.SetValue(record, false);
                            return;
                        }
                        else if (bool.TryParse(stringValue, out var boolValue))
                        {
                            property.SetValue(record, boolValue);
                            return;
                        }
                        else if (int.TryParse(stringValue, out int intValue) && (intValue == 0 || intValue == 1))
                        {
                            property.SetValue(record, intValue == 1);
                            return;
                        }
                    }
                    else
                    {
                        // Other property types receive the trimmed text as is.
                        property.SetValue(record, stringValue);
                    }
                }
            }
        }

        /// <summary>
        /// Reads GroupReferenceN/GroupRoleN pairs from N = 1 upward until a GroupReferenceN header
        /// is absent. For example, G1/Lead followed by blank/Member gives {"G1": "Lead",
        /// "__MISSING__": "Member"}, which validation reports as a role without a group. A later
        /// pair with the same reference, or a second empty reference, overwrites the earlier entry.
        /// </summary>
        private void HandleUserRecordGroups(UserRecord userRecord, DataRow dataRow, List<string> actualHeaders)
        {
            var groupRoleDictionary = new Dictionary<string, string?>();
            int groupIndex = 1;
            while (true)
            {
                var groupReferenceHeader = $"GroupReference{groupIndex}";
                var groupRoleHeader = $"GroupRole{groupIndex}";
                if (!actualHeaders.Contains(groupReferenceHeader))
                {
                    break;
                }

                // A blank cell arrives as DBNull, whose ToString is an empty string, so it counts
                // as an empty reference or role.
                var groupReference = dataRow[groupReferenceHeader]?.ToString();
                var groupRole = dataRow[groupRoleHeader]?.ToString();
                if (string.IsNullOrEmpty(groupReference))
                {
                    groupRoleDictionary[missingGroupReferenceKey] = groupRole;
                }
                if (!string.IsNullOrEmpty(groupReference))
                {
                    groupRoleDictionary[groupReference] = groupRole;
                }
                groupIndex++;
            }

            userRecord.GroupRoleDictionary = groupRoleDictionary;
        }

        /// <summary>
        /// Checks a group's name length (200 per language), looks up an existing group by
        /// GroupIdentifier, and resolves GroupTypeName against the group types of the record's
        /// organisation. A found GroupId turns the later import into an update. An unknown
        /// identifier gives a Warning, and the group is then created with that identifier as its
        /// reference.
        /// </summary>
        private async Task<ValidationResult<T>> ValidateGroupRecord<T>(ValidationResult<T> validationResult, GroupRecord groupRecord, List<LocalizationModel> languages) where T : IImportRecord
        {
            ValidateTranslatedPropertyLength(groupRecord.Name, "Name", 200, validationResult);

            if (!string.IsNullOrEmpty(groupRecord.GroupIdentifier))
            {

                var groupId = await _groupDataService.GetGroupIdByReferenceAsync(groupRecord.GroupIdentifier);

                // Any non-null id counts as a match here, whereas the integration path also
                // rejects Guid.Empty.
                if (groupId != null)
                {
                    groupRecord.GroupId = groupId;
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Information",
                        Message = $"GroupIdentifier: A group with this identifier exists. This will update the existing group."
                    });
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Warning",
                        Message = $"GroupIdentifier: A group with this identifier doesn't exist. Please update or continue to create a new group."
                    });
                }
            }
            // OrganisationId was set from OrgReference in ValidateRecord; if that lookup failed,
            // this call runs with the record's current value.
            var groupTypes = await _groupTypeDataService.GetGroupTypes(groupRecord.OrganisationId);
            if (groupTypes.Count != 0)
            {
                // Matches when any translated name equals GroupTypeName exactly; the first
                // matching type wins.
                var matchingGroupType = groupTypes.FirstOrDefault(x => x.Name.Values.Contains(groupRecord.GroupTypeName));
                if (matchingGroupType != null)
                {
                    groupRecord.GroupTypeId = matchingGroupType.GroupTypeId;
                }
                else
                {
                    validationResult.Messages.Add(new ValidationMessage
                    {
                        MessageType = "Error",
                        Message = $"GroupTypeName: No group type with {groupRecord.GroupTypeName}"
                    });
                }
            }
            else
            {
                validationResult.Messages.Add(new ValidationMessage
                {
                    MessageType = "Error",
                    Message = $"GroupTypeName: No group types found for the organisation with reference {groupRecord.OrgReference}."
                });
            }

            return validationResult;
        }

        #endregion

        #region Import Objects
        /// <summary>
        /// Saves one validated user. With User set by SetExistingUser the account is merged and
        /// updated; otherwise a new, unverified user is created. First, every group resolved during
        /// validation gets its chosen role id written to GroupRoleId. These Group instances come
        /// from the lookup shared by the whole batch, so the value is rewritten for each user in
        /// turn, and ImportRecords saves one user before preparing the next.
        /// </summary>
        private async Task<User> ImportUserObject(UserRecord userImport, string tenantId, string authToken, string creatorUserId)
        {
            var groups = userImport.GroupRoleIdDictionary.Select(x => x.Key).ToList();

            if (groups.Any())
            {
                foreach (var group in groups)
                {
                    if (userImport.GroupRoleIdDictionary.TryGetValue(group, out var groupRole))
                    {
                        group.GroupRoleId= groupRole;
                    }
                    else
                    {
                        group.GroupRoleId = null;
                    }
                }
            }

            if (userImport.User != null)
            {
                UpdateExistingUser(userImport.User, userImport, groups);
                var updatedUser = await _userDataService.UpdateUser(userImport.User.UserId, userImport.User, tenantId, userImport.User.OrganisationId);
                return updatedUser;
            }
            else
            {
                var newUser = new User
                {
                    OrganisationId = userImport.OrganisationId,
                    UserStatusId = userImport.UserStatusId,
                    FirstName = userImport.FirstName,
                    LastName = userImport.LastName,
                    Email = userImport.Email,
                    RoleId = userImport.RoleId,
                    ExternalIdentifier = userImport.ExternalIdentifier,
                    Verified = false, //Intentionally overwrite this during create
                    Groups = groups,
                    Archived = userImport.Archived,
                    Reference = userImport.Reference,
                    TermsAccepted = userImport.TermsAccepted,
                    ProfileImagePath = userImport.ProfileImagePath,
                    UserExternalAuthentication = userImport.UserExternalAuthentications,
                    Integrated = userImport.Integrated,
                    CustomProperties = userImport.CustomProperties,
                };
                // The creator id falls back to the tenant id when no user id is given, and
                // whichever is used must be a Guid string.
                Guid importerUserId = string.IsNullOrEmpty(creatorUserId) ? Guid.Parse(tenantId) : Guid.Parse(creatorUserId);
                var importedUser = await _userDataService.CreateUser(newUser, authToken, tenantId, userImport.SendVerification, userImport.SendMyShowcaseVerification, importerUserId);
                return importedUser;
            }
        }
        /// <summary>
        /// Merges an import into an existing user: non-empty strings and non-empty ids replace
        /// stored values, and blanks keep them. The three flags are ORed, so an import can set
        /// Verified, Archived or TermsAccepted but never clear them. Names and custom properties
        /// are merged per language, and SSO identifiers per provider.
        /// </summary>
        private void UpdateExistingUser(User existingUser, UserRecord userImport, List<Group> groups)
        {
            existingUser.OrganisationId = (userImport.OrganisationId != Guid.Empty) ? userImport.OrganisationId : existingUser.OrganisationId;
            existingUser.Email = (!string.IsNullOrWhiteSpace(userImport.Email)) ? userImport.Email : existingUser.Email;
            existingUser.RoleId = (userImport.RoleId != Guid.Empty) ? userImport.RoleId : existingUser.RoleId;
            existingUser.ExternalIdentifier = (!string.IsNullOrWhiteSpace(userImport.ExternalIdentifier) ? userImport.ExternalIdentifier : existingUser.ExternalIdentifier);
            existingUser.UserStatusId = (userImport.UserStatusId != null) ? userImport.UserStatusId : existingUser.UserStatusId;
            existingUser.Reference = (!string.IsNullOrWhiteSpace(userImport.Reference) ? userImport.Reference : existingUser.Reference);
            existingUser.Verified = userImport.Verified || existingUser.Verified;
            existingUser.Archived = userImport.Archived || existingUser.Archived;
            existingUser.TermsAccepted = userImport.TermsAccepted || existingUser.TermsAccepted;
            existingUser.ProfileImagePath = (!string.IsNullOrWhiteSpace(userImport.ProfileImagePath)) ? userImport.ProfileImagePath : existingUser.ProfileImagePath;
            UpdateTranslationProperties(existingUser.FirstName, userImport.FirstName);
            UpdateTranslationProperties(existingUser.LastName, userImport.LastName);
            UpdateCustomProperties(existingUser, userImport);
            UpdateExternalAuthetications(existingUser, userImport);

            if (groups != null && groups.Any())
            {
                // Imported groups come first in the Union, and GroupBy keeps that order, so for a
                // GroupId in both lists the imported instance wins, with its new GroupRoleId.
                // Existing memberships absent from the import are kept. For example, existing {A,
                // B} and imported {B', C} give {B', C, A}.
                existingUser.Groups = groups.Union(existingUser.Groups).GroupBy(g => g.GroupId).Select(g => g.First(group => groups.Contains(group) || existingUser.Groups.Contains(group))).ToList();
            }
        }


        /// <summary>
        /// Copies each non-blank translation onto the existing dictionary. Languages absent from or
        /// blank in the import keep their stored text, so this cannot clear a value. Callers create
        /// an empty description first with ??= where one may be missing.
        /// </summary>
        private void UpdateTranslationProperties(TranslatedProperty existingTranslations, TranslatedProperty newTranslations)
        {
            if (newTranslations == null || !newTranslations.Any()) return;

            foreach (var translation in newTranslations)
            {
                if (!string.IsNullOrWhiteSpace(translation.Value))
                {
                    existingTranslations[translation.Key] = translation.Value;
                }
            }
        }
        /// <summary>
        /// Merges imported custom property values into the user's list; the import may hold several
        /// entries per property, one per language. Stored properties get the non-blank values
        /// merged per language, and properties the user lacks are appended.
        /// </summary>
        private void UpdateCustomProperties(User existingUser, UserRecord userImport)
        {
            if (userImport.CustomProperties == null || !userImport.CustomProperties.Any())
            {
                return;
            }

            var importDictionary = userImport.CustomProperties
                .GroupBy(cp => cp.CustomPropertyId)
                .ToDictionary(g => g.Key, g => g.ToList());

            // All imported entries sharing this id are merged into the one stored property.
            foreach (var existingProperty in existingUser.CustomProperties)
            {
                if (importDictionary.TryGetValue(existingProperty.CustomPropertyId, out var updateProperties))
                {
                    foreach (var updateProperty in updateProperties)
                    {
                        foreach (var translation in updateProperty.Value)
                        {
                            if (!string.IsNullOrWhiteSpace(translation.Value))
                            {
                                existingProperty.Value[translation.Key] = translation.Value;
                            }
                        }
                    }
                }

            }

            var newKeys = importDictionary.Values
                .SelectMany(props => props)
                .ToList();


            foreach (var newProperty in newKeys)
            {
                if (!existingUser.CustomProperties.Any(cp => cp.CustomPropertyId == newProperty.CustomPropertyId))
                {
                    // A property that had values in several languages is appended once, with the
                    // languages of all its entries.
                    foreach (var translation in importDictionary[newProperty.CustomPropertyId].SelectMany(p => p.Value))
                    {
                        newProperty.Value[translation.Key] = translation.Value;
                    }
                    existingUser.CustomProperties.Add(newProperty);
                }
            }
        }
        /// <summary>
        /// Merges imported SSO identifiers by TechnicalProfileId. A stored provider takes a
        /// non-blank new identifier, and the remaining providers are appended when their identifier
        /// is non-blank.
        /// </summary>
        private void UpdateExternalAuthetications(User existingUser, UserRecord userImport)
        {
            if (userImport.UserExternalAuthentications == null || !userImport.UserExternalAuthentications.Any())
            {
                return;
            }

            var importDictionary = userImport.UserExternalAuthentications
                .GroupBy(cp => cp.TechnicalProfileId)
                .ToDictionary(g => g.Key, g => g.ToList());

            foreach (var existingProperty in existingUser.UserExternalAuthentication)
            {
                if (importDictionary.TryGetValue(existingProperty.TechnicalProfileId, out var updateProperties))
                {
                    foreach (var updateProperty in updateProperties)
                    {

                        if (!string.IsNullOrWhiteSpace(updateProperty.SSOIdentifier))
                        {
                            existingProperty.SSOIdentifier = updateProperty.SSOIdentifier;
                        }

                    }
                }
                // The id is removed after the stored provider is handled, so import entries for a
                // provider the user already has are not appended as a second entry.
                importDictionary.Remove(existingProperty.TechnicalProfileId);
            }

            var newKeys = importDictionary.Values
                .SelectMany(v => v)
                .ToList();


            foreach (var newProperty in newKeys)
            {
                if (!string.IsNullOrWhiteSpace(newProperty.SSOIdentifier))
                {
                    existingUser.UserExternalAuthentication.Add(new UserExternalAuthentication
                    {
                        TechnicalProfileId = newProperty.TechnicalProfileId,
                        SSOIdentifier = newProperty.SSOIdentifier
                    });
                }

            }
        }


        /// <summary>
        /// Updates the group whose GroupId validation found, or creates one when there is no id or
        /// the id does not resolve. New groups start unarchived and without users, and take
        /// GroupIdentifier as their reference. StartDate and EndDate are parsed with
        /// DateTimeOffset.Parse, so an unparsable date throws and ImportRecords reports it.
        /// </summary>
        private async Task<Group> ImportGroupObject(GroupRecord groupImport, string tenantId, string userId)
        {
            Group group;
            if (groupImport.GroupId != null)
            {
                group = await _groupDataService.GetGroupById((Guid)groupImport.GroupId);
                if (group != null)
                {
                    UpdateExistingGroup(group, groupImport);
                    return await _groupDataService.UpdateGroup((Guid)groupImport.GroupId, group, tenantId, userId);
                }


            }

            group = new Group
            {
                OrganisationId = groupImport.OrganisationId,
                GroupTypeId = groupImport.GroupTypeId,
                Name = groupImport.Name,
                Description = groupImport.Description,
                StartDate = string.IsNullOrEmpty(groupImport.StartDate) ? null : DateTimeOffset.Parse(groupImport.StartDate),
                EndDate = string.IsNullOrEmpty(groupImport.EndDate) ? null : DateTimeOffset.Parse(groupImport.EndDate),
                Archived = false, //Intentionally overwrite this during create
                Integrated = groupImport.Integrated,
                Users = new List<User>(),
                Role = null, //This is a link between a group and a role when using the UserGroup role feature. Not needed here.
                Reference = groupImport.GroupIdentifier,
            };


            return await _groupDataService.CreateGroup(group, tenantId, Guid.Empty.ToString());
        }
        /// <summary>
        /// Ids replace stored ones only when set, and name and description are merged per language.
        /// Dates and reference are replaced only when the import gives a value, so none of them can
        /// be cleared.
        /// </summary>
        private void UpdateExistingGroup(Group existingGroup, GroupRecord groupImport)
        {
            existingGroup.OrganisationId = (groupImport.OrganisationId != Guid.Empty) ? groupImport.OrganisationId : existingGroup.OrganisationId;
            existingGroup.GroupTypeId = (groupImport.GroupTypeId != null && groupImport.GroupTypeId != Guid.Empty) ? groupImport.GroupTypeId : existingGroup.GroupTypeId;

            UpdateTranslationProperties(existingGroup.Name, groupImport.Name);
            UpdateTranslationProperties(existingGroup.Description ??= new TranslatedProperty(), groupImport.Description);
            if (!string.IsNullOrEmpty(groupImport.StartDate))
            {
                existingGroup.StartDate = DateTimeOffset.Parse(groupImport.StartDate);
            }

            if (!string.IsNullOrEmpty(groupImport.EndDate))
            {
                existingGroup.EndDate = DateTimeOffset.Parse(groupImport.EndDate);
            }

            if (!string.IsNullOrEmpty(groupImport.GroupIdentifier))
            {
                existingGroup.Reference = groupImport.GroupIdentifier;
            }
        }

        /// <summary>
        /// Updates the organisation with a known OrganisationId, or creates it as a child of
        /// ParentId. ParentId is cast directly, so a record without one throws
        /// InvalidOperationException, which ImportRecords turns into an error message. New
        /// organisations start unarchived with empty role, status and custom property lists.
        /// </summary>
        private async Task<Organisation> ImportOrganisationObject(OrganisationRecord orgImport, string tenantId, string userId)
        {

            Organisation org;
            if (orgImport.OrganisationId != null)
            {
                org = await _organisationDataService.GetOrganisationByIdAsync((Guid)orgImport.OrganisationId);
                if (org != null)
                {
                    UpdateExistingOrganisation(org, orgImport);
                    return await _organisationDataService.UpdateOrganisationAsync((Guid)orgImport.OrganisationId, org, tenantId, userId);
                }
            }

            org = new Organisation
            {
                Name = orgImport.Name,
                ShortName = orgImport.ShortName,
                Description = orgImport.Description,
                Archived = false, //Force not archived, you can't archive an organisation at the same time as creating it
                SystemId = orgImport.SystemId,
                Integrated = orgImport.Integrated.GetValueOrDefault(),
                Type = orgImport.Type,
                Reference = orgImport.Reference,
                CustomProperties = new List<CustomPropertyValue>(),
                SupportEmail = orgImport.SupportEmail,
                UserCustomProperties = new List<UserCustomProperty>(),
                OrganisationCustomProperties = new List<CustomProperty>(),
                Roles = new List<Role>(),
                UserStatuses = new List<UserStatus>()
            };

            return await _organisationDataService.CreateChildOrganisation((Guid)orgImport.ParentId, org, tenantId, Guid.Empty.ToString());
        }

        /// <summary>
        /// SupportEmail, Reference and Archived are overwritten unconditionally, unlike in the user
        /// and group merges. A blank value therefore clears them, and a missing Archived becomes
        /// false, while Name and Description are still merged per language.
        /// </summary>
        private void UpdateExistingOrganisation(Organisation existingOrg, OrganisationRecord orgImport)
        {
            existingOrg.SupportEmail = orgImport.SupportEmail;
            existingOrg.Reference = orgImport.Reference;
            existingOrg.Archived = orgImport.Archived.GetValueOrDefault();

            UpdateTranslationProperties(existingOrg.Name, orgImport.Name);
            UpdateTranslationProperties(existingOrg.Description ??= new TranslatedProperty(), orgImport.Description);
        }
        #endregion
    }
}
