/*
 * Runs query text with parameters, returning rows of T as a list or the first one, or an int from
 * a command.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IQueryRunnerService<T>
    {
        Task<List<T>> RunQueryToList(string query, params object[] parameters);
        Task<T> RunQueryFirst(string query, params object[] parameters);
        Task<int> ExecuteQuery(string query, params object[] parameters);
    }
}
