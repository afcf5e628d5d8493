/*
 * Hands out new, unopened SqlConnection objects built from one stored connection string, so each
 * caller opens and disposes its own.
 */
using Microsoft.Data.SqlClient;

namespace SistemaPesaje.Data.Sql;

public sealed class DbConnectionFactory
{
    private readonly string _connectionString;

    public DbConnectionFactory(string connectionString)
    {
        _connectionString = connectionString;
    }

    public SqlConnection Create()
    {
        return new SqlConnection(_connectionString);
    }
}
