/*
 * Row-count guard that the repositories call before inserting. It counts every row in the named
 * table and throws InvalidOperationException with LimitMessage once the count reaches MaxRecords.
 */
using System;
using System.Threading.Tasks;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SistemaPesaje.Data.Sqlite.Repositories
{
    internal static class SqliteDemoLimits
    {
        public const int MaxRecords = 50;
        public const string LimitMessage = "Has superado el limite en modo demo, contacta a ventas para solicitar una cotizacion.";

        public static async Task EnsureCanInsertAsync(SqliteConnection cn, string tableName, SqliteTransaction? tx = null)
        {
            // Doubling any double quote keeps the name a single quoted identifier; null becomes
            // "".
            var quotedTable = "\"" + (tableName ?? "").Replace("\"", "\"\"") + "\"";
            var total = await cn.ExecuteScalarAsync<int>($"SELECT COUNT(*) FROM {quotedTable};", transaction: tx);
            // With 49 rows the insert goes ahead; with 50 it is refused.
            if (total >= MaxRecords)
                throw new InvalidOperationException(LimitMessage);
        }
    }
}
