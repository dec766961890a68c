using AutoMapper;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Application.Dtos.AttachFile;
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Common.Mappings;

/// <summary>
/// The maps of the comment service. File data is left to the service, which converts base64 itself;
/// a comment's AttachFile carries only the file's id, which the list calls use to load the files.
/// </summary>
public class MappingProfile : Profile
{
    public MappingProfile()
    {
        CreateMap<AddActivityInstanceCommentRequestDto, ActivityInstanceComment>();
        CreateMap<UpdateActivityInstanceCommentRequestDto, ActivityInstanceComment>();
        CreateMap<AttachFileRequestDto, AttachFile>().ForMember(d => d.FileData, o => o.Ignore());
        CreateMap<AttachFile, AttachFileResponseDto>().ForMember(d => d.FileData, o => o.Ignore());
        CreateMap<ActivityInstanceComment, GetActivityInstanceCommentResponseDto>()
            .ForMember(d => d.AttachFile, o => o.MapFrom(s => s.AttachFileId == null ? null : new AttachFileResponseDto { Id = s.AttachFileId }));
    }
}
