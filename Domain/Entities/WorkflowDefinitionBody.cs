/*
 * Describes a definition's body as JSON-shaped classes: activities, the transitions that link them
 * by activity Guid, named inputs and variables with defaults, and actions run before the first
 * activity. Activities and transitions carry expressions and scripts that are evaluated against a
 * WorkflowContext. The rvnviwListAcitvityNames view reads Id, Name, Code, FormUrl, IsNewPage and
 * FormType straight from the stored JSON, so renaming those properties changes what the view
 * returns.
 */
using AlveNia.Domain.Enums;

namespace AlveNia.Domain.Entities;

/// <summary>
/// The JSON body of a definition: its activities, the transitions between them, its inputs and
/// variables, and the actions run before the first activity.
/// </summary>
public class WorkflowDefinitionBody
{
    public List<ActivityDefinition> Activities { get; set; } = new();
    public List<Transition> Transitions { get; set; } = new();
    public List<WorkflowInput> Inputs { get; set; } = new();
    public List<WorkflowVariable> Variables { get; set; } = new();
    public List<ActivityAction>? BeforeRun { get; set; }
}

public class WorkflowInput
{
    public string Name { get; set; } = string.Empty;
}

public class WorkflowVariable
{
    public string Name { get; set; } = string.Empty;
    public object? DefaultValue { get; set; }
}

public class ActivityDefinition
{
    /// <summary>
    /// Transitions refer to this Guid through FromActivityId and ToActivityId; the view upper-cases
    /// it to match how EF stores Guids.
    /// </summary>
    public Guid Id { get; set; }
    public string? Name { get; set; }
    public string? Code { get; set; }
    public ActivityType Type { get; set; }
    public int SequenceNumber { get; set; }
    public bool IsStartActivity { get; set; }
    public string? BusinessState { get; set; }
    /// <summary>
    /// An expression rather than a fixed id, e.g. Vars["Requester"].ToString(); role and org are
    /// plain strings.
    /// </summary>
    public WorkflowExpression<string>? AssignedToUserId { get; set; }
    public string? AssignedToRoleId { get; set; }
    public string? AssignedToOrgId { get; set; }
    public List<ActivityAction> Actions { get; set; } = new();
    public List<ActivityActionForm> ActionForms { get; set; } = new();
    public string? CompletePreCondition { get; set; }
    public string? CompletePreConditionErrorMessage { get; set; }
    public JoinCondition? JoinCondition { get; set; }
    public int? SubWorkflowDefinitionId { get; set; }
    public string? ItemVariableName { get; set; }
    public string? FormUrl { get; set; }
    /// <summary>
    /// Nullable so the JSON can leave it out; the view then gives NULL, and for true or false it
    /// gives the text 'true' or 'false'.
    /// </summary>
    public bool? IsNewPage { get; set; }
    public int? FormType { get; set; }
}

public class Transition
{
    public Guid Id { get; set; }
    public Guid FromActivityId { get; set; }
    public Guid ToActivityId { get; set; }
    public string? ActionName { get; set; }
    public string? ConditionExpression { get; set; }
    /// <summary>
    /// Evaluated as an int expression, e.g. "60" for one minute.
    /// </summary>
    public WorkflowExpression<int>? TimerDelayInSecond { get; set; }
}

/// <summary>
/// A C# script run for an action; ScriptDllFileNames are assemblies beside the program that it
/// references.
/// </summary>
public class ActivityAction
{
    public string? ActionName { get; set; }
    public string CodeScript { get; set; } = string.Empty;
    /// <summary>
    /// File names of assemblies next to the program that the script references.
    /// </summary>
    public List<string> ScriptDllFileNames { get; set; } = new();
    public ActionFailurePolicy FailurePolicy { get; set; }
}

public class ActivityActionForm
{
    public string? ActionName { get; set; }
    public string? FormUrl { get; set; }
    public bool IsNewPage { get; set; }
}

public class JoinCondition
{
    /// <summary>
    /// AND or OR, the two JoinType members.
    /// </summary>
    public JoinType Type { get; set; }
}
