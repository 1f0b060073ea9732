// Stand-in for the maker's package Synemex.Security.Core, which no registry serves.
// Only the types that this library names are here.
namespace Synemex.Security.Core;

/// <summary>
/// The functional areas a tenant may use. This library only passes it on.
/// </summary>
public class FunctionalAreaPermissions
{
}
