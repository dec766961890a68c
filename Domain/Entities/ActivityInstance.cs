/*
 * An activity instance row: its workflow instance, the activity of the definition body it runs,
 * its status code, its times with Persian-calendar text copies, and its assignee.
 */
namespace AlveNia.Domain.Entities;

/// <summary>
/// One run of an activity of a definition's body within a workflow instance.
/// </summary>
public class ActivityInstance
{
    public int Id { get; set; }
    public int WorkflowInstanceId { get; set; }
    public WorkflowInstance? WorkflowInstance { get; set; }
    /// <summary>
    /// A Guid of an activity in the definition body's JSON, not a foreign key to a table.
    /// </summary>
    public Guid ActivityDefinitionId { get; set; }
    public int StatusId { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedAtFa { get; set; }
    public DateTime? StartedAt { get; set; }
    public string? StartedAtFa { get; set; }
    public string? StartedBy { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? CompletedAtFa { get; set; }
    public string? AssignedToUserId { get; set; }
    public string? AssignedToRoleId { get; set; }
    public string? AssignedToOrgId { get; set; }
    public string? ForkGroupId { get; set; }
    /// <summary>
    /// Stored as one JSON text column through the conversion in ApplicationDbContext.
    /// </summary>
    public Dictionary<string, object>? Properties { get; set; }
}
