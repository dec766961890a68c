/*
 * One log entry of a workflow instance, tied to one activity instance and optionally to a
 * transition and an activity status.
 */
namespace AlveNia.Domain.Entities;

public class ExecutionLog
{
    public int Id { get; set; }
    public int WorkflowInstanceId { get; set; }
    public WorkflowInstance? WorkflowInstance { get; set; }
    public int ActivityInstanceId { get; set; }
    public ActivityInstance? ActivityInstance { get; set; }
    /// <summary>
    /// When set, this holds an ActivityStatus code such as 1022.
    /// </summary>
    public int? ActivityStatusId { get; set; }
    public Guid? TransitionId { get; set; }
    public string? Type { get; set; }
    public string? Message { get; set; }
    public string? UserId { get; set; }
    public DateTime Timestamp { get; set; }
    public string? TimestampFa { get; set; }
}
