/*
 * Compact list item for a workflow instance, as returned by GetListAsync: status, creation and
 * completion times, business state and current activity name.
 */
using System;

namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class WorkflowInstanceShortDto
    {
        public int Id { get; set; }
        public int StatusId { get; set; } = 0;
        public DateTime CreatedAt { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string CurrentBusinessState { get; set; }
        public string WorkflowDefinitionName { get; set; }
        public string CurrentActivityName { get; set; }
    }
}
