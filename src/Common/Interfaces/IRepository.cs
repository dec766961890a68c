/*
 * Declares generic data access for one entity type: lookups by int or Guid key, predicate searches
 * with optional eager loading, composable queries, raw SQL reads, and staging of adds, updates and
 * removals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlveNia.Application.Common.Interfaces
{
    public interface IRepository<TEntity> where TEntity : class
    {
        Task<TEntity> GetByIdAsync(int id);
        Task<TEntity> GetByIdAsync(Guid id);
        /// <summary>
        /// Looks up one entity whose selected key equals the given key; the optional include
        /// delegate receives the query so related data can be added, and the result can be null.
        /// </summary>
        Task<TEntity?> GetByIdWithIncludeAsync<TKey>(
            TKey key,
            Expression<Func<TEntity, TKey>> keySelector,
          Func<IQueryable<TEntity>, IQueryable<TEntity>>? include = null);
        Task<List<TEntity>> GetAllAsync();
        Task<List<TEntity>> FindAsync(Expression<Func<TEntity, bool>> predicate);
        Task<List<TEntity>> FindWithIncludeAsync(
            Expression<Func<TEntity, bool>> predicate,
            params Expression<Func<TEntity, object>>[] includes);
        IQueryable<TEntity> Query();
        IQueryable<TEntity> Query(Expression<Func<TEntity, bool>> predicate);   
        Task<List<TEntity>> GetByRawSqlAsync(string sql, params object[] parameters);
        Task<List<TEntity>> GetByRawSqlAsync(FormattableString sql);
        Task AddAsync(TEntity entity);
        Task AddRangeAsync(IEnumerable<TEntity> entities);
        void Update(TEntity entity);
        void Remove(TEntity entity);

    }
}
