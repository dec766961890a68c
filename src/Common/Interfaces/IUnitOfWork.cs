/*
 * Groups one repository per workflow-related entity behind a single object that also controls
 * transactions and saving, with the activity definition view exposed read-only. The members pair a
 * begin, commit, rollback and save set with a separate distributed set of the same four, so
 * callers pick which kind of transaction wraps their work before saving.
 */
using AlveNia.Application.Common;
using AlveNia.Domain.Entities;
using System.Threading.Tasks;

namespace AlveNia.Application.Common.Interfaces
{
    public interface IUnitOfWork
    {
        IRepository<RealTimeNotificationMessage> RealTimeNotificationMessages { get;  }
        IRepository<WorkflowDefinition> WorkflowDefinitions { get; }
        IRepository<WorkflowInstance> WorkflowInstances { get; }
        IRepository<ActivityInstance> ActivityInstances { get; }
        IRepository<ExecutionLog> ExecutionLogs { get; }
        IRepository<TimerTransitionInstance> TimerTransitionInstances { get; }
        IRepository<ActivityInstanceComment> ActivityInstanceComments { get; }
        IReadOnlyRepository<VActivityDefinition> VActivityDefinitions { get; }
        IRepository<AttachFile> AttachFiles { get; }
        IRepository<EnumValue> EnumValues { get; }
        Task BeginTransactionAsync();
        Task CommitAsync();
        Task RollbackAsync();
        Task SaveChangesAsync();

        Task BeginDistributedTransactionAsync();
        Task CommitDistributedAsync();
        Task RollbackDistributedAsync();
        Task SaveChangesDistributedAsync();
    }
}
