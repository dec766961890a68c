/*
 * Tests the workflow definition service through create, update, soft delete, publish and listing.
 * Results are read back with GetByIdAsync, and instances are started through the runtime to check
 * the published flag.
 */
using AlveNia.Application.Dtos.WorkflowDefinition;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using CleanArchitecture.Application.Common.Models;

namespace AlveNia.Tests;

public class DefinitionServiceTests : IDisposable
{
    private readonly TestHost _host = new();

    public void Dispose() => _host.Dispose();

    private Task<Response<WorkflowDefinitionDto>> GetAsync(int id) =>
        _host.Run<IWorkflowDefinitionService, Response<WorkflowDefinitionDto>>(s => s.GetByIdAsync(id));

    [Fact]
    public async Task CreateStoresAnUnpublishedFirstVersionWithItsBody()
    {
        var dto = new WorkflowDefinitionDto { Name = "Leave", Body = { Activities = { new ActivityDefinition { Name = "Ask" } } } };
        // A new definition is version 1 and unpublished, and the runtime refuses to start an
        // instance of it.
        var id = (await _host.Run<IWorkflowDefinitionService, Response<int>>(s => s.CreateAsync(dto, "admin"))).Data;

        var stored = (await GetAsync(id)).Data;
        // The body is stored as a structure, so the activity named in the DTO comes back by name.
        Assert.Equal(("Leave", 1, "Ask"), (stored.Name, stored.Version, stored.Body.Activities.Single().Name));
        Assert.False(stored.IsPublished);
        var start = await _host.Run<IWorkflowRuntime, Response<int>>(r =>
            r.StartWorkflowInstanceAsync(new() { DefinitionId = id, Inputs = new() }));
        Assert.False(start.Succeeded);
    }

    [Fact]
    public async Task UpdateChangesNameCodePatternDescriptionAndBody()
    {
        var id = await _host.PublishAsync(TestHost.ApprovalBody);
        // The update replaces the whole body. The new body holds one input and no activities, so
        // the stored activities become empty.
        var dto = new WorkflowDefinitionDto { Name = "Renamed", CodePattern = "P-#", Description = "new", Body = { Inputs = { new WorkflowInput { Name = "X" } } } };

        Assert.True((await _host.Run<IWorkflowDefinitionService, Response<bool>>(s => s.UpdateAsync(id, dto))).Data);

        var stored = (await GetAsync(id)).Data;
        Assert.Equal(("Renamed", "P-#", "new", "X"), (stored.Name, stored.CodePattern, stored.Description, stored.Body.Inputs.Single().Name));
        Assert.Empty(stored.Body.Activities);
    }

    [Fact]
    public async Task DeleteIsSoftAndASecondDeleteIsReported()
    {
        var id = await _host.PublishAsync(TestHost.ApprovalBody);

        Assert.True((await _host.Run<IWorkflowDefinitionService, Response<bool>>(s => s.DeleteAsync(id))).Succeeded);
        // A second delete fails with an "already deleted" message, and a deleted definition can no
        // longer be read.
        var again = await _host.Run<IWorkflowDefinitionService, Response<bool>>(s => s.DeleteAsync(id));

        Assert.False(again.Succeeded);
        Assert.Contains("already deleted", again.ErrorList.Single());
        Assert.False((await GetAsync(id)).Succeeded);
    }

    [Fact]
    public async Task ADeletedDefinitionIsNeitherUpdatedNorPublished()
    {
        var id = await _host.PublishAsync(TestHost.ApprovalBody);
        await _host.Run<IWorkflowDefinitionService>(s => s.DeleteAsync(id));

        // Update and publish both fail on a deleted definition.
        Assert.False((await _host.Run<IWorkflowDefinitionService, Response<bool>>(s => s.UpdateAsync(id, new WorkflowDefinitionDto { Name = "x" }))).Succeeded);
        Assert.False((await _host.Run<IWorkflowDefinitionService, Response<bool>>(s => s.PublishAsync(id))).Succeeded);
    }

    [Fact]
    public async Task GetReturnsTheBodyAsStored()
    {
        var id = await _host.PublishAsync(TestHost.ApprovalBody);

        var body = (await GetAsync(id)).Data.Body;

        // The approval body holds Request, Review and Done. Its second transition carries Amount >
        // 100, and the first activity's user comes from the Requester variable.
        Assert.Equal(["Request", "Review", "Done"], body.Activities.Select(a => a.Name));
        Assert.Equal("Amount > 100", body.Transitions[1].ConditionExpression);
        Assert.Equal("Vars[\"Requester\"].ToString()", body.Activities[0].AssignedToUserId!.Expression);
    }

    [Fact]
    public async Task ListLeavesOutDeletedDefinitionsUnlessAsked()
    {
        var kept = await _host.PublishAsync(TestHost.ApprovalBody);
        var deleted = await _host.PublishAsync(TestHost.ApprovalBody);
        await _host.Run<IWorkflowDefinitionService>(s => s.DeleteAsync(deleted));

        // Without the flag the list leaves out deleted definitions. With true it returns them too,
        // in the order they were created.
        var active = (await _host.Run<IWorkflowDefinitionService, Response<List<WorkflowDefinitionShortDto>>>(s => s.GetListAsync())).Data;
        var all = (await _host.Run<IWorkflowDefinitionService, Response<List<WorkflowDefinitionShortDto>>>(s => s.GetListAsync(true))).Data;

        Assert.Equal([kept], active.Select(d => d.Id));
        Assert.Equal([kept, deleted], all.Select(d => d.Id));
    }

    [Fact]
    public async Task OnlyAPublishedDefinitionCanBeStarted()
    {
        var id = await _host.PublishAsync(TestHost.ApprovalBody);

        // Starting a published definition yields a positive instance id.
        Assert.True(await _host.StartAsync(id) > 0);
    }
}
