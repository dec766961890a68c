using System.ComponentModel.DataAnnotations.Schema;

namespace AlveNia.Domain.Entities;

/// <summary>
/// A stored workflow definition; its body is kept as JSON in RawDefinitionJson and parsed into Body
/// by the services.
/// </summary>
public class WorkflowDefinition
{
    public int Id { get; set; }
    public string? Name { get; set; }
    public int Version { get; set; }
    public string? Description { get; set; }
    public string CodePattern { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
    public string? CreatedBy { get; set; }
    public bool IsActive { get; set; }
    public bool IsDelete { get; set; }
    public bool IsPublished { get; set; }
    public string RawDefinitionJson { get; set; } = string.Empty;

    [NotMapped]
    public WorkflowDefinitionBody? Body { get; set; }
}
