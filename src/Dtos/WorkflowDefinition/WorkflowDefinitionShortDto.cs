/*
 * List form of a workflow definition: the same header fields as the full definition without
 * CodePattern and Body, starting unpublished and active.
 */
using System;

namespace AlveNia.Application.Dtos.WorkflowDefinition
{
    public class WorkflowDefinitionShortDto
    {
        public int Id { get; set; }
        public int Version { get; set; }
        public string? Name { get; set; } = null;
        public string? BusinessType { get; set; } = null;
        public bool IsPublished { get; set; } = false;
        public bool IsActive { get; set; } = true;
        public string? Description { get; set; }
        public DateTime CreatedAt { get; set; }
        public string CreatedBy { get; set; }
    }
}
