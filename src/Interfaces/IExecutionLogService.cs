/*
 * Builds ExecutionLog records for workflow events: workflow start and end, activity start,
 * referral, and state changes through a transition. Each method is synchronous and returns the
 * record it builds. Referral and state-change entries also take a message.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Interfaces
{
    public interface IExecutionLogService
    {
        ExecutionLog CreateStartWorkflowLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId);
        ExecutionLog CreateEndWorkflowLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId);
        ExecutionLog CreateActivityChangeStateInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, Transition transition, string userId, string message);
        ExecutionLog CreateReferActivityLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId, string message);
        ExecutionLog CreateStartActivityLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId);

    }
}
