/*
 * Role permissions are single-bit flags that combine with bitwise OR; None (0) means no
 * permission.
 */
namespace Administration.Data.Models.Structure;

[Flags]
public enum RolePermission
{
    None = 0,
    Administration = 1 << 0,
    Student = 1 << 1,

    EpadViewAsSelf = 1 << 2,
    EpadViewAsOther = 1 << 3,

    SelfReports = 1 << 4,
    GroupReports = 1 << 5,
    OrganisationReports = 1 << 6,
}
