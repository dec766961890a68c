/*
 * Runs an activity action's C# script with Roslyn scripting against a workflow instance's values
 * and writes the changed values back. Input, variable and output values are merged into one
 * dictionary on a WorkflowContext, which the script receives as its globals together with a fresh
 * service scope. After the script finishes, entries whose keys already exist among the variables
 * or outputs are stored both on the in-memory instance and through IWorkflowInstanceService. The
 * script's result is returned as a string.
 */
using AutoMapper;
using CleanArchitecture.Application.Common.Models;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Common;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using System.Threading.Tasks;
using System.Transactions;

namespace AlveNia.Application.Services;

public class ActivityActionService : BaseService, IActivityActionService
{
    private IServiceProvider _serviceProvider;
    private IWorkflowInstanceService _workflowInstanceService;
    public ActivityActionService(IUnitOfWork unitOfWork, IMapper mapper, IServiceProvider serviceProvider , IWorkflowInstanceService workflowInstanceService) : base(unitOfWork, mapper)
    {
        _serviceProvider = serviceProvider;
        _workflowInstanceService = workflowInstanceService;

    }

    public async Task<string> ExecuteActionAsync(WorkflowInstance workflowInstance , ActivityAction activityAction)
    {

        try
        {


            string startupPath = AppContext.BaseDirectory;

            var context = new WorkflowContext();
            // ToDictionary throws if a key appears in more than one of the three collections, so
            // their names must be distinct; an input and an output both named Amount stop the
            // action before the script runs.
            context.Vars = workflowInstance.WorkflowInstanceVariableValues.InputValues
                .Concat(workflowInstance.WorkflowInstanceVariableValues.VariableValues)
                .Concat(workflowInstance.WorkflowInstanceVariableValues.OutputValues).ToDictionary(x => x.Key, x => x.Value);

            // The scope is disposed when the method returns, so services the script resolves from
            // context.Services live only for the script's run.
            using var scope = _serviceProvider.CreateScope();
            context.Services = scope.ServiceProvider;

  
            // Each listed DLL name is resolved against the application's base directory and loaded
            // as a metadata reference; an empty list leaves ScriptOptions.Default unchanged.
            var dllPaths = activityAction.ScriptDllFileNames.Select(fileName => Path.Combine(startupPath, fileName));



            var references = dllPaths.Select(path => MetadataReference.CreateFromFile(path));

            var options = ScriptOptions.Default
                            .AddReferences(references);



            // Passing the context as globals lets the script read and assign Vars and Services
            // directly; its final expression becomes result.
            var result = await CSharpScript.EvaluateAsync(
                activityAction.CodeScript,
                options,
                context
            );

            // Only keys already present in VariableValues or OutputValues are written back; input
            // keys and keys the script adds are dropped, and a key present in both collections is
            // saved to both. Each save is a separate awaited call with the trailing flag set to
            // true.
            foreach (var x in context.Vars)
            {
                if (workflowInstance.WorkflowInstanceVariableValues.VariableValues.ContainsKey(x.Key))
                {
                    workflowInstance.WorkflowInstanceVariableValues.VariableValues[x.Key] = x.Value;
                    await _workflowInstanceService.SetVariableAsync(workflowInstance.Id, x.Key, x.Value, true);
                }
                if (workflowInstance.WorkflowInstanceVariableValues.OutputValues.ContainsKey(x.Key))
                {
                    workflowInstance.WorkflowInstanceVariableValues.OutputValues[x.Key] = x.Value;
                    await _workflowInstanceService.SetOutputVariableAsync(workflowInstance.Id, x.Key, x.Value, true);

                }
            }

            // A null result, or a script with no final value, yields an empty string.
            if (result != null)
                return result.ToString();
            return "";
        }
        catch (Exception e)
        {
            // An exception that wraps another is replaced by its inner exception so the caller
            // sees the underlying error; any other exception is rethrown unchanged.
            if (e.InnerException != null)
                throw e.InnerException;

            throw;
        }
    }
}
