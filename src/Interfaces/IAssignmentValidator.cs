/*
 * Declares access checks that answer yes or no: whether a user is in the given org or role, and
 * whether a user may execute, assign or start an activity.
 */
using AlveNia.Domain.Entities;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IAssignmentValidator
    {
        Task<bool> IsUserInOrgOrRoleAsync(string userId, string roleId, string orgId);
        Task<bool> CheckAccessToExecuteActivityAsync(string userId, ActivityInstance activityInstance);
        Task<bool> CheckAccessToAssignActivityAsync(string userId, ActivityDefinition activityDefinition, WorkflowInstance workflowInstance);
        Task<bool> CheckAccessToStartActivityAsync(string userId, string roleId, string orgId, ActivityInstance activityInstance);
    }
}
