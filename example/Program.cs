// The library's example: one purchase approval from definition to a completed instance.
using AlveNia.Application;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Application.Dtos.WorkflowDefinition;
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using AlveNia.Infrastructure;
using AlveNia.Infrastructure.Persistence;
using CleanArchitecture.Application.Common.Models;
using Microsoft.Extensions.DependencyInjection;

// A fixed file in the temp folder holds the example's database.
var dbPath = Path.Combine(Path.GetTempPath(), "alvenia-example.db");
// Deleted first because EnsureCreated does nothing on an existing database. File.Delete does not
// throw when the file is absent.
File.Delete(dbPath);
using var provider = new ServiceCollection()
    .AddDallavanApplicationServices()
    .AddDallavanInfrastructureServices($"Data Source={dbPath}")
    .BuildServiceProvider();

// Each call in its own scope, as a web request would make it.
async Task<T> Call<TService, T>(Func<TService, Task<T>> call) where TService : notnull
{
    // A new scope gives each call a fresh context and UnitOfWork, so nothing tracked in one call
    // is tracked in the next.
    using var scope = provider.CreateScope();
    return await call(scope.ServiceProvider.GetRequiredService<TService>());
}

// Returns a bool only to fit the Task<T> shape of Call.
await Call<ApplicationDbContext, bool>(async db => { await db.CreateSchemaAsync(); return true; });

// These Guids tie the activities to the transitions below.
Guid request = Guid.NewGuid(), review = Guid.NewGuid(), done = Guid.NewGuid();
// Request is the start activity, Review is assigned to the role "manager" and sets Decision
// through its approve action, and Done is the End activity.
var body = new WorkflowDefinitionBody
{
    Inputs = { new() { Name = "Amount" } },
    Variables = { new() { Name = "Decision", DefaultValue = "" } },
    Activities =
    {
        new() { Id = request, Name = "Request", SequenceNumber = 1, IsStartActivity = true },
        new() { Id = review, Name = "Review", SequenceNumber = 2, AssignedToRoleId = "manager",
            Actions = { new() { ActionName = "approve", CodeScript = "Vars[\"Decision\"] = \"approved\";" } } },
        new() { Id = done, Name = "Done", Type = ActivityType.End, SequenceNumber = 3 }
    },
    Transitions =
    {
        new() { Id = Guid.NewGuid(), FromActivityId = request, ToActivityId = review, ActionName = "send" },
        new() { Id = Guid.NewGuid(), FromActivityId = review, ToActivityId = done, ActionName = "approve", ConditionExpression = "Amount > 100" }
    }
};
// Data carries the new definition's id.
var definitionId = (await Call<IWorkflowDefinitionService, Response<int>>(s =>
    s.CreateAsync(new WorkflowDefinitionDto { Name = "Purchase approval", CodePattern = "PA-####", Body = body }, "admin"))).Data;
// The definition is published before any instance is started from it.
await Call<IWorkflowDefinitionService, Response<bool>>(s => s.PublishAsync(definitionId));

// Amount 1200 is the input that the review transition's condition "Amount > 100" refers to.
var instanceId = (await Call<IWorkflowRuntime, Response<int>>(r => r.StartWorkflowInstanceAsync(new()
{
    DefinitionId = definitionId, Title = "New laptop", StartedById = "alice", Inputs = new() { ["Amount"] = 1200 }
}))).Data;

// Each tuple is the user, role and action for one step; the last has no action and runs on the
// Done activity.
foreach (var (user, role, action) in new[] { ("alice", "", "send"), ("bob", "manager", "approve"), ("bob", "", null) })
{
    // Takes the activity instance with the highest Id, the one the last step created.
    var activity = (await Call<IActivityInstanceService, List<ActivityInstance>>(s => s.GetByWorkflowAsync(instanceId))).MaxBy(a => a.Id)!;
    // Each activity is started before it is executed, with the step's user and role.
    await Call<IWorkflowRuntime, Response<bool>>(r => r.StartActivityAsync(new() { ActivityInstanceId = activity.Id, UserId = user, RoleId = role, OrgId = "" }));
    // A comment is added only on the review step, before that activity is executed.
    if (action == "approve")
        await Call<IActivityInstanceCommentService, Response<int>>(s => s.CreateAsync(new AddActivityInstanceCommentRequestDto
        {
            ActivityInstanceId = activity.Id, Comment = "Within budget", CreatedBy = user
        }));
    var executed = await Call<IWorkflowRuntime, Response<bool>>(r => r.ExecuteActivityAsync(new() { ActivityInstanceId = activity.Id, UserId = user, ActionName = action }));
    // On failure, ErrorList is printed in place of "done".
    Console.WriteLine($"{user} executed activity {activity.Id} with '{action}': {(executed.Succeeded ? "done" : string.Join(", ", executed.ErrorList))}");
}

// Prints each step of the instance with its status caption and creation time.
foreach (var step in (await Call<IWorkflowInstanceService, Response<List<WorkflowInstanceProgressResponseDto>>>(s => s.GetProgressAsync(instanceId))).Data)
    Console.WriteLine($"{step.SequenceNumber}. {step.ActivityName}: {step.ActivityStatusName} {step.CreatedAt}");

// Reads the instance's status caption, completion time and current activity after all steps.
var status = (await Call<IWorkflowInstanceService, Response<WorkflowInstanceCurrentStatusResponseDto>>(s => s.GetCurrentStatusAsync(instanceId))).Data;
Console.WriteLine($"Instance {status.Id} '{status.Title}': {status.StatusNameFa}, completed {status.CompletedAtFa}, current activity {status.CurrentActivityName}");
