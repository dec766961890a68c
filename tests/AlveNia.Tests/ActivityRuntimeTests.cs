/*
 * Tests the workflow runtime and the activity instance service against a host that publishes the
 * approval definition. Each test starts an instance and takes its current activity. It then claims
 * that activity by starting it, executes it with actions, and checks responses, errors and stored
 * state.
 */
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Dtos.WorkflowRuntime;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using CleanArchitecture.Application.Common.Models;
using Microsoft.Extensions.DependencyInjection;

namespace AlveNia.Tests;

public class ActivityRuntimeTests : IDisposable
{
    private readonly TestHost _host = new();
    /// <summary>
    /// Publishing begins in the constructor. xUnit builds a fresh class instance for each test, so
    /// every test has its own host and definition and awaits this task before starting instances.
    /// </summary>
    private readonly Task<int> _definition;

    public ActivityRuntimeTests() => _definition = _host.PublishAsync(TestHost.ApprovalBody);

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Claiming an activity is done through StartActivityAsync. The outcome is in the Response's
    /// Succeeded and ErrorList.
    /// </summary>
    private Task<Response<bool>> ClaimAsync(int activityId, string userId) =>
        _host.Run<IWorkflowRuntime, Response<bool>>(r => r.StartActivityAsync(new StartActivityRequestDto { ActivityInstanceId = activityId, UserId = userId }));

    [Fact]
    public async Task ClaimIsRefusedToUnassignedUsersAndWhenNotPending()
    {
        var id = await _host.StartAsync(await _definition);
        var request = (await _host.CurrentAsync(id)).Id;

        // The first activity is assigned from the Requester input, which is u1 by default. So u2
        // is refused by the access check while the activity is still pending.
        Assert.Contains("does not access", (await ClaimAsync(request, "u2")).ErrorList.Single());
        Assert.True((await ClaimAsync(request, "u1")).Succeeded);
        // A second claim by the user who already holds the activity still succeeds. Another user,
        // u3, is refused because the status is no longer Pending.
        Assert.True((await ClaimAsync(request, "u1")).Succeeded);
        Assert.Contains("not in Pending state", (await ClaimAsync(request, "u3")).ErrorList.Single());
        var claimed = await _host.CurrentAsync(id);
        Assert.Equal(("u1", (int)ActivityStatus.Running), (claimed.StartedBy, claimed.StatusId));
    }

    [Fact]
    public async Task AReferredActivityCanBeClaimedByTheNewUser()
    {
        var request = (await _host.CurrentAsync(await _host.StartAsync(await _definition))).Id;
        Task<Response<bool>> ReferAsync(string userId) => _host.Run<IWorkflowRuntime, Response<bool>>(r =>
            r.ReferActivityAsync(new ReferActivityRequestDto { ActivityInstanceId = request, UserId = userId, UserIdsToAssign = "u5", Comment = "yours" }));

        // Referring is refused until the activity has been claimed. Once u1 claims it, the
        // referral to u5 succeeds, and afterwards only u5 can claim it.
        Assert.False((await ReferAsync("u1")).Succeeded);
        await ClaimAsync(request, "u1");
        Assert.True((await ReferAsync("u1")).Succeeded);

        Assert.False((await ClaimAsync(request, "u1")).Succeeded);
        Assert.True((await ClaimAsync(request, "u5")).Succeeded);
    }

    [Fact]
    public async Task AvailableActionsWithAndWithoutForms()
    {
        var id = await _host.StartAsync(await _definition);
        await _host.ClaimAndExecuteAsync(id, "u1", "send");
        var review = (await _host.CurrentAsync(id)).Id;

        var actions = await _host.Run<IWorkflowRuntime, Response<List<string>>>(r => r.GetAvailableActionsAsync(review));
        var forms = await _host.Run<IWorkflowRuntime, Response<List<ActivityActionForm>>>(r => r.GetAvailableActionsWithFormAsync(review));

        // Review offers approve and reject. With forms, approve opens /approve in a new page,
        // while reject's form URL is Server and it is not a new page.
        Assert.Equal(["approve", "reject"], actions.Data);
        Assert.Equal([("approve", "/approve", true), ("reject", "Server", false)], forms.Data.Select(f => (f.ActionName, f.FormUrl, f.IsNewPage)));
    }

    [Fact]
    public async Task NextActivityAssignmentCheck()
    {
        var id = await _host.StartAsync(await _definition);
        var request = (await _host.CurrentAsync(id)).Id;
        await _host.ClaimAndExecuteAsync(id, "u1", "send");
        var review = (await _host.CurrentAsync(id)).Id;

        // For the Request activity, already completed by send, the check gives false. For the
        // current Review with approve, it gives true.
        Assert.False((await _host.Run<IWorkflowRuntime, Response<bool>>(r => r.ExecuteActivityForNextActivityAsync(request, "send"))).Data);
        Assert.True((await _host.Run<IWorkflowRuntime, Response<bool>>(r => r.ExecuteActivityForNextActivityAsync(review, "approve"))).Data);
    }

    [Fact]
    public async Task LookUpByPropertyValueAmongInputsThenVariables()
    {
        var definition = await _definition;
        // Requester and Amount are given as inputs, and pkfOrder is saved as a working variable
        // after send, so lookups can hit either scope.
        var id = await _host.StartAsync(definition, new() { ["Requester"] = "u1", ["Amount"] = 150 });
        await _host.ClaimAndExecuteAsync(id, "u1", "send");
        await _host.Run<IWorkflowInstanceService>(s => s.SetVariableAsync(id, "pkfOrder", 42, true));
        var review = await _host.CurrentAsync(id);

        Task<WorkflowInstanceDataByPkfResultDto> FindAsync(string property, int value) =>
            _host.Run<IWorkflowRuntime, WorkflowInstanceDataByPkfResultDto>(r => r.getWorkflowInstanceDataByPkf(property, definition, value));

        // This lookup runs before a second instance with the same Amount exists. It returns the
        // workflow, its current Review activity and that activity's definition id.
        var byInput = await FindAsync("Amount", 150);
        Assert.Equal((id, review.Id, review.ActivityDefinitionId), (byInput.WorkflowInstanceId, byInput.ActivityInstanceId, byInput.ActivityDefinitionId));
        Assert.Equal(review.Id, (await FindAsync("pkfOrder", 42)).ActivityInstanceId);
        var textInput = await _host.StartAsync(definition, new() { ["Requester"] = "42", ["Amount"] = 150 });
        // Requester is stored as the text "42" yet matches the number 42, because the comparison
        // converts the JSON value to a number first.
        Assert.Equal((await _host.CurrentAsync(textInput)).Id, (await FindAsync("Requester", 42)).ActivityInstanceId);
        // An unmatched value returns null without throwing. So does a property name holding a
        // quote and SQL text.
        Assert.Null(await FindAsync("pkfOrder", 43));
        Assert.Null(await FindAsync("x'; drop", 42));
    }

    [Fact]
    public async Task ActivityInstanceCalls()
    {
        var id = await _host.StartAsync(await _definition);
        var request = (await _host.CurrentAsync(id)).Id;

        await _host.Run<IServiceProvider>(async provider =>
        {
            var service = provider.GetRequiredService<IActivityInstanceService>();
            var instance = await provider.GetRequiredService<IUnitOfWork>().WorkflowInstances.GetByIdAsync(id);
            // Variables are loaded from their JSON so the guard's condition Amount > 1000 can read
            // Amount, which is 150 by default.
            instance.LoadVariablesFromJson();
            var activity = (await service.GetByIdAsync(request))!;
            var guarded = new ActivityDefinition { CompletePreCondition = "Amount > 1000", CompletePreConditionErrorMessage = "too small" };

            // Completing fails while the activity is still pending. Once it is started, an empty
            // action hits the guard and returns its message, while the send action completes it.
            Assert.False((await service.CompleteAsync(activity, instance, guarded, "")).Succeeded);
            Assert.True((await service.StartAsync(request)).Succeeded);
            Assert.Equal("too small", (await service.CompleteAsync(activity, instance, guarded, "")).ErrorList.Single());
            Assert.True((await service.CompleteAsync(activity, instance, guarded, "send")).Succeeded);
            Assert.Equal((int)ActivityStatus.Completed, activity.StatusId);
            // SkipAsync takes only the id, yet the activity object read above shows Skipped,
            // because all calls here share one provider.
            await service.SkipAsync(request);
            Assert.Equal((int)ActivityStatus.Skipped, activity.StatusId);
        });
        var definitionId = (await _host.CurrentAsync(id)).ActivityDefinitionId;
        // Properties are saved against the instance's current activity definition and are read
        // back under the key sub_process_properties.
        await _host.Run<IActivityInstanceService>(s => s.SaveActivityInstanceProperties(id, definitionId, "[1,2]"));

        var saved = await _host.Run<IActivityInstanceService, ActivityInstance?>(s => s.GetByIdAsync(request));
        // A fresh read shows Pending with the saved properties, and the workflow still has a
        // single activity instance.
        Assert.Equal(((int)ActivityStatus.Pending, "[1,2]"), (saved!.StatusId, saved.Properties!["sub_process_properties"].ToString()));
        Assert.Single(await _host.Run<IActivityInstanceService, List<ActivityInstance>>(s => s.GetByWorkflowAsync(id)));
    }
}
