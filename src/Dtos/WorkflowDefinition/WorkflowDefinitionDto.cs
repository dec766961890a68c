/*
 * Carries a full workflow definition for the create, update and read calls of
 * IWorkflowDefinitionService, including its Body. New objects start unpublished and active, with
 * an empty body object rather than null.
 */
using System;
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Dtos.WorkflowDefinition
{
    public class WorkflowDefinitionDto
    {
        public int Id { get; set; }
        public int Version { get; set; }
        public string? Name { get; set; } = null;
        public string? CodePattern { get; set; } = null;
        public string? BusinessType { get; set; } = null;
        public DateTime CreatedAt { get; set; }   
        public string CreatedBy { get; set; }
        public bool IsPublished { get; set; } = false;
        public bool IsActive { get; set; } = true;
        public string? Description { get; set; }
        public WorkflowDefinitionBody Body { get; set; } = new WorkflowDefinitionBody();
    }
}
