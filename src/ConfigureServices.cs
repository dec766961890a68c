/*
 * Registers the application-layer services as scoped, so one instance of each is shared within a
 * dependency-injection scope, and adds AutoMapper with the profiles found in the assembly that
 * holds MappingProfile. The method returns the same collection so further registrations can be
 * chained.
 */
using Microsoft.Extensions.DependencyInjection;
using AlveNia.Application.Interfaces;
using AlveNia.Application.Services;
using Microsoft.Extensions.DependencyInjection.Extensions;
using AlveNia.Application.Common.Mappings;

namespace AlveNia.Application;

public static class ConfigureServices
{
    public static IServiceCollection AddDallavanApplicationServices(this IServiceCollection services)
    {

       
        services.AddScoped<IWorkflowDefinitionService, WorkflowDefinitionService>();
        services.AddScoped<IActivityInstanceService, ActivityInstanceService>();
        services.AddScoped<IExecutionLogService, ExecutionLogService>();
        services.AddScoped<IWorkflowInstanceService, WorkflowInstanceService>();
        services.AddScoped<IWorkflowRuntime, WorkflowRuntime>();
        services.AddScoped<ITimerTransitionInstanceService, TimerTransitionInstanceService>();
        services.AddScoped<IActivityInstanceCommentService, ActivityInstanceCommentService>();
        services.AddScoped<IActivityActionService, ActivityActionService>();
        // TryAddScoped adds this validator only when no IAssignmentValidator is registered yet, so
        // a registration made earlier in startup takes precedence; the AddScoped lines add theirs
        // unconditionally.
        services.TryAddScoped<IAssignmentValidator, DefaultAssignmentValidator>();
        services.AddScoped<IWorkflowActionService, WorkflowActionService>();
        services.AddScoped<IDocumentService, DocumentService>();
        services.AddAutoMapper(typeof(MappingProfile));
        return services;
    }
}
