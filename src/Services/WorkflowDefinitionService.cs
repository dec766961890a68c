/*
 * Creates, edits, soft-deletes, reads, lists and publishes workflow definitions through the unit
 * of work. The definition body is stored as a JSON string serialized with Newtonsoft.Json, and it
 * is deserialized again only when a single definition is read by id. Deletion sets IsDelete
 * instead of removing the row, and every method that loads a single definition treats a deleted
 * record as missing.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.WorkflowDefinition;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using CleanArchitecture.Application.Common.Models;
using Newtonsoft.Json;
using System.Text.Json;

namespace AlveNia.Application.Services;
public class WorkflowDefinitionService : BaseService, IWorkflowDefinitionService
{
    public WorkflowDefinitionService(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async Task<Response<int>> CreateAsync(WorkflowDefinitionDto dto, string createdBy)
    {
        // A new definition starts at Version 1, active and unpublished; CodePattern is assigned
        // only when the DTO supplies a non-empty value.
        var entity =
                new Domain.Entities.WorkflowDefinition()
                {
                    Id = 0, // Explicitly set to 0 for new records
                    Name = dto.Name,
                    Version = 1,
                    Description = dto.Description,
                    CreatedAt = DateTime.Now,
                    CreatedBy = createdBy,
                    IsActive = true,
                    IsDelete = false,
                    IsPublished = false,
                    RawDefinitionJson = JsonConvert.SerializeObject(dto.Body),
                };
                if(!string.IsNullOrEmpty(dto.CodePattern))
                    entity.CodePattern = dto.CodePattern;

        await _unitOfWork.WorkflowDefinitions.AddAsync(entity);
        await _unitOfWork.SaveChangesAsync();
        // entity.Id is read after SaveChangesAsync, so the key assigned when saving is the one
        // returned.
        return new Response<int>(entity.Id);
    }

    public async Task<Response<bool>> UpdateAsync(int id, WorkflowDefinitionDto dto)
    {
        var entity = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(id);
        if (entity == null || entity.IsDelete)
            return new Response<bool>(false, ["WorkflowDefinition not found or deleted."]);

        entity.Name = dto.Name;
        // An empty CodePattern leaves the stored pattern unchanged, while Name, Description and
        // the body are always overwritten; Version and IsPublished are not touched.
        if (!string.IsNullOrEmpty(dto.CodePattern))
            entity.CodePattern = dto.CodePattern;
        entity.Description = dto.Description;
        entity.RawDefinitionJson = JsonConvert.SerializeObject(dto.Body);

        _unitOfWork.WorkflowDefinitions.Update(entity);
        await _unitOfWork.SaveChangesAsync();
        return new Response<bool>(true);
    }

    public async Task<Response<bool>> DeleteAsync(int id)
    {
        var entity = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(id);
        if (entity == null || entity.IsDelete)
            return new Response<bool>(false, ["WorkflowDefinition not found or already deleted."]);

        entity.IsDelete = true;

        _unitOfWork.WorkflowDefinitions.Update(entity);
        await _unitOfWork.SaveChangesAsync();
        return new Response<bool>(true);
    }

    public async Task<Response<WorkflowDefinitionDto>> GetByIdAsync(int id)
    {
        var entity = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(id);
        if (entity == null || entity.IsDelete)
            return new Response<WorkflowDefinitionDto>(null, ["Not found"]);

        // Body is rebuilt from RawDefinitionJson, so it reflects whatever JSON the last create or
        // update stored.
        var dto = new WorkflowDefinitionDto
        {
            Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(entity.RawDefinitionJson),
            Id = entity.Id,
            Version = entity.Version,
            Description = entity.Description,
            Name = entity.Name,
            CodePattern = entity.CodePattern,
        };

        return new Response<WorkflowDefinitionDto>(dto);
    }

    public async Task<Response<List<WorkflowDefinitionShortDto>>> GetListAsync(bool includeDeleted = false)
    {
        // includeDeleted is captured in the predicate: true matches every row, while false keeps
        // only rows where IsDelete is unset. The short DTO leaves out the body and CodePattern.
        var list = await _unitOfWork.WorkflowDefinitions.FindAsync(x => includeDeleted || !x.IsDelete);

        var result = list.Select(entity => new WorkflowDefinitionShortDto
        {
            Id = entity.Id,
            Version = entity.Version,
            Description = entity.Description,
            Name = entity.Name,
        }).ToList();

        return new Response<List<WorkflowDefinitionShortDto>>(result);
    }

    public async Task<Response<bool>> PublishAsync(int id)
    {
        var entity = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(id);
        // Publishing an already published definition still saves and returns true, but a deleted
        // definition cannot be published.
        if (entity == null || entity.IsDelete)
            return new Response<bool>(false, ["Not found"]);

        entity.IsPublished = true;
        _unitOfWork.WorkflowDefinitions.Update(entity);
        await _unitOfWork.SaveChangesAsync();
        return new Response<bool>(true);
    }
}
