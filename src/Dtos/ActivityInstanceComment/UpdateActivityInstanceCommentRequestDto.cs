/*
 * Carries an edit to an existing comment, picked by Id; the attached file is optional and privacy
 * defaults to false.
 */
using AlveNia.Application.Dtos.AttachFile;
namespace AlveNia.Application.Dtos.ActivityInstanceComment
{
    public class UpdateActivityInstanceCommentRequestDto
    {
        public int Id { get; set; }
        public string Comment { get; set; } = string.Empty;
        public bool IsPrivate { get; set; } = false;
        public string UpdatedBy { get; set; } = string.Empty;
        public AttachFileRequestDto? AttachFile { get; set; } = null;
    }
}
