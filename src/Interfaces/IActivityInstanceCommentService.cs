/*
 * Contract for comments on activity instances: create, update, delete and read one by id, list
 * them by activity, by workflow instance, or by workflow instance plus activity definition, and
 * fetch an attached file by its Guid. Results come wrapped in Response objects, and the list
 * queries take the caller's user id and a private-access flag.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Interfaces;

public interface IActivityInstanceCommentService
{
    Task<Response<int>> CreateAsync(AddActivityInstanceCommentRequestDto dto);
    Task<Response<bool>> UpdateAsync(UpdateActivityInstanceCommentRequestDto dto);
    Task<Response<bool>> DeleteAsync(int id, string DeletedBy = "");
    Task<Response<GetActivityInstanceCommentResponseDto>> GetByIdAsync(int id);
    /// <summary>
    /// The implementation passes id to ActivityInstances.GetByActivityId and then picks one of the
    /// returned instances.
    /// </summary>
    Task<Response<List<GetActivityInstanceCommentResponseDto>>> GetByActivityInstanceIdAsync(int id ,string userId, bool withPrivateAccess);
    Task<Response<List<GetActivityInstanceCommentResponseDto>>> GetByWorkflowInstanceIdAsync(int id ,string userId, bool withPrivateAccess);
    Task<Response<List<GetActivityInstanceCommentResponseDto>>> GetByWorkflowInstanceIdAndActivityDefinationIdAsync(int id , string activityDefinationId,string userId, bool withPrivateAccess);
    Task<Response<AttachFile>> GetFileByFileIdAsync(Guid id);
}
