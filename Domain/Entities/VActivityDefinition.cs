namespace AlveNia.Domain.Entities;

/// <summary>
/// A row of the view rvnviwListAcitvityNames: one activity of a definition's body.
/// </summary>
public class VActivityDefinition
{
    public int WorkflowDefinitionId { get; set; }
    public Guid ActivityId { get; set; }
    public string? ActivityName { get; set; }
    public string? ActivityCode { get; set; }
    public string? FormUrl { get; set; }
    public string? IsNewPage { get; set; }
    public int? FormType { get; set; }
}
