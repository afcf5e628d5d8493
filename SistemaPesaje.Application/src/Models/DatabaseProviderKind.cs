/*
 * Lists the two database providers that a value of this type can select.
 */
namespace SistemaPesaje.Application.Models;

public enum DatabaseProviderKind
{
    SqlServer,
    Sqlite
}
