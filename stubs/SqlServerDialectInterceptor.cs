// Stand-in for SQL Server: the given SQL is T-SQL, and SQL Server cannot run here, so this EF Core
// interceptor rewrites the two T-SQL forms that SQL uses into SQLite's before a reader runs:
// "select top N ..." becomes "select ... limit N", and JSON_VALUE( becomes json_extract(. Where
// JSON_VALUE(...) is compared with a number, SQL Server converts its text to a number first, so the
// rewrite is CAST(json_extract(...) AS NUMERIC) and a JSON string "42" matches 42 as there.
using System.Data.Common;
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace AlveNia.Stubs;

public class SqlServerDialectInterceptor : DbCommandInterceptor
{
    private static readonly Regex SelectTop = new(@"^\s*select\s+top\s+(\d+)\s+(.*)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    private static readonly Regex JsonValue = new(@"\bJSON_VALUE\(", RegexOptions.IgnoreCase);
    private static readonly Regex JsonValueNumber = new(@"\bJSON_VALUE\(([^()]*)\)(\s*=\s*-?\d)", RegexOptions.IgnoreCase);

    public override InterceptionResult<DbDataReader> ReaderExecuting(DbCommand command, CommandEventData eventData,
        InterceptionResult<DbDataReader> result)
    {
        Rewrite(command);
        return result;
    }

    public override ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command,
        CommandEventData eventData, InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
    {
        Rewrite(command);
        return ValueTask.FromResult(result);
    }

    private static void Rewrite(DbCommand command)
    {
        var sql = JsonValueNumber.Replace(command.CommandText, "CAST(json_extract($1) AS NUMERIC)$2");
        sql = JsonValue.Replace(sql, "json_extract(");
        var top = SelectTop.Match(sql);
        command.CommandText = top.Success ? $"select {top.Groups[2].Value} limit {top.Groups[1].Value}" : sql;
    }
}
