/*
 * Manages comments on activity instances and their optional file attachments through the unit of
 * work, with AutoMapper converting between DTOs and entities. Attachments travel as Base64 text in
 * DTOs and as bytes in AttachFile entities, linked to a comment by AttachFileId. Update and delete
 * first go through CheckAccessAndGetOriginalEntity, which throws ApplicationException on failure,
 * while reads return a Response carrying an error or a possibly empty list. Deletion only sets
 * IsDelete, and GetByIdAsync treats such rows as missing.
 */
using AutoMapper;
using CleanArchitecture.Application.Common.Extensions;
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Common;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Application.Dtos.AttachFile;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Services;

public class ActivityInstanceCommentService : BaseService, IActivityInstanceCommentService
{
    /// <summary>
    /// Used only by GetFileByFileIdAsync; the other methods reach attachments through the unit of
    /// work.
    /// </summary>
    private readonly IDocumentService documentService;

    public ActivityInstanceCommentService(Common.Interfaces.IUnitOfWork unitOfWork,IDocumentService documentService,IMapper mapper) : base(unitOfWork, mapper)
    {
        this.documentService = documentService;
    }

    public async Task<Response<int>> CreateAsync(AddActivityInstanceCommentRequestDto dto)
    {
        var entity = _mapper.Map<ActivityInstanceComment>(dto);
        // Creation time is local server time, with a Persian-calendar copy kept alongside it.
        entity.CreatedAt = DateTime.Now;
        entity.CreatedAtFa = entity.CreatedAt.ToPersianDateTime();
        var attachFile = _mapper.Map<AttachFile>(dto.AttachFile);
        // When an attachment is given, its Base64 data is decoded (a malformed string throws
        // FormatException before anything is stored), its size is the decoded byte count, and its
        // Guid is created here so the comment can reference it before either row is saved.
        if(attachFile != null)
        {
            attachFile.FileData = Convert.FromBase64String(dto.AttachFile.FileData);
            attachFile.FileSize = attachFile.FileData.Length;
            attachFile.Id = Guid.NewGuid();
            entity.AttachFileId = attachFile.Id;

        }
        try
        {


            await _unitOfWork.ActivityInstanceComments.AddAsync(entity);
            if (attachFile != null)
                await _unitOfWork.AttachFiles.AddAsync(attachFile);
            // The comment and its attachment are added first and then stored by a single
            // SaveChangesAsync.
            await _unitOfWork.SaveChangesAsync();
        }
        catch
        {
            throw;
        }
        return new Response<int>(entity.Id);
    }

    public async Task<Response<bool>> UpdateAsync(UpdateActivityInstanceCommentRequestDto dto)
    {
        // Throws instead of returning a failed Response when the comment is missing, was created
        // by someone else, or its activity instance is not in status 1020 or 1021.
        var entity = await CheckAccessAndGetOriginalEntity(dto.Id, dto.UpdatedBy);

        // The DTO's fields are copied onto the loaded entity in place.
        _mapper.Map(dto, entity);
        entity.UpdatedAt = DateTime.Now;
        entity.UpdatedAtFa = entity.UpdatedAt.Value.ToPersianDateTime();

        // There are three cases. An attachment with an existing link updates that file, and an
        // attachment without a link creates a new file. No attachment removes any linked file and
        // clears the link, so leaving AttachFile null in an update deletes the stored file.
        if (dto.AttachFile != null)
        {
            if(entity.AttachFileId!=null)
            {
                var attachFile = await _unitOfWork.AttachFiles.GetByIdAsync((Guid)entity.AttachFileId);

                // A link to a file that no longer exists ends the update with a failed Response
                // before SaveChangesAsync runs.
                if (attachFile == null)
                    return new Response<bool>(false, new List<string> { "Attached file not found." });
                _mapper.Map(dto.AttachFile, attachFile);
                // Metadata is mapped onto the stored file in every case, but bytes and size are
                // replaced only when new data is sent; an empty FileData keeps the old content.
                if (!string.IsNullOrEmpty(dto.AttachFile.FileData))
                {
                    attachFile.FileData = Convert.FromBase64String(dto.AttachFile.FileData);
                    attachFile.FileSize = attachFile.FileData.Length;
                    _unitOfWork.AttachFiles.Update(attachFile);
                }
            }
            else
            {
                var attachFile = _mapper.Map<AttachFile>(dto.AttachFile);
                // Unlike the branch above, FileData is decoded here without an emptiness check; an
                // empty string gives a zero-length file.
                attachFile.FileData = Convert.FromBase64String(dto.AttachFile.FileData);
                attachFile.FileSize = attachFile.FileData.Length;
                attachFile.Id = Guid.NewGuid();
                await _unitOfWork.AttachFiles.AddAsync(attachFile);
                entity.AttachFileId = attachFile.Id;
            }
        }
        else
        {
            if (entity.AttachFileId != null)
            {
                var existingFile = await _unitOfWork.AttachFiles.GetByIdAsync((Guid)entity.AttachFileId);
                if (existingFile != null)
                _unitOfWork.AttachFiles.Remove(existingFile);
                entity.AttachFileId = null;
            }
        }
        try
        {
            _unitOfWork.ActivityInstanceComments.Update(entity);
            await _unitOfWork.SaveChangesAsync();

        }
        catch
        {
            throw;
        }
        return new Response<bool>(true);
    }

    /// <summary>
    /// With the default empty DeletedBy, the creator check passes only for comments whose CreatedBy
    /// is empty.
    /// </summary>
    public async Task<Response<bool>> DeleteAsync(int id, string DeletedBy = "")
    {
        var entity = await CheckAccessAndGetOriginalEntity(id, DeletedBy);
        // Soft delete: the row stays and IsDelete marks it.
        entity.IsDelete = true;
        _unitOfWork.ActivityInstanceComments.Update(entity);
        await _unitOfWork.SaveChangesAsync();
        return new Response<bool>(true);
    }

    public async Task<Response<GetActivityInstanceCommentResponseDto>> GetByIdAsync(int id)
    {
        var entity = await _unitOfWork.ActivityInstanceComments.GetByIdAsync(id);

        // A missing comment and a soft-deleted one produce the same failed Response rather than an
        // exception.
        if (entity == null || entity.IsDelete)
            return new Response<GetActivityInstanceCommentResponseDto>(null, new List<string> { "ActivityInstanceComment not found or already deleted." });

        var result = _mapper.Map<GetActivityInstanceCommentResponseDto>(entity);
        // The activity instance is loaded to get its definition id, and the activity's name is
        // then looked up in VActivityDefinitions.
        entity.ActivityInstance = await _unitOfWork.ActivityInstances.GetByIdAsync(entity.ActivityInstanceId);
        result.ActivityDefinitionName = _unitOfWork.VActivityDefinitions.Query(x => x.ActivityId == entity.ActivityInstance.ActivityDefinitionId).FirstOrDefault().ActivityName;
        if (entity.AttachFileId != null)
        {
            var attachFile = await _unitOfWork.AttachFiles.GetByIdAsync((Guid)entity.AttachFileId);
            result.AttachFile = _mapper.Map<AttachFileResponseDto>(attachFile);
            // Stored bytes are converted back into Base64 for the response DTO.
            result.AttachFile.FileData = Convert.ToBase64String(attachFile.FileData);
        }
        return new Response<GetActivityInstanceCommentResponseDto>(result);
    }

    public async Task<Response<AttachFile>> GetFileByFileIdAsync(Guid id)
    {
      var res=  await documentService.GetFileByFileId(id);
        return new Response<AttachFile>(res);
    }

    public async Task<Response<List<GetActivityInstanceCommentResponseDto>>> GetByActivityInstanceIdAsync(int id ,string userId , bool withPrivateAccess)
    {
        // GetByActivityId can return several instances, and exactly one is chosen as the source of
        // comments.
        var entity = await _unitOfWork.ActivityInstances.GetByActivityId(id);
        int activityInstanceId = 0;
        // The first instance in status 1020 or 1021, in the order returned, is chosen; otherwise
        // the lowest Id is used, or 0 when there are none. For example, instances 5 (another
        // status) and 7 (1021) give 7; if 7 is also in another status, 5 is used.
        if (entity.Any(x=>x.StatusId== 1020 || x.StatusId == 1021))
        {
            activityInstanceId =  entity.Where(x => x.StatusId == 1020 || x.StatusId == 1021).First().Id;

        }
        else
        {
            activityInstanceId =  entity.OrderBy(x => x.Id).FirstOrDefault()?.Id ?? 0;

        }
        var comments = await _unitOfWork.ActivityInstanceComments.GetByActivityInstanceId(activityInstanceId , userId , withPrivateAccess);
        var resultDto = _mapper.Map<List<GetActivityInstanceCommentResponseDto>>(comments);
        // The mapped attachment DTOs are replaced by ones loaded in a single batch and matched by
        // Id; a DTO whose file is not found ends up with a null AttachFile.
        var fileIds = resultDto.Where(x => x.AttachFile != null).Select(x =>(Guid) x.AttachFile.Id).ToList();
        var files = await _unitOfWork.AttachFiles.GetAllByIdsAsDto(fileIds);
        resultDto.Where(x => x.AttachFile != null).ToList().ForEach(x => { 
            x.AttachFile = files.Where(y=>y.Id == x.AttachFile.Id).FirstOrDefault();
        });
        return new Response<List<GetActivityInstanceCommentResponseDto>>(resultDto);
    }
    public async Task<Response<List<GetActivityInstanceCommentResponseDto>>> GetByWorkflowInstanceIdAsync(int id ,string userId , bool withPrivateAccess)
    {
        var comments = await _unitOfWork.ActivityInstanceComments.GetByWorkflowInstanceId(id, userId,withPrivateAccess);
        var resultDto = _mapper.Map<List<GetActivityInstanceCommentResponseDto>>(comments);
        // Attachments are loaded in one batch here, as in GetByActivityInstanceIdAsync.
        var fileIds = resultDto.Where(x => x.AttachFile != null).Select(x => (Guid)x.AttachFile.Id).ToList();
        var files = await _unitOfWork.AttachFiles.GetAllByIdsAsDto(fileIds);
        resultDto.Where(x => x.AttachFile != null).ToList().ForEach(x => {
            x.AttachFile = files.Where(y => y.Id == x.AttachFile.Id).FirstOrDefault();
        });
        return new Response<List<GetActivityInstanceCommentResponseDto>>(resultDto);
    }

    public async Task<Response<List<GetActivityInstanceCommentResponseDto>>> GetByWorkflowInstanceIdAndActivityDefinationIdAsync(int id , string activityDefinationId , string userId, bool withPrivateAccess)
    {
        var comments = await _unitOfWork.ActivityInstanceComments.GetByWorkflowInstanceIdAndActivityDefinationId(id, activityDefinationId , userId,withPrivateAccess);
        var resultDto = _mapper.Map<List<GetActivityInstanceCommentResponseDto>>(comments);
        // Attachments are loaded in one batch here as well.
        var fileIds = resultDto.Where(x => x.AttachFile != null).Select(x => (Guid)x.AttachFile.Id).ToList();
        var files = await _unitOfWork.AttachFiles.GetAllByIdsAsDto(fileIds);
        resultDto.Where(x => x.AttachFile != null).ToList().ForEach(x => {
            x.AttachFile = files.Where(y => y.Id == x.AttachFile.Id).FirstOrDefault();
        });
        return new Response<List<GetActivityInstanceCommentResponseDto>>(resultDto);
    }

    /// <summary>
    /// Shared guard for UpdateAsync and DeleteAsync. It returns the comment only if the comment
    /// exists, the user matches its creator (the check is skipped when CreatedBy is empty), and its
    /// activity instance has status 1020 or 1021.
    /// </summary>
    private async Task<ActivityInstanceComment> CheckAccessAndGetOriginalEntity(int id, string user)
    {
        var entity = await _unitOfWork.ActivityInstanceComments.GetByIdAsync(id);

        if (entity == null)
            throw new ApplicationException("Activity instance comment not found.");

        if (!string.IsNullOrEmpty(entity.CreatedBy) && entity.CreatedBy != user)
            throw new ApplicationException("Only the creator can update the comment.");

        // Ensure activity instance is active
        var activityInstance = _unitOfWork.ActivityInstances.Query(x => x.Id == entity.ActivityInstanceId).FirstOrDefault();
        // Because && binds tighter than ||, this throws when the instance is missing or its status
        // is neither 1021 nor 1020.
        if (activityInstance == null || activityInstance.StatusId != 1021 && activityInstance.StatusId != 1020)
            throw new ApplicationException("Related activity instance not found or deleted.");

        return entity;
    }
}
