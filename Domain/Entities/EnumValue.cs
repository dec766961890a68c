namespace AlveNia.Domain.Entities;

/// <summary>
/// A status value with its Persian caption.
/// </summary>
public class EnumValue
{
    public int Id { get; set; }
    public string? Name { get; set; }
}
