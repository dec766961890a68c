/*
 * Declares the lifecycle of one activity instance: checks that return an allowed flag with a
 * message, start, complete and skip operations wrapped in Response, lookups, creation, and saving
 * of property JSON.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IActivityInstanceService
    {

        (bool Allowed, string Message) CanExecute(ActivityInstance instance);
        (bool Allowed, string Message) CanBeStarted(ActivityInstance instance);

        Task<Response<bool>> StartAsync(int activityInstanceId);
        /// <summary>
        /// Completing takes the already loaded activity instance, workflow instance and definition
        /// plus the chosen action name, and reports completion together with the action script's
        /// result text.
        /// </summary>
        Task<Response<AlveNia.Application.Dtos.ActivityInstanceComment.CompleteResult>> CompleteAsync(ActivityInstance activityInstance, WorkflowInstance workflowInstance, ActivityDefinition activityDefinition, string actionName);
        Task<Response<bool>> SkipAsync(int activityInstanceId);

        Task<ActivityInstance?> GetByIdAsync(int id);
        Task<List<ActivityInstance>> GetByWorkflowAsync(int workflowInstanceId);
        Task<ActivityInstance> CreateActivityInstanceAsync(WorkflowInstance workflowInstance, ActivityDefinition activityDefinition, string? userIdsToAssign = null, DateTime? startedAt = null);
        Task<Response<bool>> SaveActivityInstanceProperties(int workflowInstanceId, Guid activityDefinitionId, string jsonVaribleProperties);
    }
}
