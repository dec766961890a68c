/*
 * Contract for running one activity action against a workflow instance and returning its result as
 * text.
 */
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Interfaces;

public interface IActivityActionService
{
    Task<string> ExecuteActionAsync(WorkflowInstance workflowInstance, ActivityAction activityAction);
}
