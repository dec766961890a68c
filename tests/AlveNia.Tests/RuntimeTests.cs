/*
 * These tests drive the workflow runtime end to end against one published definition. They cover
 * starting an instance, running BeforeRun and action scripts, picking transitions by their
 * conditions, forking into two branches that meet at an AND join, and completing an instance at
 * its End activity. xUnit builds a new class instance for each test, so each test gets its own
 * TestHost and SQLite file. The constructor starts publishing FlowBody, and each test awaits that
 * task to get the definition id. The static ScriptServices field is written by the BeforeRun
 * script and read afterwards to check that the script's service provider has been disposed.
 */
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Common.ExtensionMethods;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using AlveNia.Infrastructure.Persistence;
using CleanArchitecture.Application.Common.Models;
using Microsoft.EntityFrameworkCore;

namespace AlveNia.Tests;

public class RuntimeTests : IDisposable
{
    /// <summary>
    /// BeforeRun stamps a variable and keeps its services. Start --send--> Short when Route is
    /// "short", else to A and B (a fork); A and B --done--> Join (AND) --finish--> End;
    /// Short --finish--> End.
    /// </summary>
    private const string FlowBody = """
        {
          "Inputs": [ { "Name": "Requester" }, { "Name": "Amount" } ],
          "Variables": [ { "Name": "Route", "DefaultValue": "long" }, { "Name": "Stamp", "DefaultValue": "" }, { "Name": "Decision", "DefaultValue": "" } ],
          "BeforeRun": [ { "CodeScript": "Vars[\"Stamp\"] = \"started\"; AlveNia.Tests.RuntimeTests.ScriptServices = Services;",
                           "ScriptDllFileNames": [ "AlveNia.Tests.dll" ] } ],
          "Activities": [
            { "Id": "e0000000-0000-0000-0000-000000000001", "Name": "Start", "Type": "Human", "SequenceNumber": 1, "IsStartActivity": true,
              "AssignedToUserId": { "Expression": "Vars[\"Requester\"].ToString()" },
              "Actions": [ { "ActionName": "send", "CodeScript": "Vars[\"Decision\"] = \"sent\"; Vars[\"Total\"] = 2; \"script ran\"" } ] },
            { "Id": "e0000000-0000-0000-0000-000000000002", "Name": "Short", "Type": "Human", "SequenceNumber": 2 },
            { "Id": "e0000000-0000-0000-0000-000000000003", "Name": "A", "Type": "Human", "SequenceNumber": 3 },
            { "Id": "e0000000-0000-0000-0000-000000000004", "Name": "B", "Type": "Human", "SequenceNumber": 4 },
            { "Id": "e0000000-0000-0000-0000-000000000005", "Name": "Join", "Type": "Human", "SequenceNumber": 5, "JoinCondition": { "Type": "AND" } },
            { "Id": "e0000000-0000-0000-0000-000000000006", "Name": "End", "Type": "End", "SequenceNumber": 6, "BusinessState": "Finished" }
          ],
          "Transitions": [
            { "Id": "f0000000-0000-0000-0000-000000000001", "FromActivityId": "e0000000-0000-0000-0000-000000000001",
              "ToActivityId": "e0000000-0000-0000-0000-000000000002", "ActionName": "send", "ConditionExpression": "Route == \"short\"" },
            { "Id": "f0000000-0000-0000-0000-000000000002", "FromActivityId": "e0000000-0000-0000-0000-000000000001",
              "ToActivityId": "e0000000-0000-0000-0000-000000000003", "ActionName": "send", "ConditionExpression": "Route == \"long\"" },
            { "Id": "f0000000-0000-0000-0000-000000000003", "FromActivityId": "e0000000-0000-0000-0000-000000000001",
              "ToActivityId": "e0000000-0000-0000-0000-000000000004", "ActionName": "send", "ConditionExpression": "Route == \"long\"" },
            { "Id": "f0000000-0000-0000-0000-000000000004", "FromActivityId": "e0000000-0000-0000-0000-000000000003",
              "ToActivityId": "e0000000-0000-0000-0000-000000000005", "ActionName": "done" },
            { "Id": "f0000000-0000-0000-0000-000000000005", "FromActivityId": "e0000000-0000-0000-0000-000000000004",
              "ToActivityId": "e0000000-0000-0000-0000-000000000005", "ActionName": "done" },
            { "Id": "f0000000-0000-0000-0000-000000000006", "FromActivityId": "e0000000-0000-0000-0000-000000000005",
              "ToActivityId": "e0000000-0000-0000-0000-000000000006", "ActionName": "finish" },
            { "Id": "f0000000-0000-0000-0000-000000000007", "FromActivityId": "e0000000-0000-0000-0000-000000000002",
              "ToActivityId": "e0000000-0000-0000-0000-000000000006", "ActionName": "finish" }
          ]
        }
        """;

    /// <summary>
    /// Equals the Id of the Join activity in FlowBody, so tests can find the join's activity
    /// instance through ActivityDefinitionId.
    /// </summary>
    private static readonly Guid JoinId = Guid.Parse("e0000000-0000-0000-0000-000000000005");
    private readonly TestHost _host = new();
    /// <summary>
    /// Holds the publish task instead of an id; awaiting it several times returns the same id
    /// without publishing again.
    /// </summary>
    private readonly Task<int> _definition;
    /// <summary>
    /// The BeforeRun script assigns this through its full name
    /// AlveNia.Tests.RuntimeTests.ScriptServices, which it can reach because the script references
    /// AlveNia.Tests.dll; it therefore has to stay public and static.
    /// </summary>
    public static IServiceProvider? ScriptServices;

    /// <summary>
    /// Publishing starts here without being awaited; the tests await _definition before they use
    /// it.
    /// </summary>
    public RuntimeTests() => _definition = _host.PublishAsync(FlowBody);

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Loads every activity instance of the workflow instance in a fresh scope, so the result
    /// reflects what has been saved.
    /// </summary>
    private Task<List<ActivityInstance>> ActivitiesAsync(int id) =>
        _host.Run<IActivityInstanceService, List<ActivityInstance>>(s => s.GetByWorkflowAsync(id));

    /// <summary>
    /// Filters progress rows by comparing ActivityStatusName with status.GetPersianCaption(), so it
    /// finds nothing unless the progress DTO carries that same caption; names come back in progress
    /// order.
    /// </summary>
    private async Task<string[]> NamesAsync(int id, ActivityStatus status) =>
        (await _host.Run<IWorkflowInstanceService, Response<List<WorkflowInstanceProgressResponseDto>>>(s => s.GetProgressAsync(id)))
        .Data.Where(p => p.ActivityStatusName == status.GetPersianCaption()).Select(p => p.ActivityName).ToArray();

    [Fact]
    public async Task StartChecksInputsRunsBeforeRunAssignsAndLogs()
    {
        // Requester "u1" feeds the start activity's AssignedToUserId expression
        // Vars["Requester"].ToString().
        var id = await _host.StartAsync(await _definition, new() { ["Requester"] = "u1", ["Amount"] = 5 });

        // Straight after starting, only the Start activity instance exists.
        var start = Assert.Single(await ActivitiesAsync(id));
        Assert.Equal(("u1", (int)ActivityStatus.Pending), (start.AssignedToUserId, start.StatusId));
        // Reading back "started" shows that BeforeRun ran and that its variable write was saved
        // with the instance.
        Assert.Equal("started", await _host.Run<IWorkflowInstanceService, object?>(s => s.GetVariableAsync(id, "Stamp")));
        // The provider the script received belonged to the start call's scope, which Run disposed
        // once that call finished.
        Assert.Throws<ObjectDisposedException>(() => ScriptServices!.GetService(typeof(IWorkflowRuntime)));
        // SingleAsync requires exactly one workflow instance and exactly one execution log row at
        // this point.
        var (code, log) = await _host.Run<ApplicationDbContext, (string?, string?)>(async db =>
            ((await db.Set<WorkflowInstance>().SingleAsync()).Code, (await db.Set<ExecutionLog>().SingleAsync()).Message));
        // The default code pattern WF-### from PublishAsync produces WF- followed by three digits.
        Assert.Matches("^WF-[0-9]{3}$", code);
        Assert.Equal("آغاز فرآیند", log);

        var definition = await _definition;
        // An input name that Inputs does not declare makes the runtime throw ArgumentException; it
        // is thrown, not returned as a failed response.
        await Assert.ThrowsAsync<ArgumentException>(() => _host.StartAsync(definition, new() { ["Unknown"] = 1 }));
        // An empty dictionary is not null, so StartAsync keeps it instead of using its default
        // inputs; with no Requester, the assertion expects the start activity to be assigned to
        // the starter u2.
        var withoutInputs = await _host.StartAsync(await _definition, new(), "u2");
        Assert.Equal("u2", (await _host.CurrentAsync(withoutInputs)).AssignedToUserId);
    }

    [Fact]
    public async Task AnInstanceStartedWithNoInputsRuns()
    {
        // Calls the runtime directly so that Inputs stays unset instead of being filled with
        // TestHost's defaults; Data is the new instance id, and its success is not asserted.
        var id = await _host.Run<IWorkflowRuntime, int>(async r =>
            (await r.StartWorkflowInstanceAsync(new() { DefinitionId = await _definition, StartedById = "u1" })).Data);

        // Route "short" arrives with the execute call, so the Route == "short" transition is
        // taken.
        await _host.ClaimAndExecuteAsync(id, "u1", "send", variables: new() { ["Route"] = "short" });

        // Start is the only completed activity; Short is still pending.
        Assert.Equal(["Start"], await NamesAsync(id, ActivityStatus.Completed));
    }

    [Fact]
    public async Task ExecuteRunsTheActionScriptAndTakesTheTransitionWhoseConditionHolds()
    {
        var id = await _host.StartAsync(await _definition);
        // Total is not declared in FlowBody's Variables, so it is set to 0 here before the send
        // script assigns 2.
        await _host.Run<IWorkflowInstanceService>(s => s.SetOutputVariableAsync(id, "Total", 0, true));

        // Route is set to "short" by the execute variables before the transition conditions are
        // checked.
        await _host.ClaimAndExecuteAsync(id, "u1", "send", variables: new() { ["Route"] = "short" });

        // Only Short is pending, which shows that neither Route == "long" transition was taken.
        Assert.Equal(["Short"], await NamesAsync(id, ActivityStatus.Pending));
        var variables = await _host.Run<IWorkflowInstanceService, Dictionary<string, object>>(s => s.GetAllVariablesAsync(id));
        // The script assigned the integer 2 to Total, but the value reads back as the long 2L.
        Assert.Equal(("short", "sent", 2L), (variables["Route"], variables["Decision"], variables["Total"]));
        var messages = await _host.Run<ApplicationDbContext, List<string?>>(db => db.Set<ExecutionLog>().Select(l => l.Message).ToListAsync());
        // The log message combines the script's returned value "script ran" with an empty user
        // part, in exactly this layout.
        Assert.Contains("System generated:script ran\n\n User Generated:", messages);
        // Exactly one notification row exists once the instance has been started and Start has
        // been executed.
        Assert.Equal(1, await _host.Run<ApplicationDbContext, int>(db => db.Set<RealTimeNotificationMessage>().CountAsync()));
    }

    [Fact]
    public async Task AForkRunsBothBranchesAndTheAndJoinWaitsForBoth()
    {
        var id = await _host.StartAsync(await _definition);
        // The default Route is "long", so both long transitions hold and A and B are created;
        // start is the id of Start's instance.
        var start = await _host.ClaimAndExecuteAsync(id, "u1", "send");
        var branches = (await ActivitiesAsync(id)).Where(a => a.Id != start).ToList();
        // Both branch instances record the id of the activity that forked them, as a string, in
        // ForkGroupId.
        Assert.Equal([start.ToString(), start.ToString()], branches.Select(b => b.ForkGroupId));

        await _host.ClaimAndExecuteAsync(id, "u1", "done", activityId: branches[0].Id);
        // With only one branch done, the AND join has not created the Join instance yet.
        Assert.DoesNotContain(await ActivitiesAsync(id), a => a.ActivityDefinitionId == JoinId);
        await _host.ClaimAndExecuteAsync(id, "u1", "done", activityId: branches[1].Id);

        // After the second branch, exactly one Join instance exists, and it has no fork group.
        var join = Assert.Single(await ActivitiesAsync(id), a => a.ActivityDefinitionId == JoinId);
        Assert.Null(join.ForkGroupId);
    }

    [Fact]
    public async Task ExecutingTheEndActivityCompletesTheInstance()
    {
        var id = await _host.StartAsync(await _definition);
        await _host.ClaimAndExecuteAsync(id, "u1", "send", variables: new() { ["Route"] = "short" });
        // Short --finish--> End creates the End activity instance.
        await _host.ClaimAndExecuteAsync(id, "u1", "finish");
        // End has no outgoing transitions, so it is executed with no action name.
        await _host.ClaimAndExecuteAsync(id, "u1", null);

        var instance = (await _host.Run<IWorkflowInstanceService, Response<WorkflowInstanceDto>>(s => s.GetByIdAsync(id))).Data;
        // The instance status becomes Completed, and its business state comes from End's
        // BusinessState.
        Assert.Equal(((int)WorkflowStatus.Completed, "Finished"), (instance.StatusId, instance.CurrentBusinessState));
        // Completed names follow the path that was taken; A, B and Join never appear.
        Assert.Equal(["Start", "Short", "End"], await NamesAsync(id, ActivityStatus.Completed));
    }
}
