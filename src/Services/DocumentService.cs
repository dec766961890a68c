/*
 * Looks up a stored attached file by its Guid through the unit of work's AttachFiles repository
 * and hands the repository's nullable result straight back to the caller.
 */
using AutoMapper;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;

namespace AlveNia.Application.Services;

/// <summary>
/// Reads attached files from the database.
/// </summary>
public class DocumentService : BaseService, IDocumentService
{
    public DocumentService(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async Task<AttachFile?> GetFileByFileId(Guid id)
    {
        return await _unitOfWork.AttachFiles.GetByIdAsync(id);
    }
}
