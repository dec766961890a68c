/*
 * Runs a code string asynchronously with named variables and returns its result as an object.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IScriptRunner
    {
        public Task<object> RunAsync(string code, Dictionary<string, object> variables);
    }
}
