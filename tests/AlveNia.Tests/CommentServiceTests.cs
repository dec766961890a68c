/*
 * Tests the activity instance comment service. It covers adding comments with or without a base64
 * file, reading them back, updating, soft deleting, and listing with private comments filtered by
 * user. AddAsync publishes and starts one instance the first time it runs and puts every later
 * comment on that instance's first activity. As a result, _instanceId and _activityId are shared
 * by all calls within a test.
 */
using System.Text;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Application.Dtos.AttachFile;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using CleanArchitecture.Application.Common.Models;

namespace AlveNia.Tests;

public class CommentServiceTests : IDisposable
{
    private readonly TestHost _host = new();
    private int _instanceId;
    private int _activityId;

    public void Dispose() => _host.Dispose();

    /// <summary>
    /// Encodes the text as UTF-8 and then as base64, the form in which FileData is both sent and
    /// returned.
    /// </summary>
    private static AttachFileRequestDto File(string text) =>
        new() { FileName = "note.txt", FileData = Convert.ToBase64String(Encoding.UTF8.GetBytes(text)) };

    private async Task<int> AddAsync(string comment, AttachFileRequestDto? file = null, bool isPrivate = false, string user = "u1")
    {
        // Zero means no instance has been started yet in this test.
        if (_instanceId == 0)
        {
            _instanceId = await _host.StartAsync(await _host.PublishAsync(TestHost.ApprovalBody));
            _activityId = (await _host.CurrentAsync(_instanceId)).Id;
        }
        return (await _host.Run<IActivityInstanceCommentService, Response<int>>(s => s.CreateAsync(new AddActivityInstanceCommentRequestDto
        {
            ActivityInstanceId = _activityId, Comment = comment, IsPrivate = isPrivate, CreatedBy = user, AttachFile = file
        }))).Data;
    }

    private Task<GetActivityInstanceCommentResponseDto> GetAsync(int id) =>
        _host.Run<IActivityInstanceCommentService, GetActivityInstanceCommentResponseDto>(async s => (await s.GetByIdAsync(id)).Data);

    /// <summary>
    /// Always sets the text to "edited". A null file removes an existing attachment.
    /// </summary>
    private Task<Response<bool>> UpdateAsync(int id, string user, AttachFileRequestDto? file) =>
        _host.Run<IActivityInstanceCommentService, Response<bool>>(s => s.UpdateAsync(new UpdateActivityInstanceCommentRequestDto
        {
            Id = id, Comment = "edited", UpdatedBy = user, AttachFile = file
        }));

    [Fact]
    public async Task AddWithAndWithoutAFileAndGetWithTheActivityName()
    {
        var plain = await AddAsync("no file");
        var withFile = await AddAsync("with file", File("hello"));

        Assert.Null((await GetAsync(plain)).AttachFile);
        var comment = await GetAsync(withFile);
        // The comment is read back with its activity definition's name, Request for the first
        // activity.
        Assert.Equal(("with file", "Request", "u1"), (comment.Comment, comment.ActivityDefinitionName, comment.CreatedBy));
        // FileSize counts decoded bytes, so "hello" is 5 UTF-8 bytes. FileData returns the same
        // base64 that was sent.
        Assert.Equal(("note.txt", File("hello").FileData, 5L), (comment.AttachFile.FileName, comment.AttachFile.FileData, comment.AttachFile.FileSize));
    }

    [Fact]
    public async Task UpdateReplacesAddsAndRemovesTheFile()
    {
        var withFile = await AddAsync("with file", File("old"));
        var plain = await AddAsync("plain");
        var fileId = (await GetAsync(withFile)).AttachFile.Id!.Value;

        Assert.True((await UpdateAsync(withFile, "u1", File("new"))).Succeeded);
        Assert.Equal(("edited", File("new").FileData), ((await GetAsync(withFile)).Comment, (await GetAsync(withFile)).AttachFile.FileData));
        // Replacing the file keeps its Id; only the content changes.
        Assert.Equal(fileId, (await GetAsync(withFile)).AttachFile.Id);

        await UpdateAsync(plain, "u1", File("added"));
        Assert.Equal(File("added").FileData, (await GetAsync(plain)).AttachFile.FileData);

        // Passing null detaches the file and removes its record, so fetching the old Id yields
        // null Data.
        await UpdateAsync(withFile, "u1", null);
        Assert.Null((await GetAsync(withFile)).AttachFile);
        Assert.Null((await _host.Run<IActivityInstanceCommentService, Response<AttachFile>>(s => s.GetFileByFileIdAsync(fileId))).Data);
    }

    [Fact]
    public async Task OnlyTheCreatorChangesACommentAndOnlyWhileItsActivityIsOpen()
    {
        var id = await AddAsync("mine");

        // Another user's update or delete throws ApplicationException rather than returning a
        // failed Response.
        await Assert.ThrowsAsync<ApplicationException>(() => UpdateAsync(id, "u2", null));
        await Assert.ThrowsAsync<ApplicationException>(() => _host.Run<IActivityInstanceCommentService>(s => s.DeleteAsync(id, "u2")));

        // Executing send completes the comment's activity. After that even the creator's update
        // throws, with a "not found or deleted" message.
        await _host.ClaimAndExecuteAsync(_instanceId, "u1", "send");
        var error = await Assert.ThrowsAsync<ApplicationException>(() => UpdateAsync(id, "u1", null));
        Assert.Contains("not found or deleted", error.Message);
    }

    [Fact]
    public async Task DeleteIsSoft()
    {
        var id = await AddAsync("to delete");

        // After the soft delete the comment cannot be fetched. It is also left out of the
        // activity's list, even with the flag set that shows others' private comments.
        Assert.True((await _host.Run<IActivityInstanceCommentService, Response<bool>>(s => s.DeleteAsync(id, "u1"))).Data);

        Assert.False((await _host.Run<IActivityInstanceCommentService, Response<GetActivityInstanceCommentResponseDto>>(s => s.GetByIdAsync(id))).Succeeded);
        Assert.Empty(await _host.Run<IActivityInstanceCommentService, List<GetActivityInstanceCommentResponseDto>>(async s =>
            (await s.GetByActivityInstanceIdAsync(_activityId, "u1", true)).Data));
    }

    [Fact]
    public async Task ListsByActivityAndWorkflowHidePrivateCommentsOfOthers()
    {
        var open = await AddAsync("open", File("x"));
        var hidden = await AddAsync("private", isPrivate: true, user: "u2");
        // This is the definition id of the first activity, on which both comments were made. A
        // random id matches nothing.
        var definitionId = "a0000000-0000-0000-0000-000000000001";

        Task<List<int>> ListAsync(Func<IActivityInstanceCommentService, Task<Response<List<GetActivityInstanceCommentResponseDto>>>> list) =>
            _host.Run<IActivityInstanceCommentService, List<int>>(async s => (await list(s)).Data.Select(c => c.Id).ToList());

        // With the flag false, u1 sees only the open comment, while u2 also sees its own private
        // one. With the flag true, others' private comments show too, and u3 without it sees only
        // the open one.
        Assert.Equal([open], await ListAsync(s => s.GetByActivityInstanceIdAsync(_activityId, "u1", false)));
        Assert.Equal([open, hidden], await ListAsync(s => s.GetByActivityInstanceIdAsync(_activityId, "u2", false)));
        Assert.Equal([open, hidden], await ListAsync(s => s.GetByWorkflowInstanceIdAsync(_instanceId, "u1", true)));
        Assert.Equal([open], await ListAsync(s => s.GetByWorkflowInstanceIdAsync(_instanceId, "u3", false)));
        Assert.Equal([open, hidden], await ListAsync(s => s.GetByWorkflowInstanceIdAndActivityDefinationIdAsync(_instanceId, definitionId, "u2", false)));
        Assert.Empty(await ListAsync(s => s.GetByWorkflowInstanceIdAndActivityDefinationIdAsync(_instanceId, Guid.NewGuid().ToString(), "u2", false)));

        // Lists carry the attached file's base64 data, not only its name.
        var listed = await _host.Run<IActivityInstanceCommentService, GetActivityInstanceCommentResponseDto>(async s =>
            (await s.GetByActivityInstanceIdAsync(_activityId, "u1", false)).Data.Single());
        Assert.Equal(File("x").FileData, listed.AttachFile.FileData);
    }

    [Fact]
    public async Task GetFileById()
    {
        var id = await AddAsync("with file", File("content"));
        var fileId = (await GetAsync(id)).AttachFile.Id!.Value;

        var file = (await _host.Run<IActivityInstanceCommentService, Response<AttachFile>>(s => s.GetFileByFileIdAsync(fileId))).Data;

        // GetFileByFileIdAsync returns the stored entity, whose FileData holds the raw bytes
        // decoded from the base64 that was sent.
        Assert.Equal(("note.txt", "content"), (file.FileName, Encoding.UTF8.GetString(file.FileData)));
    }
}
