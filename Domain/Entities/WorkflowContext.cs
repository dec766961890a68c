using Microsoft.CodeAnalysis.CSharp.Scripting;
using Microsoft.CodeAnalysis.Scripting;

namespace AlveNia.Domain.Entities;

/// <summary>
/// The globals of action scripts and expressions: the instance's variables and a service scope.
/// </summary>
public class WorkflowContext
{
    public Dictionary<string, object> Vars { get; set; } = new();
    public IServiceProvider? Services { get; set; }
}

/// <summary>
/// A C# expression in a definition body, evaluated as a script with a WorkflowContext as globals,
/// e.g. <c>Vars["Requester"].ToString()</c> for an assignee or <c>60</c> for a timer delay.
/// </summary>
public class WorkflowExpression<T>
{
    public string Expression { get; set; } = string.Empty;

    public Task<T> EvaluateAsync(WorkflowContext context)
    {
        return CSharpScript.EvaluateAsync<T>(Expression, ScriptOptions.Default, context);
    }
}
