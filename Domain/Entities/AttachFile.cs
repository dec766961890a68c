/*
 * An uploaded file's raw bytes, name and size; FileData starts empty.
 */
namespace AlveNia.Domain.Entities;

public class AttachFile
{
    public Guid Id { get; set; }
    public string? FileName { get; set; }
    public byte[] FileData { get; set; } = [];
    public long FileSize { get; set; }
}
