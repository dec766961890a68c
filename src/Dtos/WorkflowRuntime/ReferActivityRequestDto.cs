/*
 * Request to refer one activity instance, made by UserId, to the users named in UserIdsToAssign,
 * with a comment.
 */
namespace AlveNia.Application.Dtos.WorkflowRuntime
{
    public class ReferActivityRequestDto
    {
        public int ActivityInstanceId { get; set; }
        public string UserId { get; set; }
        public string UserIdsToAssign { get; set; } // کاربرانی که باید ارجاع داده شوند  
        public string Comment { get; set; }
    }
}
