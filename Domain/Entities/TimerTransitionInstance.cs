namespace AlveNia.Domain.Entities;

/// <summary>
/// A timed transition waiting on an activity instance; due once ExecuteAfter has passed.
/// </summary>
public class TimerTransitionInstance
{
    public int Id { get; set; }
    public int ActivityInstanceId { get; set; }
    public ActivityInstance? ActivityInstance { get; set; }
    public Guid TransitionId { get; set; }
    public DateTime ExecuteAfter { get; set; }
    public DateTime CreatedAt { get; set; }
    public bool IsCanceled { get; set; }
    public DateTime? CanceledAt { get; set; }
    public bool IsExecuted { get; set; }
    public DateTime? ExecutedAt { get; set; }
}
