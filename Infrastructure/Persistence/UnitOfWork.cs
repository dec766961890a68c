/*
 * Gathers a repository for each table and the view over one scoped context, so a single
 * SaveChangesAsync writes changes made through any of them. Local transactions run through the
 * context: BeginTransactionAsync, then SaveChangesAsync, then CommitAsync or RollbackAsync.
 * Distributed ones use an ambient TransactionScope held in a field:
 * BeginDistributedTransactionAsync, then SaveChangesDistributedAsync, then CommitDistributedAsync
 * or RollbackDistributedAsync. Both paths end by clearing their transaction.
 */
using System.Transactions;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Domain.Entities;

namespace AlveNia.Infrastructure.Persistence;

/// <summary>
/// All repositories over one DbContext. Local transactions go through the context; the
/// distributed set through a TransactionScope.
/// </summary>
public class UnitOfWork(ApplicationDbContext context) : IUnitOfWork
{
    /// <summary>
    /// The open ambient scope between BeginDistributedTransactionAsync and its commit or rollback;
    /// null otherwise.
    /// </summary>
    private TransactionScope? _scope;

    public IRepository<RealTimeNotificationMessage> RealTimeNotificationMessages { get; } = new Repository<RealTimeNotificationMessage>(context);
    public IRepository<WorkflowDefinition> WorkflowDefinitions { get; } = new Repository<WorkflowDefinition>(context);
    public IRepository<WorkflowInstance> WorkflowInstances { get; } = new Repository<WorkflowInstance>(context);
    public IRepository<ActivityInstance> ActivityInstances { get; } = new Repository<ActivityInstance>(context);
    public IRepository<ExecutionLog> ExecutionLogs { get; } = new Repository<ExecutionLog>(context);
    public IRepository<TimerTransitionInstance> TimerTransitionInstances { get; } = new Repository<TimerTransitionInstance>(context);
    public IRepository<ActivityInstanceComment> ActivityInstanceComments { get; } = new Repository<ActivityInstanceComment>(context);
    public IReadOnlyRepository<VActivityDefinition> VActivityDefinitions { get; } = new ReadOnlyRepository<VActivityDefinition>(context);
    public IRepository<AttachFile> AttachFiles { get; } = new Repository<AttachFile>(context);
    public IRepository<EnumValue> EnumValues { get; } = new Repository<EnumValue>(context);

    public Task BeginTransactionAsync() => context.Database.BeginTransactionAsync();

    /// <summary>
    /// EF throws InvalidOperationException when no transaction was begun on this context.
    /// </summary>
    public Task CommitAsync() => context.Database.CommitTransactionAsync();

    public Task RollbackAsync() => context.Database.RollbackTransactionAsync();

    public Task SaveChangesAsync() => context.SaveChangesAsync();

    public Task BeginDistributedTransactionAsync()
    {
        // Enabled lets the ambient transaction flow across awaits; without it, using the scope
        // after an await fails.
        _scope = new TransactionScope(TransactionScopeAsyncFlowOption.Enabled);
        return Task.CompletedTask;
    }

    public Task CommitDistributedAsync()
    {
        // Complete only marks the scope to commit; the commit happens on the Dispose that follows,
        // and disposing without Complete rolls back.
        _scope?.Complete();
        return RollbackDistributedAsync();
    }

    public Task RollbackDistributedAsync()
    {
        // With no open scope both distributed calls do nothing.
        _scope?.Dispose();
        _scope = null;
        return Task.CompletedTask;
    }

    public Task SaveChangesDistributedAsync() => context.SaveChangesAsync();
}
