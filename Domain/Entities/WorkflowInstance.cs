/*
 * An instance row of a definition, optionally the child of another instance's activity. Its
 * variables live in two forms: the VariablesJson column, which is stored, and the unmapped
 * WorkflowInstanceVariableValues object. LoadVariablesFromJson must be called after loading the
 * row, and SaveVariablesToJson before saving it, or changes to the object are lost.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Newtonsoft.Json;

namespace AlveNia.Domain.Entities;

public class WorkflowInstance
{
    public int Id { get; set; }
    public int WorkflowDefinitionId { get; set; }
    public WorkflowDefinition? WorkflowDefinition { get; set; }
    public string? Title { get; set; }
    public string? Code { get; set; }
    public int StatusId { get; set; }
    public string? CurrentBusinessState { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedAtFa { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime? CompletedAt { get; set; }
    public string? CompletedAtFa { get; set; }
    public string? CorrelationId { get; set; }
    public int? ParentWorkflowInstanceId { get; set; }
    public int? ParentActivityInstanceId { get; set; }
    /// <summary>
    /// The default "{}" loads as three empty scopes.
    /// </summary>
    public string VariablesJson { get; set; } = "{}";

    [NotMapped]
    public WorkflowInstanceVariableValues WorkflowInstanceVariableValues { get; set; } = new();

    public void LoadVariablesFromJson()
    {
        // The JSON text "null" deserializes to null, and the fallback turns it into empty scopes.
        // Values come back as Json.NET types, so 1200 comes back as a long.
        WorkflowInstanceVariableValues = JsonConvert.DeserializeObject<WorkflowInstanceVariableValues>(VariablesJson) ?? new();
    }

    public void SaveVariablesToJson()
    {
        VariablesJson = JsonConvert.SerializeObject(WorkflowInstanceVariableValues);
    }
}

/// <summary>
/// The three scopes of an instance's variables: the inputs it was started with, its working
/// variables, and its outputs.
/// </summary>
public class WorkflowInstanceVariableValues
{
    public Dictionary<string, object> InputValues { get; set; } = new();
    public Dictionary<string, object> VariableValues { get; set; } = new();
    public Dictionary<string, object> OutputValues { get; set; } = new();
}
