/*
 * Manages timer transitions for activity instances: creating them from a definition, instance and
 * activity, cancelling those of one activity instance, and listing pending or expired timers.
 * Create and cancel return entities; the lists return response DTOs.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Dtos.TimerTransition;
using AlveNia.Domain.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface ITimerTransitionInstanceService
    {
        Task<Response<List<TimerTransitionInstance>>> CreateAsync(WorkflowDefinition workflowDefinition, WorkflowInstance workflowInstance, ActivityInstance activityInstance);
        Task<Response<List<TimerTransitionInstance>>> CancelAsync(int activityInstanceId);
        Task<Response<List<TimerTransitionResponseDto>>> GetPendingTimersAsync();
        Task<Response<List<TimerTransitionResponseDto>> > GetExpiredTimersAsync();
    }
}
