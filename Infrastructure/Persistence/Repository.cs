/*
 * Generic repositories over the scoped ApplicationDbContext. Entities come back tracked, so
 * changes to them are written by the next SaveChangesAsync. Query and Query(predicate) return
 * composable IQueryables for callers such as RepositoryExtensions to extend before running.
 */
using System.Linq.Expressions;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using Microsoft.EntityFrameworkCore;

namespace AlveNia.Infrastructure.Persistence;

/// <summary>
/// A repository over one DbSet. Look-ups return tracked entities; Update and Remove only mark them
/// until SaveChangesAsync.
/// </summary>
public class Repository<TEntity>(ApplicationDbContext context) : IRepository<TEntity> where TEntity : class
{
    private readonly DbSet<TEntity> _set = context.Set<TEntity>();

    /// <summary>
    /// FindAsync checks tracked entities before the database. It returns null when no row matches,
    /// whatever the return type says, and throws if the entity's key is not an int.
    /// </summary>
    public async Task<TEntity> GetByIdAsync(int id) => (await _set.FindAsync(id))!;

    public async Task<TEntity> GetByIdAsync(Guid id) => (await _set.FindAsync(id))!;

    public Task<TEntity?> GetByIdWithIncludeAsync<TKey>(TKey key, Expression<Func<TEntity, TKey>> keySelector,
        Func<IQueryable<TEntity>, IQueryable<TEntity>>? include = null)
    {
        // Builds key == value from the selector, e.g. x => x.Id with key 5 becomes x => x.Id == 5,
        // which EF translates to SQL.
        var predicate = Expression.Lambda<Func<TEntity, bool>>(
            Expression.Equal(keySelector.Body, Expression.Constant(key, typeof(TKey))), keySelector.Parameters);
        // Includes are applied before FirstOrDefaultAsync so the related rows load with the match.
        return (include == null ? _set : include(_set)).FirstOrDefaultAsync(predicate);
    }

    public Task<List<TEntity>> GetAllAsync() => _set.ToListAsync();

    public Task<List<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate) => _set.Where(predicate).ToListAsync();

    public Task<List<TEntity>> FindWithIncludeAsync(Expression<Func<TEntity, bool>> predicate,
        params Expression<Func<TEntity, object>>[] includes)
    {
        // Every include is applied in order, then the filter, as one query.
        return includes.Aggregate(_set.AsQueryable(), (query, include) => query.Include(include)).Where(predicate).ToListAsync();
    }

    public IQueryable<TEntity> Query() => _set;

    public IQueryable<TEntity> Query(Expression<Func<TEntity, bool>> predicate) => _set.Where(predicate);

    /// <summary>
    /// The SQL must return all columns of the entity; arguments fill {0}-style placeholders.
    /// </summary>
    public Task<List<TEntity>> GetByRawSqlAsync(string sql, params object[] parameters) => _set.FromSqlRaw(sql, parameters).ToListAsync();

    public Task<List<TEntity>> GetByRawSqlAsync(FormattableString sql) => _set.FromSqlInterpolated(sql).ToListAsync();

    /// <summary>
    /// Only tracks the entity as Added; the INSERT runs at SaveChangesAsync.
    /// </summary>
    public async Task AddAsync(TEntity entity) => await _set.AddAsync(entity);

    public Task AddRangeAsync(IEnumerable<TEntity> entities) => _set.AddRangeAsync(entities);

    /// <summary>
    /// Marks the entity and its reachable graph as Modified, or as Added where a generated key is
    /// unset.
    /// </summary>
    public void Update(TEntity entity) => _set.Update(entity);

    public void Remove(TEntity entity) => _set.Remove(entity);
}

/// <summary>
/// Read-only access to a keyless view.
/// </summary>
public class ReadOnlyRepository<T>(ApplicationDbContext context) : IReadOnlyRepository<T> where T : class
{
    /// <summary>
    /// Keyless view types are never tracked, so rows read here cannot be saved.
    /// </summary>
    private readonly DbSet<T> _set = context.Set<T>();

    public Task<List<T>> GetAllAsync() => _set.ToListAsync();

    public Task<T?> GetByPredicateAsync(Expression<Func<T, bool>> predicate) => _set.FirstOrDefaultAsync(predicate);

    public IQueryable<T> Query() => _set;

    public IQueryable<T> Query(Expression<Func<T, bool>> predicate) => _set.Where(predicate);
}
