/*
 * Runs raw SQL on the shared context, without tracking or repositories.
 */
using AlveNia.Application.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AlveNia.Infrastructure.Persistence;

/// <summary>
/// Runs SQL text as given, reading its rows into T.
/// </summary>
public class QueryRunnerService<T>(ApplicationDbContext context) : IQueryRunnerService<T>
{
    /// <summary>
    /// Columns map to T's properties by name; arguments bind to {0}-style placeholders or are
    /// passed as DbParameters.
    /// </summary>
    public Task<List<T>> RunQueryToList(string query, params object[] parameters) =>
        context.Database.SqlQueryRaw<T>(query, parameters).ToListAsync();

    /// <summary>
    /// With no rows this returns default(T): null for classes, 0 for int.
    /// </summary>
    public async Task<T> RunQueryFirst(string query, params object[] parameters) =>
        (await RunQueryToList(query, parameters)).FirstOrDefault()!;

    /// <summary>
    /// Returns the number of rows affected.
    /// </summary>
    public Task<int> ExecuteQuery(string query, params object[] parameters) =>
        context.Database.ExecuteSqlRawAsync(query, parameters);
}
