namespace AlveNia.Application.Dtos.WorkflowInstance
{
    /// <summary>
    /// An instance with the inputs it was started with.
    /// </summary>
    public class WorkflowInstanceDto
    {
        public int Id { get; set; }
        public int WorkflowDefinitionId { get; set; }
        public string? Title { get; set; }
        public int StatusId { get; set; }
        public DateTime CreatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string? CurrentBusinessState { get; set; }
        public Dictionary<string, object> Inputs { get; set; } = new();
    }
}
