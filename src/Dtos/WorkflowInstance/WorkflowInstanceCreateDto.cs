/*
 * Request to create a workflow instance from a definition Id; Inputs starts as an empty dictionary
 * but may be set to null.
 */
using System.Collections.Generic;

namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class WorkflowInstanceCreateDto
    {
        public int WorkflowDefinitionId { get; set; }
        public string StartedBy { get; set; } = string.Empty;
        public string? StartedById { get; set; } = null;
        public Dictionary<string, object>? Inputs { get; set; } = new();
    }
}
