/*
 * Result of IWorkflowRuntime.getWorkflowInstanceDataByPkf: the matching workflow instance,
 * activity instance and activity definition ids.
 */
using System;

namespace AlveNia.Application.Dtos.WorkflowInstance
{
    public class WorkflowInstanceDataByPkfResultDto
    {
        public int WorkflowInstanceId { get; set; }
        public int ActivityInstanceId { get; set; }
        public Guid ActivityDefinitionId { get; set; }
    }
}
