/*
 * Declares create, update, delete, read, list and publish operations for workflow definitions,
 * each wrapped in Response. Creating yields the new Id; listing takes includeDeleted, false by
 * default.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Dtos.WorkflowDefinition;
using AlveNia.Domain.Entities;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IWorkflowDefinitionService
    {
        Task<Response<int>> CreateAsync(WorkflowDefinitionDto dto, string createdBy); // برگشت id
        Task<Response<bool>> UpdateAsync(int id, WorkflowDefinitionDto dto);
        Task<Response<bool>> DeleteAsync(int id);
        Task<Response<WorkflowDefinitionDto>> GetByIdAsync(int id);
        Task<Response<List<WorkflowDefinitionShortDto>>> GetListAsync(bool includeDeleted = false);
        Task<Response<bool>> PublishAsync(int id);
    }
}
