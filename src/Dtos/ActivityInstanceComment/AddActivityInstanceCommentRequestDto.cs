/*
 * Carries what is needed to add a comment to an activity instance: the text, a privacy flag, the
 * creator and an optional attached file.
 */
using AlveNia.Application.Dtos.AttachFile;

namespace AlveNia.Application.Dtos.ActivityInstanceComment
{
    public class AddActivityInstanceCommentRequestDto
    {
        public int ActivityInstanceId { get; set; }
        public string Comment { get; set; } = string.Empty;
        public bool IsPrivate { get; set; } = false;
        public string CreatedBy { get; set; } = string.Empty;
        public AttachFileRequestDto? AttachFile { get; set; } = null;
    }
}
