/*
 * Pairs a database provider kind with its connection string and data file path; only the Sqlite
 * kind counts as demo.
 */
namespace SistemaPesaje.Application.Models;

public sealed class DatabaseProviderSelection
{
    public DatabaseProviderKind Provider { get; set; }
    public string ConnectionString { get; set; } = "";
    public string DataFilePath { get; set; } = "";

    public bool IsDemo => Provider == DatabaseProviderKind.Sqlite;
}
