/*
 * Declares read-only access to a class type: list every row, fetch one row matching a predicate or
 * get null, or build composable queries.
 */
using AlveNia.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace AlveNia.Application.Common
{
    public interface IReadOnlyRepository<T> where T : class
    {
        Task<List<T>> GetAllAsync(); // نمایش همه رکوردها از View
        Task<T?> GetByPredicateAsync(Expression<Func<T, bool>> predicate);
        IQueryable<T> Query();
        IQueryable<T> Query(Expression<Func<T, bool>> predicate);
    }
}
