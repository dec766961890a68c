/*
 * Queries for the comment service, each built as one IQueryable over the repositories and run
 * once. Activity runs are found by workflow instance and activity definition. Comment lists all
 * pass through Visible before their own filter, so the deletion and privacy rule is the same in
 * every list. Files are read by a list of ids and returned with base64 data.
 */
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.AttachFile;
using AlveNia.Domain.Entities;
using Microsoft.EntityFrameworkCore;

namespace AlveNia.Application.Common
{
    /// <summary>
    /// Queries of the comment service over the repositories. Comments are left out when deleted,
    /// and private ones unless the user created them or has private access.
    /// </summary>
    public static class RepositoryExtensions
    {
        /// <summary>
        /// The runs of the activity of the given activity instance: same workflow instance, same
        /// activity definition.
        /// </summary>
        public static Task<List<ActivityInstance>> GetByActivityId(this IRepository<ActivityInstance> repository, int activityInstanceId)
        {
            // Not run here; it becomes a subquery of the next statement, so the whole lookup is
            // one round trip.
            var runs = repository.Query(x => x.Id == activityInstanceId);
            // For instance 7 of activity A in workflow 3, this returns every instance of A in
            // workflow 3, 7 included; an unknown id gives an empty list.
            return repository.Query(x => runs.Any(r => r.WorkflowInstanceId == x.WorkflowInstanceId && r.ActivityDefinitionId == x.ActivityDefinitionId))
                .ToListAsync();
        }

        public static Task<List<ActivityInstanceComment>> GetByActivityInstanceId(this IRepository<ActivityInstanceComment> repository, int activityInstanceId, string userId, bool withPrivateAccess)
        {
            return Visible(repository, userId, withPrivateAccess).Where(x => x.ActivityInstanceId == activityInstanceId).ToListAsync();
        }

        public static Task<List<ActivityInstanceComment>> GetByWorkflowInstanceId(this IRepository<ActivityInstanceComment> repository, int workflowInstanceId, string userId, bool withPrivateAccess)
        {
            // The navigation in the filter is translated to a join; the ! only silences the
            // compiler.
            return Visible(repository, userId, withPrivateAccess).Where(x => x.ActivityInstance!.WorkflowInstanceId == workflowInstanceId).ToListAsync();
        }

        public static Task<List<ActivityInstanceComment>> GetByWorkflowInstanceIdAndActivityDefinationId(this IRepository<ActivityInstanceComment> repository, int workflowInstanceId, string activityDefinationId, string userId, bool withPrivateAccess)
        {
            // Throws FormatException on text that is not a Guid, before any query runs; upper and
            // lower case both parse.
            var activityDefinitionId = Guid.Parse(activityDefinationId);
            return Visible(repository, userId, withPrivateAccess)
                .Where(x => x.ActivityInstance!.WorkflowInstanceId == workflowInstanceId && x.ActivityInstance.ActivityDefinitionId == activityDefinitionId)
                .ToListAsync();
        }

        /// <summary>
        /// The files of the given ids, with their data in base64.
        /// </summary>
        public static async Task<List<AttachFileResponseDto>> GetAllByIdsAsDto(this IRepository<AttachFile> repository, List<Guid> ids)
        {
            // Contains becomes an SQL IN; ids with no row are dropped, an empty list gives no
            // files, and the order is the database's.
            var files = await repository.Query(x => ids.Contains(x.Id)).ToListAsync();
            return files.Select(x => new AttachFileResponseDto
            {
                Id = x.Id,
                FileName = x.FileName,
                FileSize = x.FileSize,
                FileData = Convert.ToBase64String(x.FileData)
            }).ToList();
        }

        private static IQueryable<ActivityInstanceComment> Visible(IRepository<ActivityInstanceComment> repository, string userId, bool withPrivateAccess)
        {
            // A comment is shown when it is not deleted and is public, or the caller has private
            // access, or the caller created it; e.g. alice's private comment reaches bob only when
            // withPrivateAccess is true.
            return repository.Query(x => !x.IsDelete && (!x.IsPrivate || withPrivateAccess || x.CreatedBy == userId));
        }
    }
}
