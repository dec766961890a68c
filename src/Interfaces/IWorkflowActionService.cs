/*
 * Runs one activity action against a workflow instance, returning only completion.
 */
using AlveNia.Domain.Entities;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IWorkflowActionService
    {
        Task ExecuteActionAsync(WorkflowInstance workflowInstance, ActivityAction activityAction);
    }
}
