using AlveNia.Domain.Entities;

namespace AlveNia.Application.Interfaces;

public interface IActivityActionService
{
    Task<string> ExecuteActionAsync(WorkflowInstance workflowInstance, ActivityAction activityAction);
}
