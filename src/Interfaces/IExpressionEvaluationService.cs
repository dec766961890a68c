namespace AlveNia.Application.Interfaces
{
    /// <summary>
    /// Marks the expression evaluation service; its conditions are evaluated through static calls.
    /// </summary>
    public interface IExpressionEvaluationService
    {
    }
}
