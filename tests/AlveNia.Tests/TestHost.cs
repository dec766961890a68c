/*
 * These helpers run the application and infrastructure service registrations over a temporary
 * SQLite file, so tests use the real services. Each Run call opens a DI scope, resolves one
 * service, awaits the call and then disposes the scope, so every step sees only what earlier steps
 * saved. PublishAsync creates and then publishes a definition from a JSON body, and StartAsync
 * starts an instance of it. CurrentAsync picks the activity instance with the highest id, and
 * ClaimAndExecuteAsync claims that activity and then executes it. A failed runtime response
 * becomes an xUnit assertion failure that lists the errors.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application;
using AlveNia.Application.Dtos.WorkflowDefinition;
using AlveNia.Application.Dtos.WorkflowRuntime;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Infrastructure;
using AlveNia.Infrastructure.Persistence;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;

namespace AlveNia.Tests;

/// <summary>
/// Both registrations on a new SQLite file; each call runs in its own scope, as a web request would.
/// </summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Request (start, assigned to the Requester input) --send--> Review (role "manager")
    /// --approve (with a form), when Amount > 100--> Done (end); Review --reject--> Request.
    /// </summary>
    public const string ApprovalBody = """
        {
          "Inputs": [ { "Name": "Requester" }, { "Name": "Amount" } ],
          "Variables": [ { "Name": "Decision", "DefaultValue": "" } ],
          "Activities": [
            { "Id": "a0000000-0000-0000-0000-000000000001", "Name": "Request", "Code": "REQ", "Type": "Human",
              "SequenceNumber": 1, "IsStartActivity": true, "BusinessState": "Requested",
              "AssignedToUserId": { "Expression": "Vars[\"Requester\"].ToString()" },
              "FormUrl": "/request", "IsNewPage": true, "FormType": 2 },
            { "Id": "a0000000-0000-0000-0000-000000000002", "Name": "Review", "Code": "REV", "Type": "Human",
              "SequenceNumber": 2, "BusinessState": "InReview", "AssignedToRoleId": "manager",
              "Actions": [ { "ActionName": "approve", "CodeScript": "Vars[\"Decision\"] = \"approved\"; \"ok\"" } ],
              "ActionForms": [ { "ActionName": "approve", "FormUrl": "/approve", "IsNewPage": true } ] },
            { "Id": "a0000000-0000-0000-0000-000000000003", "Name": "Done", "Code": "END", "Type": "End",
              "SequenceNumber": 3, "BusinessState": "Closed" }
          ],
          "Transitions": [
            { "Id": "b0000000-0000-0000-0000-000000000001", "FromActivityId": "a0000000-0000-0000-0000-000000000001",
              "ToActivityId": "a0000000-0000-0000-0000-000000000002", "ActionName": "send" },
            { "Id": "b0000000-0000-0000-0000-000000000002", "FromActivityId": "a0000000-0000-0000-0000-000000000002",
              "ToActivityId": "a0000000-0000-0000-0000-000000000003", "ActionName": "approve", "ConditionExpression": "Amount > 100" },
            { "Id": "b0000000-0000-0000-0000-000000000003", "FromActivityId": "a0000000-0000-0000-0000-000000000002",
              "ToActivityId": "a0000000-0000-0000-0000-000000000001", "ActionName": "reject" }
          ]
        }
        """;

    /// <summary>
    /// A new Guid in the file name gives every host its own database file.
    /// </summary>
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"alvenia-{Guid.NewGuid():N}.db");
    private readonly ServiceProvider _provider;

    public TestHost()
    {
        // Both registrations share the same provider, and the infrastructure one is given the
        // connection string for the temp file.
        _provider = new ServiceCollection()
            .AddDallavanApplicationServices()
            .AddDallavanInfrastructureServices($"Data Source={_path}")
            .BuildServiceProvider();
        // The constructor cannot await, so it blocks until the schema exists.
        Run<ApplicationDbContext>(db => db.CreateSchemaAsync()).GetAwaiter().GetResult();
    }

    /// <summary>
    /// The scope, and every service resolved from it, is disposed once the awaited call finishes.
    /// </summary>
    public async Task<TResult> Run<TService, TResult>(Func<TService, Task<TResult>> call) where TService : notnull
    {
        using var scope = _provider.CreateScope();
        return await call(scope.ServiceProvider.GetRequiredService<TService>());
    }

    /// <summary>
    /// Reuses the overload that returns a result, passing a dummy true that is then discarded.
    /// </summary>
    public Task Run<TService>(Func<TService, Task> call) where TService : notnull =>
        Run<TService, bool>(async service => { await call(service); return true; });

    /// <summary>
    /// Every definition is named "Approval"; the default pattern WF-### is the one RuntimeTests
    /// matches against instance codes.
    /// </summary>
    public async Task<int> PublishAsync(string body, string codePattern = "WF-###")
    {
        var dto = new WorkflowDefinitionDto
        {
            Name = "Approval",
            CodePattern = codePattern,
            Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(body)!
        };
        // The definition is created as "admin" in one scope and published in another; Data is used
        // without checking Succeeded.
        var id = (await Run<IWorkflowDefinitionService, int>(async s => (await s.CreateAsync(dto, "admin")).Data));
        await Run<IWorkflowDefinitionService>(s => s.PublishAsync(id));
        return id;
    }

    /// <summary>
    /// Only a null inputs argument gets the defaults, Requester u1 and Amount 150; an empty
    /// dictionary is passed through unchanged.
    /// </summary>
    public async Task<int> StartAsync(int definitionId, Dictionary<string, object>? inputs = null, string? startedById = null)
    {
        var response = await Run<IWorkflowRuntime, Response<int>>(r =>
            r.StartWorkflowInstanceAsync(new StartWorkflowInstanceRequestDto
            {
                DefinitionId = definitionId,
                Title = "Purchase",
                StartedById = startedById,
                Inputs = inputs ?? new() { ["Requester"] = "u1", ["Amount"] = 150 }
            }));
        // If the start fails, the assertion message lists the errors from ErrorList.
        Assert.True(response.Succeeded, string.Join(", ", response.ErrorList));
        return response.Data;
    }

    /// <summary>
    /// The newest activity instance of a workflow instance.
    /// </summary>
    public Task<ActivityInstance> CurrentAsync(int workflowInstanceId) =>
        Run<IActivityInstanceService, ActivityInstance>(async s =>
            (await s.GetByWorkflowAsync(workflowInstanceId)).OrderBy(x => x.Id).Last());

    /// <summary>
    /// Claims the newest (or the given) activity and executes it with the action, each in its own scope.
    /// </summary>
    public async Task<int> ClaimAndExecuteAsync(int workflowInstanceId, string userId, string? action,
        string roleId = "", Dictionary<string, object>? variables = null, int? activityId = null)
    {
        // When an activityId is given, only its Id is needed, so a stub instance is built instead
        // of one loaded from the database.
        var activity = activityId is null ? await CurrentAsync(workflowInstanceId) : new ActivityInstance { Id = activityId.Value };
        // The claim is made with an empty OrgId, and RoleId defaults to "".
        var claimed = await Run<IWorkflowRuntime, Response<bool>>(r =>
            r.StartActivityAsync(new StartActivityRequestDto { ActivityInstanceId = activity.Id, UserId = userId, RoleId = roleId, OrgId = "" }));
        Assert.True(claimed.Succeeded, string.Join(", ", claimed.ErrorList));
        // The execute call runs in a new scope after the claim; a null action is passed through,
        // and variables default to an empty dictionary.
        var executed = await Run<IWorkflowRuntime, Response<bool>>(r =>
            r.ExecuteActivityAsync(new ExecuteActivityRequestDto
            {
                ActivityInstanceId = activity.Id, UserId = userId, ActionName = action, Variables = variables ?? new()
            }));
        Assert.True(executed.Succeeded, string.Join(", ", executed.ErrorList));
        // Returns the id of the activity instance that was executed, which the tests compare and
        // filter by.
        return activity.Id;
    }

    public void Dispose()
    {
        _provider.Dispose();
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // file is deleted.
        SqliteConnection.ClearAllPools();
        File.Delete(_path);
    }
}
