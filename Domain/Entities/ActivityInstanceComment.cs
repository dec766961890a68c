/*
 * A comment on one activity instance; deletion sets IsDelete, and private comments are hidden by
 * the queries in RepositoryExtensions.
 */
namespace AlveNia.Domain.Entities;

public class ActivityInstanceComment
{
    public int Id { get; set; }
    public int ActivityInstanceId { get; set; }
    public ActivityInstance? ActivityInstance { get; set; }
    public string? Comment { get; set; }
    public bool IsPrivate { get; set; }
    public bool IsDelete { get; set; }
    public string? CreatedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedAtFa { get; set; }
    public string? UpdatedBy { get; set; }
    public DateTime? UpdatedAt { get; set; }
    public string? UpdatedAtFa { get; set; }
    /// <summary>
    /// Refers to an AttachFile row by id only; no navigation property loads it.
    /// </summary>
    public Guid? AttachFileId { get; set; }
}
