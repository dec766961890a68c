namespace AlveNia.Application.Dtos.WorkflowRuntime
{
    /// <summary>
    /// Executes an activity instance with an action; Variables are written to the instance's
    /// working variables first.
    /// </summary>
    public class ExecuteActivityRequestDto
    {
        public int ActivityInstanceId { get; set; }
        public string UserId { get; set; }
        public string? ActionName { get; set; }
        public string? UserIdsToAssign { get; set; }
        public string? Comment { get; set; }
        public Dictionary<string, object> Variables { get; set; } = new();
    }
}
