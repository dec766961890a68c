/*
 * Fetches an attached file record by its Guid; the result can be null.
 */
using AlveNia.Domain.Entities;
using System;
using System.Threading.Tasks;
namespace AlveNia.Application.Interfaces
{
    public interface IDocumentService
    {
        Task<AttachFile?> GetFileByFileId(Guid id);
    }
}
