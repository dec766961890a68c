/*
 * Snapshot of one workflow instance for display: its status and times, its definition name, and
 * the current activity with its status, comment and form details. Each of the three times is given
 * both as a DateTime and as a string whose name ends in Fa.
 */
using System;

namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class WorkflowInstanceCurrentStatusResponseDto
    {
        public int Id { get; set; }
        public string Title { get; set; }
        public int StatusId { get; set; } = 0;
        public string StatusNameFa { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedAtFa { get; set; }
        public DateTime? CompletedAt { get; set; }
        public string CompletedAtFa { get; set; }
        public string CurrentBusinessState { get; set; }
        public string WorkflowDefinitionName { get; set; }
        /// <summary>
        /// The current activity Id, status Id and status time are nullable and stay null unless
        /// set.
        /// </summary>
        public int? CurrentActivityInstanceId { get; set; }
        public string CurrentActivityName { get; set; }
        public string CurrentActivityCode { get; set; }
        public int? CurrentActivityStatusId { get; set; }
        public string CurrentActivityStatusNameFa { get; set; }
        public DateTime? CurrentActivityStatusCreatedAt { get; set; }
        public string CurrentActivityStatusCreatedAtFa { get; set; }
        /// <summary>
        /// StartedBy and ActivityComment are the only reference-type fields declared nullable.
        /// </summary>
        public string? StartedBy { get; set; }
        public string? ActivityComment { get; set; }
        public string FormUrl { get; set; }
        public bool? IsNewPage { get;set; }
        public int? FormType { get;set; }

    }
}
