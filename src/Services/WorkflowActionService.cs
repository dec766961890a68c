/*
 * Runs a C# script attached to an activity action against a workflow instance's variables and
 * writes the script's changes back. The instance's inputs, variables and outputs are merged into a
 * WorkflowContext, which serves as the script's globals together with a scoped service provider.
 * The assemblies named by the action are loaded as references from the application directory.
 * After evaluation, changed values are copied into the instance and serialized with
 * SaveVariablesToJson.
 */
using AutoMapper;
using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;
using Microsoft.Extensions.DependencyInjection;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.WorkflowDefinition;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using System.Text.Json;
using CleanArchitecture.Application.Common.Models;

namespace AlveNia.Application.Services;
public class WorkflowActionService : BaseService, IWorkflowActionService
{
    private IServiceProvider _serviceProvider;
    private IWorkflowInstanceService _workflowInstanceService;

    public WorkflowActionService(IUnitOfWork unitOfWork, IMapper mapper, IServiceProvider serviceProvider, IWorkflowInstanceService workflowInstanceService) : base(unitOfWork, mapper)
    {
        _serviceProvider = serviceProvider;
        _workflowInstanceService = workflowInstanceService;
    }

    public async Task ExecuteActionAsync(WorkflowInstance workflowInstance, ActivityAction activityAction)
    {
        try
        {
            var startupPath = AppContext.BaseDirectory;

            var context = new WorkflowContext
            {
                Vars = workflowInstance.WorkflowInstanceVariableValues.InputValues
                    .Concat(workflowInstance.WorkflowInstanceVariableValues.VariableValues)
                    .Concat(workflowInstance.WorkflowInstanceVariableValues.OutputValues)
                    .ToDictionary()
            };

            // The scope is disposed when the method returns, so services that the script resolves
            // through context.Services are usable only while it is being evaluated.
            using var scope = _serviceProvider.CreateScope();
            context.Services = scope.ServiceProvider;

            // Each file name is joined to the application's base directory, so the listed
            // assemblies must sit beside the running application.
            var dllPaths = activityAction.ScriptDllFileNames
                .Select(fileName => Path.Combine(startupPath, fileName));

            var references = dllPaths
                .Select(path => Microsoft.CodeAnalysis.MetadataReference.CreateFromFile(path))
                .ToList();

            var options = ScriptOptions.Default
                .AddReferences(references);
            var result = await CSharpScript.EvaluateAsync(activityAction.CodeScript, options, globals: context);

            //update variable and vars values
            foreach( var x in context.Vars)
            {
                // Only keys already present in VariableValues or OutputValues are written back, so
                // edits to input values and any keys the script adds are dropped; for example, if
                // Vars holds a = 1 from VariableValues and the script sets a to 2 and adds b, only
                // a = 2 is stored.
                if (workflowInstance.WorkflowInstanceVariableValues.VariableValues.ContainsKey(x.Key))
                {
                    workflowInstance.WorkflowInstanceVariableValues.VariableValues[x.Key] = x.Value;

                }
                if (workflowInstance.WorkflowInstanceVariableValues.OutputValues.ContainsKey(x.Key))
                {
                    workflowInstance.WorkflowInstanceVariableValues.OutputValues[x.Key] = x.Value;

                }
            }
            workflowInstance.SaveVariablesToJson();
        }
        catch (Exception ex)
        {
            // When the caught exception wraps another one, the inner exception is thrown in its
            // place, so that inner one is what reaches the caller.
            if (ex.InnerException != null)
                throw ex.InnerException;
            else
                throw;
        }
    }
}
