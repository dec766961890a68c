/*
 * This test covers a multi-instance subprocess step. It publishes a child definition first,
 * splices the child's id into the parent body where CHILD stands, and drives the parent to its Fan
 * activity. Fan's subprocessPropertiesCreator script returns a JSON array with two items, and one
 * child instance is started per item. Each child receives its item's id in itemId. The test then
 * ends the children one at a time and checks that the parent stays on Fan until both have ended,
 * and only then completes Fan and reaches After.
 */
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;

namespace AlveNia.Tests;

public class SubprocessTests : IDisposable
{
    /// <summary>
    /// Work (start) --> Done (end), with the inputs a parent passes on.
    /// </summary>
    private const string ChildBody = """
        {
          "Inputs": [ { "Name": "CreatedBy" }, { "Name": "pkfEmployee" }, { "Name": "itemId" }, { "Name": "pkfProforma" } ],
          "Activities": [
            { "Id": "70000000-0000-0000-0000-000000000001", "Name": "Work", "Type": "Human", "SequenceNumber": 1, "IsStartActivity": true },
            { "Id": "70000000-0000-0000-0000-000000000002", "Name": "Done", "Type": "End", "SequenceNumber": 2 }
          ],
          "Transitions": [ { "Id": "71000000-0000-0000-0000-000000000001", "FromActivityId": "70000000-0000-0000-0000-000000000001",
            "ToActivityId": "70000000-0000-0000-0000-000000000002" } ]
        }
        """;

    /// <summary>
    /// Open --go--> Fan (one child per item) --> After.
    /// </summary>
    private const string ParentBody = """
        {
          "Inputs": [ { "Name": "CreatedBy" }, { "Name": "pkfEmployee" } ],
          "Activities": [
            { "Id": "80000000-0000-0000-0000-000000000001", "Name": "Open", "Type": "Human", "SequenceNumber": 1, "IsStartActivity": true },
            { "Id": "80000000-0000-0000-0000-000000000002", "Name": "Fan", "Type": "MultiInstanceSubprocess", "SequenceNumber": 2,
              "SubWorkflowDefinitionId": CHILD, "ItemVariableName": "itemId",
              "Actions": [ { "ActionName": "subprocessPropertiesCreator", "CodeScript": "\"[{\\\"id\\\":1,\\\"name\\\":\\\"a\\\"},{\\\"id\\\":2,\\\"name\\\":\\\"b\\\"}]\"" } ] },
            { "Id": "80000000-0000-0000-0000-000000000003", "Name": "After", "Type": "Human", "SequenceNumber": 3 }
          ],
          "Transitions": [
            { "Id": "81000000-0000-0000-0000-000000000001", "FromActivityId": "80000000-0000-0000-0000-000000000001",
              "ToActivityId": "80000000-0000-0000-0000-000000000002", "ActionName": "go" },
            { "Id": "81000000-0000-0000-0000-000000000002", "FromActivityId": "80000000-0000-0000-0000-000000000002",
              "ToActivityId": "80000000-0000-0000-0000-000000000003" }
          ]
        }
        """;

    /// <summary>
    /// Each test gets its own host, and with it a separate SQLite database.
    /// </summary>
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    [Fact]
    public async Task AMultiInstanceStepStartsAChildPerItemAndResumesWhenAllHaveEnded()
    {
        // The child must be published first, because the parent body needs its definition id.
        var child = await _host.PublishAsync(ChildBody);
        // CHILD sits unquoted in ParentBody, so replacing it with the id gives a numeric
        // SubWorkflowDefinitionId.
        var parent = await _host.StartAsync(await _host.PublishAsync(ParentBody.Replace("CHILD", child.ToString())),
            new() { ["CreatedBy"] = "u1", ["pkfEmployee"] = 7 }, "u1");
        await _host.ClaimAndExecuteAsync(parent, "u1", "go");
        // Executing Fan with no action is the step that starts the children; fan keeps Fan's
        // activity instance id.
        var fan = await _host.ClaimAndExecuteAsync(parent, "u1", null);

        // GetListAsync(null) lists all instances; taking the parent out leaves only the children.
        var children = await _host.Run<IWorkflowInstanceService, List<int>>(async s =>
            (await s.GetListAsync(null)).Data.Select(i => i.Id).Where(i => i != parent).ToList());
        // The script's array has two items, with ids 1 and 2, so two children are expected.
        Assert.Equal(2, children.Count);
        // The second child in list order has itemId 2, which is the second item's id, read back as
        // a long.
        Assert.Equal(2L, await _host.Run<IWorkflowInstanceService, object?>(s => s.GetInputVariableAsync(children[1], "itemId")));
        // While its children run, the parent's newest activity sits in WaitingForSubWorkflow.
        Assert.Equal((int)ActivityStatus.WaitingForSubWorkflow, (await _host.CurrentAsync(parent)).StatusId);

        // Executing the child's newest activity, Work, takes the transition that has no action
        // name to Done.
        await _host.ClaimAndExecuteAsync(children[0], "u1", null);
        // With one child still open, the parent's newest activity is still Fan.
        Assert.Equal(fan, (await _host.CurrentAsync(parent)).Id);
        await _host.ClaimAndExecuteAsync(children[1], "u1", null);

        var activities = await _host.Run<IActivityInstanceService, List<ActivityInstance>>(s => s.GetByWorkflowAsync(parent));
        Assert.Equal((int)ActivityStatus.Completed, activities.Single(a => a.Id == fan).StatusId);
        // The last activity instance returned for the parent is After, so the parent moved past
        // Fan.
        Assert.Equal(Guid.Parse("80000000-0000-0000-0000-000000000003"), activities.Last().ActivityDefinitionId);
    }
}
