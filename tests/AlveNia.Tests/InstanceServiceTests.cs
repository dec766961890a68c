/*
 * Tests the workflow instance service. It covers reading instances and their inputs, listing by
 * status, progress and current status, completing by hand, and reading and writing variables by
 * scope. Instances are started from the published approval definition with the host's default
 * inputs, Requester u1 and Amount 150.
 */
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Enums;
using CleanArchitecture.Application.Common.Models;

namespace AlveNia.Tests;

public class InstanceServiceTests : IDisposable
{
    private readonly TestHost _host = new();
    private readonly Task<int> _definition;

    public InstanceServiceTests() => _definition = _host.PublishAsync(TestHost.ApprovalBody);

    public void Dispose() => _host.Dispose();

    private Task<Response<List<WorkflowInstanceProgressResponseDto>>> ProgressAsync(int id) =>
        _host.Run<IWorkflowInstanceService, Response<List<WorkflowInstanceProgressResponseDto>>>(s => s.GetProgressAsync(id));

    [Fact]
    public async Task GetReturnsTheInputsAndListFiltersByStatus()
    {
        var running = await _host.StartAsync(await _definition);
        var finished = await _host.StartAsync(await _definition);
        // One instance is completed by hand so the status filter has one instance of each status.
        await _host.Run<IWorkflowInstanceService>(s => s.CompleteAsync(finished));

        var instance = (await _host.Run<IWorkflowInstanceService, Response<WorkflowInstanceDto>>(s => s.GetByIdAsync(running))).Data;
        // The number Amount comes back as a long, 150L, not as the int it started as.
        Assert.Equal(("Purchase", "u1", 150L), (instance.Title, instance.Inputs["Requester"], instance.Inputs["Amount"]));

        Task<List<int>> ListAsync(WorkflowStatus? status) => _host.Run<IWorkflowInstanceService, List<int>>(async s =>
            (await s.GetListAsync(status)).Data.Select(i => i.Id).ToList());
        Assert.Equal([running], await ListAsync(WorkflowStatus.Running));
        Assert.Equal([finished], await ListAsync(WorkflowStatus.Completed));
        // A null status lists every instance.
        Assert.Equal([running, finished], await ListAsync(null));
    }

    [Fact]
    public async Task ProgressListsEachActivityWithItsNewestRun()
    {
        var id = await _host.StartAsync(await _definition);
        await _host.ClaimAndExecuteAsync(id, "u1", "send");

        var progress = (await ProgressAsync(id)).Data;

        // Progress has one entry per activity of the definition, in its order. Status names are
        // Persian text, and an activity not yet reached has a null status and date.
        Assert.Equal(["Request", "Review", "Done"], progress.Select(p => p.ActivityName));
        Assert.Equal(["تکمیل شده", "در انتظار", null], progress.Select(p => p.ActivityStatusName));
        Assert.NotNull(progress[1].ActivityInstanceId);
        Assert.Null(progress[2].CreatedAt);
    }

    [Fact]
    public async Task ProgressHidesRunsOfStepsPastTheNewestOne()
    {
        var id = await _host.StartAsync(await _definition);
        await _host.ClaimAndExecuteAsync(id, "u1", "send");
        // After Review is rejected, Request shows pending again. Review's entry shows no run,
        // since that run lies past the newest step.
        await _host.ClaimAndExecuteAsync(id, "m1", "reject", "manager");

        var progress = (await ProgressAsync(id)).Data;

        Assert.Equal("در انتظار", progress[0].ActivityStatusName);
        Assert.Equal((null, null, null), (progress[1].ActivityInstanceId, progress[1].ActivityStatusName, progress[1].CreatedAt));
    }

    [Fact]
    public async Task CurrentStatusShowsTheCurrentActivityAndItsForm()
    {
        var id = await _host.StartAsync(await _definition);

        var status = (await _host.Run<IWorkflowInstanceService, Response<WorkflowInstanceCurrentStatusResponseDto>>(s => s.GetCurrentStatusAsync(id))).Data;

        // A new instance sits at the Request activity, whose form opens /request in a new page
        // with form type 2. No comment has been made yet.
        Assert.Equal(("Request", "REQ", "/request", true, 2), (status.CurrentActivityName, status.CurrentActivityCode, status.FormUrl, status.IsNewPage, status.FormType));
        Assert.Equal(("در حال اجرا", "در انتظار", "Approval"), (status.StatusNameFa, status.CurrentActivityStatusNameFa, status.WorkflowDefinitionName));
        Assert.Null(status.ActivityComment);
    }

    [Fact]
    public async Task CompleteByHandAndCorrelationId()
    {
        var id = await _host.StartAsync(await _definition);

        await _host.Run<IWorkflowInstanceService>(s => s.CompleteAsync(id));
        // Completing by hand sets Completed and CompletedAt, and the current status then shows the
        // finished name. An unknown id fails.
        await _host.Run<IWorkflowInstanceService>(s => s.UpdateCorrelationIdAsync(id, "order-7"));

        var instance = (await _host.Run<IWorkflowInstanceService, Response<WorkflowInstanceDto>>(s => s.GetByIdAsync(id))).Data;
        Assert.Equal((int)WorkflowStatus.Completed, instance.StatusId);
        Assert.NotNull(instance.CompletedAt);
        var status = (await _host.Run<IWorkflowInstanceService, Response<WorkflowInstanceCurrentStatusResponseDto>>(s => s.GetCurrentStatusAsync(id))).Data;
        Assert.Equal("پایان یافته", status.StatusNameFa);
        Assert.False((await _host.Run<IWorkflowInstanceService, Response<bool>>(s => s.CompleteAsync(999))).Succeeded);
    }

    [Fact]
    public async Task VariablesAreReadByScope()
    {
        var id = await _host.StartAsync(await _definition);
        // Passing true saves the output variable.
        await _host.Run<IWorkflowInstanceService>(s => s.SetOutputVariableAsync(id, "Total", 3, true));

        Assert.Equal("u1", await _host.Run<IWorkflowInstanceService, object?>(s => s.GetInputVariableAsync(id, "Requester")));
        // Decision reads as an empty string, while a name found in no scope reads as null.
        Assert.Equal("", await _host.Run<IWorkflowInstanceService, object?>(s => s.GetVariableAsync(id, "Decision")));
        Assert.Equal(3L, await _host.Run<IWorkflowInstanceService, object?>(s => s.GetOutputVariableAsync(id, "Total")));
        Assert.Null(await _host.Run<IWorkflowInstanceService, object?>(s => s.GetVariableAsync(id, "Unknown")));
        var all = await _host.Run<IWorkflowInstanceService, Dictionary<string, object>>(s => s.GetAllVariablesAsync(id));
        // All variables merge inputs, then working variables, then outputs into one dictionary, in
        // that order.
        Assert.Equal(["Requester", "Amount", "Decision", "Total"], all.Keys);
    }

    [Fact]
    public async Task SetByIdSavesOnlyWhenAsked()
    {
        var id = await _host.StartAsync(await _definition);

        await _host.Run<IWorkflowInstanceService>(s => s.SetVariableAsync(id, "Decision", "saved", true));
        await _host.Run<IWorkflowInstanceService>(s => s.SetInputVariableAsync(id, "Amount", 5));

        // With save set to true, the variable is read back in a later call. The input set without
        // saving is not kept and reads the original 150.
        Assert.Equal("saved", await _host.Run<IWorkflowInstanceService, object?>(s => s.GetVariableAsync(id, "Decision")));
        Assert.Equal(150L, await _host.Run<IWorkflowInstanceService, object?>(s => s.GetInputVariableAsync(id, "Amount")));
        // Within one call the unsaved input reads back as 5, so the change lasts only for that
        // service call.
        Assert.Equal(5L, await _host.Run<IWorkflowInstanceService, object?>(async s =>
        {
            await s.SetInputVariableAsync(id, "Amount", 5);
            return await s.GetInputVariableAsync(id, "Amount");
        }));
    }
}
