/*
 * Holds two data shapes for activity comments: the outcome of completing an activity, returned by
 * IActivityInstanceService.CompleteAsync, and a read model of one comment with its author, times
 * and attached file.
 */
using AlveNia.Application.Dtos.AttachFile;
using System;

namespace AlveNia.Application.Dtos.ActivityInstanceComment
{
    public class CompleteResult
    {
        /// <summary>
        /// The constructor sets both properties at once; they stay settable afterwards.
        /// </summary>
        public CompleteResult(bool isCompeleted, string executeActionScriptResult)
        {
            IsCompeleted = isCompeleted;
            ExecuteActionScriptResult = executeActionScriptResult;
        }

        public bool IsCompeleted { get; set; }
        public string ExecuteActionScriptResult { get; set; }
    }

    public class GetActivityInstanceCommentResponseDto
    {
        public int Id { get; set; }
        public string Comment { get; set; }
        public int ActivityInstanceId { get; set; }
        public string ActivityDefinitionName { get; set; }
        public string CreatedBy { get; set; } = string.Empty;
        public string CreatedByName { get; set; } = string.Empty;
        public DateTime CreatedAt { get; set; }
        public string CreatedAtFa { get; set; }
        public AttachFileResponseDto AttachFile { get; set; }
    }
}
