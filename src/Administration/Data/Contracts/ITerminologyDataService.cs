/*
 * Declares the terminology contract: string-keyed values held per language, read by organisation
 * or by tenant. Reads return either a key-to-TranslatedProperty dictionary or a whole Terminology.
 * Writes replace the whole set or change one key's value in one language.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Administration.Data.Models.Structure;
using Administration.Data;
using Administration.Data.Models;

namespace Administration.Data.Contracts;

public interface ITerminologyDataService
{
    Task<Dictionary<string, TranslatedProperty>> GetCurrentTerminology(Guid organisationId);
    Task<Dictionary<string, TranslatedProperty>> GetTenantCurrentTerminology(Guid tenantId);
    Task<Terminology> GetTerminology(Guid organisationId);
    Task<Terminology> UpdateTerminology(Guid organisationId, Guid tenantId, Terminology terminology);
    Task UpdateSingleTerminology(Guid organisationId, string terminologyKey, string language, string terminologyValue);
    Task<string> GetSingleTerminologyValueFromLanguage(Guid organisationId, string terminologyKey, string language);
}
