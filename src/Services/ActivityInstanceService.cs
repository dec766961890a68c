/*
 * Manages an activity instance's life cycle: it is created as Pending, moved to Active, then to
 * Completed or Skipped, and can have sub-process properties stored on it. Starting and completing
 * check the current status first. Completing also runs the definition's actions through the
 * activity action service and may evaluate a precondition over the workflow's variables with
 * ExpressionEvaluationService. Most methods only update the entity through the unit of work and
 * return a Response. SaveActivityInstanceProperties is the one that calls SaveChangesAsync, and
 * CreateActivityInstanceAsync returns a new entity without registering it.
 */
using AutoMapper;
using CleanArchitecture.Application.Common.Extensions;
using CleanArchitecture.Application.Common.Models;
using Microsoft.EntityFrameworkCore;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Common.ExtensionMethods;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

using static CleanArchitecture.Application.Common.Extensions.ExtensionMethod;


namespace AlveNia.Application.Services
{
    public class ActivityInstanceService(IUnitOfWork unitOfWork, IMapper mapper,
        IActivityActionService activityActionService, IAssignmentValidator assignmentValidator) : BaseService(unitOfWork, mapper), IActivityInstanceService
    {
        private IAssignmentValidator _assignmentValidator = assignmentValidator;
        IActivityActionService _activityActionService = activityActionService;

        public async Task<ActivityInstance> GetByIdAsync(int id)
        {
            return await _unitOfWork.ActivityInstances.GetByIdAsync(id);
        }

        public async Task<List<ActivityInstance>> GetByWorkflowAsync(int workflowInstanceId)
        {
            return await _unitOfWork.ActivityInstances.FindAsync(x => x.WorkflowInstanceId == workflowInstanceId);
        }

        /// <summary>
        /// Only Completed, WaitingForSubProcess, Failed and Skipped are refused, each with a
        /// reason. Every other status, Pending and Active among them, passes with a null reason.
        /// </summary>
        public (bool, string) CanExecute(ActivityInstance instance)
        {
            if (instance == null) return (false, "ActivityInstance is null");
            if (instance.StatusId == (int)ActivityStatus.Completed) return (false, "ActivityInstance is already completed");
            if (instance.StatusId == (int)ActivityStatus.WaitingForSubProcess) return (false, "ActivityInstance is 'Waiting For SubProcess' to completed");
            if (instance.StatusId == (int)ActivityStatus.Failed) return (false, "ActivityInstance has failed");
            if (instance.StatusId == (int)ActivityStatus.Skipped) return (false, "ActivityInstance has been skipped");
            return (true, null);
        }

        /// <summary>
        /// Stricter than CanExecute, since only Pending may start; the refusal text embeds the
        /// Persian caption of the current status.
        /// </summary>
        public (bool, string) CanBeStarted(ActivityInstance instance)
        {
            if (instance == null) return (false, "ActivityInstance is null");
            if (instance.StatusId != (int)ActivityStatus.Pending) return (false, "ActivityInstance is not in Pending state. current state is: " + ((ActivityStatus)instance.StatusId).GetPersianCaption());
            return (true, null);
        }

        /// <summary>
        /// Sets Active with new start timestamps, overwriting the StartedAt given at creation;
        /// SaveChangesAsync is not called here, so the caller's unit of work must save.
        /// </summary>
        public async Task<Response<bool>> StartAsync(int activityInstanceId)
        {
            var instance = await GetByIdAsync(activityInstanceId);
            if (instance is null) return new Response<bool>(false, new List<string> { "ActivityInstance not found" });

            var (canExecute, reason) = CanBeStarted(instance);

            if (!canExecute)
            {
                return new Response<bool>(false, new() { reason ?? "Activity cannot be started" });
            }

            instance.StatusId = (int)ActivityStatus.Active;
            instance.StartedAt = DateTime.Now;
            instance.StartedAtFa = DateTime.Now.ToPersianDateTime();

            _unitOfWork.ActivityInstances.Update(instance);

            return new Response<bool>(true);
        }
        /// <summary>
        /// Works in order: run the actions matching actionName, check CompletePreCondition, then
        /// mark Completed. Because actions run first, a failed precondition leaves their effects
        /// while the instance stays Active. Each action's output is appended with a newline and
        /// returned in the CompleteResult.
        /// </summary>
        public async Task<Response<CompleteResult>> CompleteAsync(ActivityInstance activityInstance, WorkflowInstance workflowInstance, ActivityDefinition activityDefinition, string actionName)
        {
            var ExecuteActionScriptResult = "";


            if (activityInstance.StatusId != (int)ActivityStatus.Active)
                return new Response<CompleteResult>(new CompleteResult(false, ExecuteActionScriptResult), new() { "ActivityInstance is not active" });

            if (activityDefinition.Actions != null && activityDefinition.Actions.Count > 0)
                foreach (var action in activityDefinition.Actions.Where(x => x.ActionName == (actionName == "" ? null : actionName)))
                {
                    try
                    {
                        ExecuteActionScriptResult += (await _activityActionService.ExecuteActionAsync(workflowInstance, action)) + "\n";

                    }
                    catch (Exception ex)
                    {
                        // Only the Ignore policy swallows a failure; any other rethrows, leaving
                        // the instance Active and dropping collected outputs.
                        if (action.FailurePolicy == ActionFailurePolicy.Ignore)
                        {
                            // Do nothing — continue normally
                        }
                        else throw;
                    }
                }

            // The precondition applies only to the three listed action names or a null or empty
            // actionName; other actions complete without it.
            if (!string.IsNullOrEmpty(activityDefinition.CompletePreCondition) && (actionName is "تایید" or "تاييد" or "ارسال" || (actionName ?? "") == ""))
            {
                var (result, errorMsg) = ExpressionEvaluationService.EvaluateCondition(activityDefinition.CompletePreCondition,
                new List<KeyValuePair<string, object>>(workflowInstance.WorkflowInstanceVariableValues.VariableValues.Concat(workflowInstance.WorkflowInstanceVariableValues.InputValues)).ToDictionary());

                // Null means the expression could not be evaluated and is thrown; false returns a
                // failed Response with the definition's configured message.
                if (result is null) throw new Exception(errorMsg);
                else if (result is false)
                {
                    return
                        new Response<CompleteResult>(new CompleteResult(false, ExecuteActionScriptResult), new() { activityDefinition.CompletePreConditionErrorMessage });
                }
            }

            activityInstance.StatusId = (int)ActivityStatus.Completed;

            activityInstance.CompletedAt = DateTime.Now;
            activityInstance.CompletedAtFa = DateTime.Now.ToPersianDateTime();

            _unitOfWork.ActivityInstances.Update(activityInstance);
            return new Response<CompleteResult>(new CompleteResult(false, ExecuteActionScriptResult), true);
        }

        /// <summary>
        /// No status check is made, so any status, Completed included, becomes Skipped, with
        /// CompletedAt marking the skip; saving is left to the caller.
        /// </summary>
        public async Task<Response<bool>> SkipAsync(int activityInstanceId)
        {
            var instance = await GetByIdAsync(activityInstanceId);
            if (instance is null) return new Response<bool>(false, new List<string> { "ActivityInstance not found" });

            instance.StatusId = (int)ActivityStatus.Skipped;
            instance.CompletedAt = DateTime.Now;
            instance.CompletedAtFa = DateTime.Now.ToPersianDateTime();

            _unitOfWork.ActivityInstances.Update(instance);

            return new Response<bool>(true);
        }

        /// <summary>
        /// Builds a Pending instance in memory and returns it without adding it to the unit of
        /// work.
        /// </summary>
        public async Task<ActivityInstance> CreateActivityInstanceAsync(WorkflowInstance workflowInstance, ActivityDefinition activityDefinition, string? userIdsToAssign = null
            , DateTime? startedAt = null)
        {
            string? userIds = null;
            string? roleIds = null;
            string? orgIds = null;

            // An explicit list overrides the definition entirely: "5,7" yields AssignedToUserId
            // "5,7" with role and organisation left null.
            if (!string.IsNullOrWhiteSpace(userIdsToAssign))
            {
                userIds = userIdsToAssign;
            }
            else
            {
                if (activityDefinition.AssignedToUserId != null)
                {
                    var vars = new List<KeyValuePair<string, object>>(workflowInstance.WorkflowInstanceVariableValues.InputValues.Concat(workflowInstance.WorkflowInstanceVariableValues.VariableValues.Concat(workflowInstance.WorkflowInstanceVariableValues.OutputValues)));
                    userIds = await activityDefinition.AssignedToUserId?.EvaluateAsync(new() { Vars = vars.ToDictionary() });
                }

                roleIds = activityDefinition.AssignedToRoleId;
                orgIds = activityDefinition.AssignedToOrgId;
            }

            var activityInstance = new ActivityInstance
            {
                Id = 0,
                WorkflowInstance = workflowInstance,
                WorkflowInstanceId = workflowInstance.Id,
                ActivityDefinitionId = activityDefinition.Id,
                CreatedAt = DateTime.Now,
                CreatedAtFa = DateTime.Now.ToPersianDateTime(),
                StatusId = (int)ActivityStatus.Pending,
                StartedAt = startedAt == null ? DateTime.Now : startedAt,
                StartedAtFa = (startedAt == null ? DateTime.Now : startedAt)?.ToPersianDateTime(),
                AssignedToUserId = userIds,
                AssignedToRoleId = roleIds,
                AssignedToOrgId = orgIds
            };
            return activityInstance;
        }

        /// <summary>
        /// Picks the newest instance (highest Id) for this workflow and definition, replaces its
        /// whole Properties dictionary and saves at once.
        /// </summary>
        public async Task<Response<bool>> SaveActivityInstanceProperties(int workflowInstanceId, Guid activityDefinitionId, string jsonVaribleProperties)
        {
            ActivityInstance? activityInstance = await _unitOfWork.ActivityInstances.Query().Where(r => r.WorkflowInstanceId == workflowInstanceId && r.ActivityDefinitionId == activityDefinitionId)
                .OrderByDescending(r => r.Id).FirstOrDefaultAsync();

            if (activityInstance == null)
                return new Response<bool>(false, new() { "ActivityInstance not found" });

            // The JSON is wrapped under one sub_process_properties key, so {"a":1} gives a
            // dictionary whose single value is the JsonElement for {"a":1}; malformed JSON throws
            // before saving.
            activityInstance.Properties = JsonSerializer.Deserialize<Dictionary<string, object>>("{" +
                    "  \"sub_process_properties\":" + jsonVaribleProperties + "}");

            _unitOfWork.ActivityInstances.Update(activityInstance);
            await _unitOfWork.SaveChangesAsync();

            return new Response<bool>(true);
        }
    }
}
