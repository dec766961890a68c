/*
 * One row of a workflow instance's progress list, as returned by GetProgressAsync: an activity,
 * its status name, its SequenceNumber, and a nullable instance Id and creation time.
 */
using System;

namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class WorkflowInstanceProgressResponseDto
    {
        public int? ActivityInstanceId { get; set; }
        public Guid ActivityId { get; set; }
        public string ActivityName { get; set; }
        public string ActivityCode { get; set; }
        public string ActivityStatusName { get; set; }
        public int SequenceNumber { get; set; }
        public DateTime? CreatedAt { get; set; }
        public string CreatedAtFa { get; set; }
    }
}
