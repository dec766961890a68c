using AlveNia.Application.Dtos.TimerTransition;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using CleanArchitecture.Application.Common.Models;

namespace AlveNia.Tests;

/// <summary>
/// Each test uses its own host, so the timer lists hold only that test's timers.
/// </summary>
public class TimerTests : IDisposable
{
    /// <summary>
    /// Ask --go--> Hold; Hold --done--> Late, or by a timer of "Delay" seconds.
    /// </summary>
    private const string TimerBody = """
        {
          "Inputs": [ { "Name": "Delay" } ],
          "Activities": [
            { "Id": "c0000000-0000-0000-0000-000000000001", "Name": "Ask", "Type": "Human", "SequenceNumber": 1, "IsStartActivity": true },
            { "Id": "c0000000-0000-0000-0000-000000000002", "Name": "Hold", "Type": "Human", "SequenceNumber": 2 },
            { "Id": "c0000000-0000-0000-0000-000000000003", "Name": "Late", "Type": "Human", "SequenceNumber": 3, "BusinessState": "Late" }
          ],
          "Transitions": [
            { "Id": "d0000000-0000-0000-0000-000000000001", "FromActivityId": "c0000000-0000-0000-0000-000000000001",
              "ToActivityId": "c0000000-0000-0000-0000-000000000002", "ActionName": "go" },
            { "Id": "d0000000-0000-0000-0000-000000000002", "FromActivityId": "c0000000-0000-0000-0000-000000000002",
              "ToActivityId": "c0000000-0000-0000-0000-000000000003", "TimerDelayInSecond": { "Expression": "System.Convert.ToInt32(Vars[\"Delay\"])" } },
            { "Id": "d0000000-0000-0000-0000-000000000003", "FromActivityId": "c0000000-0000-0000-0000-000000000002",
              "ToActivityId": "c0000000-0000-0000-0000-000000000003", "ActionName": "done" }
          ]
        }
        """;

    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private async Task<int> StartAndMoveToHoldAsync(int delay)
    {
        // Delay feeds the timer's TimerDelayInSecond expression.
        var id = await _host.StartAsync(await _host.PublishAsync(TimerBody), new() { ["Delay"] = delay });
        // Reaching Hold is what creates the timer.
        await _host.ClaimAndExecuteAsync(id, "u1", "go");
        return id;
    }

    private Task<List<TimerTransitionResponseDto>> TimersAsync(bool expired) =>
        _host.Run<ITimerTransitionInstanceService, List<TimerTransitionResponseDto>>(async s =>
            (await (expired ? s.GetExpiredTimersAsync() : s.GetPendingTimersAsync())).Data);

    [Fact]
    public async Task ATimedTransitionIsPendingThenExpired()
    {
        // A delay of 0 is due at once. A delay of 3600 stays unexpired for an hour.
        var due = await StartAndMoveToHoldAsync(0);
        var later = await StartAndMoveToHoldAsync(3600);
        var hold = (await _host.CurrentAsync(due)).Id;

        // The pending list holds both timers, including the one already due. Pending means not yet
        // handled, whatever the due time.
        Assert.Equal(2, (await TimersAsync(false)).Count);
        var expired = Assert.Single(await TimersAsync(true));
        Assert.Equal((hold, Guid.Parse("d0000000-0000-0000-0000-000000000002")), (expired.ActivityInstanceId, expired.TransitionId));
        // The timer of the hour-long instance is not among the expired ones.
        Assert.True((await _host.CurrentAsync(later)).Id != expired.ActivityInstanceId);
    }

    [Fact]
    public async Task SkippingAnExpiredTimerExpiresTheActivityAndMovesOn()
    {
        var id = await StartAndMoveToHoldAsync(0);
        var timer = Assert.Single(await TimersAsync(true));

        // Skipping takes the timer's id, not the activity's.
        Assert.True((await _host.Run<IWorkflowRuntime, Response<bool>>(r => r.SkipExpiredActivityAsync(timer.Id))).Succeeded);

        var activities = await _host.Run<IActivityInstanceService, List<ActivityInstance>>(s => s.GetByWorkflowAsync(id));
        // Hold is marked Expired, the timer's target Late is created as Pending, and no timer is
        // left pending.
        Assert.Equal((int)ActivityStatus.Expired, activities.Single(a => a.Id == timer.ActivityInstanceId).StatusId);
        Assert.Equal((int)ActivityStatus.Pending, activities.Last().StatusId);
        Assert.Empty(await TimersAsync(false));
    }

    [Fact]
    public async Task AnActivityWithATimerIsStillExecutedWithAnAction()
    {
        var id = await StartAndMoveToHoldAsync(3600);

        // Executing with an action still works before the timer fires, and it clears the pending
        // timer too.
        await _host.ClaimAndExecuteAsync(id, "u1", "done");

        Assert.Equal(Guid.Parse("c0000000-0000-0000-0000-000000000003"), (await _host.CurrentAsync(id)).ActivityDefinitionId);
        Assert.Empty(await TimersAsync(false));
    }
}
