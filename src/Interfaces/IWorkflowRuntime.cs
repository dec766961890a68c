/*
 * Declares the runtime entry points that move workflows forward: starting an instance, executing,
 * starting, skipping or referring activities, listing an activity's available actions with or
 * without forms, and mapping a pkf value to instance data.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Dtos.WorkflowRuntime;
using AlveNia.Domain.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IWorkflowRuntime
    {
        Task<Response<int>> StartWorkflowInstanceAsync(StartWorkflowInstanceRequestDto dto);
        Task<Response<bool>> ExecuteActivityAsync(ExecuteActivityRequestDto requestDto);
        /// <summary>
        /// Takes fkfActivityInstance and an action name instead of a request DTO.
        /// </summary>
        Task<Response<bool>> ExecuteActivityForNextActivityAsync(int fkfActivityInstance, string actionName);
        Task<Response<bool>> StartActivityAsync(StartActivityRequestDto requestDto);
        /// <summary>
        /// Skipping is keyed by timer transition instance Id, not activity instance Id.
        /// </summary>
        Task<Response<bool>> SkipExpiredActivityAsync(int timerTransitionInstanceId);
        Task<Response<bool>> ReferActivityAsync(ReferActivityRequestDto requestDto);
        Task<Response<List<string>>> GetAvailableActionsAsync(int activityInstanceId);
        Task<Response<List<ActivityActionForm>>> GetAvailableActionsWithFormAsync(int activityInstanceId);
        Task<WorkflowInstanceDataByPkfResultDto> getWorkflowInstanceDataByPkf(string pkfPropertyName, int workflowDefinitionId, int pkf);

    }
}
