/*
 * Request to start a workflow instance from a definition Id, with a title, starter, inputs,
 * correlation Id and optional parent instance Ids.
 */
using System.Collections.Generic;

namespace AlveNia.Application.Dtos.WorkflowRuntime
{
    public class StartWorkflowInstanceRequestDto
    {
        public int DefinitionId { get; set; }
        public string Title { get; set; } = string.Empty;
        public string? StartedById { get; set; }
        public string? StartedBy { get; set; } = null;
        /// <summary>
        /// Inputs has no default, so it is null unless set.
        /// </summary>
        public Dictionary<string, object> Inputs { get; set; }
        public string? CorrelationId { get; set; }
        public int? ParentWorkflowInstanceId { get; set; }
        public int? ParentActivityInstanceId { get; set; }
    }
}
