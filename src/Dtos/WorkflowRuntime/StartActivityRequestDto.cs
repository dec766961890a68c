/*
 * Request to start one activity instance, carrying a UserId, RoleId and OrgId.
 */
namespace AlveNia.Application.Dtos.WorkflowRuntime
{
    public class StartActivityRequestDto
    {
        public int ActivityInstanceId { get; set; }
        public string UserId { get; set; }
        public string RoleId { get; set; }
        public string OrgId { get; set; }
    }
}
