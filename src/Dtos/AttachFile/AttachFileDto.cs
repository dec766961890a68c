namespace AlveNia.Application.Dtos.AttachFile
{
    /// <summary>
    /// A file attached to a comment; FileData is the file's bytes in base64.
    /// </summary>
    public class AttachFileRequestDto
    {
        public string? FileName { get; set; }
        public string FileData { get; set; } = string.Empty;
    }

    public class AttachFileResponseDto
    {
        public Guid? Id { get; set; }
        public string? FileName { get; set; }
        public long FileSize { get; set; }
        public string? FileData { get; set; }
    }
}
