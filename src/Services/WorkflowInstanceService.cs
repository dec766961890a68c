/*
 * Reads and changes workflow instances through the unit of work. It builds DTOs for single
 * instances, filtered lists, per-activity progress and current status, and it creates new
 * instances that are seeded with validated inputs and variable defaults. Instance variables live
 * in three dictionaries (inputs, variables, outputs) that are kept as JSON on the entity. Each
 * read first calls LoadVariablesFromJson, and each write calls SaveVariablesToJson afterwards, so
 * the stored JSON matches the dictionaries. Changes reach the database only when SaveChangesAsync
 * runs, either inside a method here or later by the caller.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using CleanArchitecture.Application.Common.Extensions;
using CleanArchitecture.Application.Common.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Common.ExtensionMethods;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;

namespace AlveNia.Application.Services;

/// <summary>
/// Gets the unit of work and the mapper from BaseService; every query and save below goes through
/// _unitOfWork.
/// </summary>
public class WorkflowInstanceService : BaseService, IWorkflowInstanceService
{
    public WorkflowInstanceService(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async Task<Response<WorkflowInstanceDto>> GetByIdAsync(int id)
    {
        var entity = await _unitOfWork.WorkflowInstances.GetByIdAsync(id);
        // A missing id gives a response with null data and a "Not found" error instead of
        // throwing.
        if (entity == null) return new Response<WorkflowInstanceDto>(null, ["Not found"]);

        // Inputs is read from WorkflowInstanceVariableValues, which this call fills from the
        // stored JSON, so it has to run before the DTO is built.
        entity.LoadVariablesFromJson();

        var dto = new WorkflowInstanceDto
        {
            Id = entity.Id,
            WorkflowDefinitionId = entity.WorkflowDefinitionId,
            Title = entity.Title,
            CreatedAt=entity.CreatedAt,
            CompletedAt=entity.CompletedAt,
            CurrentBusinessState=entity.CurrentBusinessState,
            StatusId=entity.StatusId,

            Inputs = entity.WorkflowInstanceVariableValues.InputValues
        };
        
        return new Response<WorkflowInstanceDto>(dto);
    }

    public async Task<Response<List<WorkflowInstanceShortDto>>> GetListAsync(WorkflowStatus? status)
    {
        // When status is null the first operand is true for every row, so all instances come back.
        // Otherwise rows are matched against the enum's integer value.
        var instances = await _unitOfWork.WorkflowInstances.FindAsync(i => (status.HasValue==false) || (i.StatusId == (int)status));
        var result = instances.Select(i => new WorkflowInstanceShortDto
        {
            Id = i.Id,
            CreatedAt = i.CreatedAt,
            StatusId = i.StatusId,
            CurrentBusinessState = i.CurrentBusinessState
        }).ToList();
        return new Response<List<WorkflowInstanceShortDto>>(result);
    }

public async Task<Response<List<WorkflowInstanceProgressResponseDto>>> GetProgressAsync(int id)
{

    // فقط آخرین اجرای هر ActivityDefinition
    var passedActivity = await _unitOfWork.ActivityInstances.GetByRawSqlAsync(@"select ai.* 
                from rvnActivityInstance ai
                inner join 
                (select ActivityDefinitionId,MAX(CreatedAt) as LastDate from rvnActivityInstance 
                where WorkflowInstanceId={0}
                group by ActivityDefinitionId) lastAI
                on lastAI.LastDate = ai.CreatedAt AND lastAI.ActivityDefinitionId = ai.ActivityDefinitionId
                where ai.WorkflowInstanceId={0}", id);


    // The raw SQL above keeps, for each ActivityDefinitionId, the rows whose CreatedAt equals that
    // definition's latest time, so two runs with the same timestamp both survive. The instance is
    // looked up here only to find its definition.
    var wi =await _unitOfWork.WorkflowInstances.GetByIdAsync(id);
    var wd = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(wi.WorkflowDefinitionId);
    // The activity list exists only in RawDefinitionJson, so it is deserialized into Body before
    // the join.
    wd.Body=JsonConvert.DeserializeObject<WorkflowDefinitionBody>(wd.RawDefinitionJson);

    // All enum values are loaded so each activity instance's StatusId can be turned into a status
    // name in memory.
    var statuses = await _unitOfWork.EnumValues.GetAllAsync();

    // With no activity instance for this id, First throws InvalidOperationException. Otherwise
    // this picks the most recently created run across all activities.
    var lastI = passedActivity.OrderByDescending(a => a.CreatedAt).First();
    // The sequence number of that newest run marks how far the workflow has got. Activities
    // numbered above it are treated as not reached.
    var lastActivitySequenceNumber = wd.Body.Activities.First(x => x.Id == lastI.ActivityDefinitionId).SequenceNumber;

    // Left-joins every defined activity to its latest run, then left-joins the run's StatusId to
    // the enum values, using key 0 when there is no run. For example, if the last sequence is 3,
    // an activity numbered 5 that still has a run from an earlier pass shows null instance id,
    // status name and CreatedAt.
    var result = wd.Body.Activities
    .GroupJoin(passedActivity,
        item1 => item1.Id,
        item2 => item2.ActivityDefinitionId,
        (item1, item2) => new { item1, gj1 = item2 })
    .SelectMany(a => a.gj1.DefaultIfEmpty(), (a, gj1) => new { a.item1, gj1 })
    .GroupJoin(statuses,
        item3 => item3.gj1?.StatusId ?? 0,
        item3 => item3.Id,
        (a, groupJoin2) => new { a, groupJoin2 })
    .SelectMany(a => a.groupJoin2.DefaultIfEmpty(), (a, b) => new WorkflowInstanceProgressResponseDto
    {
        ActivityInstanceId = a.a.item1.SequenceNumber > lastActivitySequenceNumber ? null : a.a.gj1?.Id,
        ActivityId = a.a.item1?.Id ?? Guid.Empty,
        ActivityName = a.a.item1?.Name ?? string.Empty,
        ActivityCode = a.a.item1?.Code ?? null,
        ActivityStatusName = a.a.item1.SequenceNumber > lastActivitySequenceNumber ? null : b?.Name ?? null,
        SequenceNumber = a.a.item1?.SequenceNumber ?? 0,
        CreatedAt = a.a.item1.SequenceNumber > lastActivitySequenceNumber ? null : a.a.gj1?.CreatedAt ?? null,
    });


    // The rows follow the order of Body.Activities, one per defined activity, plus one more for
    // each tied latest run.
    return new Response<List<WorkflowInstanceProgressResponseDto>>(result.ToList());

}

public async Task<Response<WorkflowInstanceCurrentStatusResponseDto>> GetCurrentStatusAsync(int id)
{

    // Joins this instance's activity runs to the activity-definition view, keeping only view rows
    // of the instance's own definition. The newest run by CreatedAt becomes the current activity.
    // FirstAsync throws when the instance has no runs.
    var curActivity = await _unitOfWork.ActivityInstances
    .Query(x => x.WorkflowInstanceId == id)
    .Join(_unitOfWork.VActivityDefinitions.Query(),
          ai => ai.ActivityDefinitionId,
          vad => vad.ActivityId,
          (ai, vad) => new { ai, vad })
    .Where(t => t.vad.WorkflowDefinitionId == t.ai.WorkflowInstance.WorkflowDefinitionId)
    .OrderByDescending(t => t.ai.CreatedAt)
    .Select(t => new WorkflowInstanceCurrentStatusResponseDto
    {
        Id = t.ai.WorkflowInstance.Id,
        Title = t.ai.WorkflowInstance.Title,
        StatusId = t.ai.WorkflowInstance.StatusId,
        CreatedAt = t.ai.WorkflowInstance.CreatedAt,
        CreatedAtFa = t.ai.WorkflowInstance.CreatedAtFa,
        CompletedAt = t.ai.WorkflowInstance.CompletedAt,
        CompletedAtFa = t.ai.WorkflowInstance.CompletedAtFa,
        CurrentBusinessState = t.ai.WorkflowInstance.CurrentBusinessState,
        WorkflowDefinitionName = t.ai.WorkflowInstance.WorkflowDefinition.Name,

        CurrentActivityInstanceId = t.ai.Id,
        CurrentActivityName = t.vad != null ? t.vad.ActivityName : null,
        CurrentActivityCode = t.vad != null ? t.vad.ActivityCode : null,
        CurrentActivityStatusId = t.ai.StatusId,

        StartedBy = t.ai.StartedBy,

        FormUrl = !String.IsNullOrEmpty(t.vad.FormUrl) ? t.vad.FormUrl: null,
        IsNewPage = !String.IsNullOrEmpty(t.vad.IsNewPage) ? bool.Parse(t.vad.IsNewPage) : null,
        FormType = t.vad.FormType ?? 0
    })
    .FirstAsync(default);

    // Takes the newest Closed execution log of the current activity run. This query is
    // synchronous, and when no log exists the comment and timestamps below stay null.
    var log = _unitOfWork.ExecutionLogs.Query(x => 
            x.ActivityInstanceId == curActivity.CurrentActivityInstanceId && 
            x.ActivityStatusId == (int)ActivityStatus.Closed)
                .OrderByDescending(x => x.Timestamp)
                .Select(x => new { x.Message, x.Timestamp, x.TimestampFa })
                .FirstOrDefault();

    curActivity.ActivityComment = log?.Message;
    curActivity.CurrentActivityStatusCreatedAt = log?.Timestamp;
    curActivity.CurrentActivityStatusCreatedAtFa = log?.TimestampFa;


    // Both ids are cast to their enums to get Persian captions. The .Value here requires the
    // current run to have a status id.
    curActivity.StatusNameFa = ((WorkflowStatus)curActivity.StatusId).GetPersianCaption();
    curActivity.CurrentActivityStatusNameFa = ((ActivityStatus)curActivity.CurrentActivityStatusId.Value)
        .GetPersianCaption();

    return new Response<WorkflowInstanceCurrentStatusResponseDto>(curActivity);

}




        /// <summary>
        /// Marks the instance Finished and saves at once. DateTime.Now is read twice, so the two
        /// completion stamps can differ slightly.
        /// </summary>
        public async Task<Response<bool>> CompleteAsync(int instanceId)
        {
            var instance = await _unitOfWork.WorkflowInstances.GetByIdAsync(instanceId);
            if (instance == null) return new Response<bool>(false, ["WorkflowInstance not found"]);

            instance.StatusId = (int)WorkflowStatus.Finished;
            instance.CompletedAt = DateTime.Now;
            instance.CompletedAtFa = DateTime.Now.ToPersianDateTime();

            _unitOfWork.WorkflowInstances.Update(instance);
            await _unitOfWork.SaveChangesAsync();

            return new Response<bool>(true);
        }

        /// <summary>
        /// Builds a new instance with Id 0 but neither adds nor saves it, so the caller must
        /// persist it. Nothing is awaited, so the method finishes synchronously.
        /// </summary>
        public async Task<WorkflowInstance> CreateInstanceAsync(
     WorkflowDefinition workflowDefinition,
     string title,
     string userId,
     Dictionary<string, object>? inputs,
     string? correlationId = null)
        {
            if (workflowDefinition == null)
                throw new ArgumentNullException(nameof(workflowDefinition));

            if (workflowDefinition.Id <= 0)
                throw new ArgumentException("WorkflowDefinition must have a valid Id.");

            var startActivity = workflowDefinition.Body
                .Activities
                .FirstOrDefault(x => x.IsStartActivity);

            // A definition without a flagged start activity, or one whose start activity has an
            // empty Guid, is rejected. The start activity's BusinessState becomes the initial
            // CurrentBusinessState.
            if (startActivity is null || startActivity.Id == Guid.Empty)
                throw new InvalidOperationException("The start activity does not exist.");

            // گرفتن لیست کلیدهای مجاز از نودهای Input
            var allowedInputKeys = workflowDefinition.Body?.Inputs?
                .Select(i => i.Name)
                .ToHashSet(StringComparer.OrdinalIgnoreCase) ?? new HashSet<string>();

            // بررسی ورودی‌ها
            if (inputs != null)
            {
                // Inputs are checked against the definition's input names case-insensitively, so
                // "amount" passes when "Amount" is declared, and the caller's key casing is kept.
                // Every unknown key is collected so that one exception lists them all.
                var invalidKeys = inputs.Keys
                    .Where(k => !allowedInputKeys.Contains(k))
                    .ToList();

                if (invalidKeys.Any())
                {
                    throw new ArgumentException(
                        $"Invalid input keys: {string.Join(", ", invalidKeys)}. " +
                        $"These keys are not defined in the workflow input definition.");
                }
            }

            var variableValues = new WorkflowInstanceVariableValues();
            // The caller's dictionary object itself becomes InputValues; it is not copied.
            variableValues.InputValues = inputs ?? new();

            // Dictionary.Add throws if the definition declares two variables with the same name.
            workflowDefinition.Body.Variables.ForEach(i =>
            variableValues.VariableValues.Add(i.Name, i.DefaultValue));

            // VariablesJson and the in-memory values are both set from the same object, so they
            // agree before the first load or save.
            var workflowInstance = new WorkflowInstance
            {
                Id = 0,
                WorkflowDefinition = workflowDefinition,
                Title = title,
                Code = GenerateCodeFromPattern(workflowDefinition.CodePattern),
                WorkflowDefinitionId = workflowDefinition.Id,
                CreatedAt = DateTime.Now,
                CreatedAtFa = DateTime.Now.ToPersianDateTime(),
                CreatedBy = userId,
                StatusId = (int)WorkflowStatus.Running,
                CurrentBusinessState = startActivity.BusinessState,
                VariablesJson = JsonConvert.SerializeObject(variableValues),
                WorkflowInstanceVariableValues = variableValues,
                CorrelationId = correlationId
            };

            return workflowInstance;
        }

        public async Task UpdateCorrelationIdAsync(int instanceId, string correlationId)
        {
            // An unknown id is ignored without error, and no Update call is made before saving.
            var instance = await _unitOfWork.WorkflowInstances.GetByIdAsync(instanceId);
            if (instance is not null)
            {
                instance.CorrelationId = correlationId;
                await _unitOfWork.SaveChangesAsync();
            }
        }

        public async Task<Dictionary<string, object>> GetAllVariablesAsync(int instanceId)
        {
            var instance = await _unitOfWork.WorkflowInstances.GetByIdAsync(instanceId);
            if (instance == null) throw new Exception("WorkflowInstance not found");

            instance.LoadVariablesFromJson();
            // Merges inputs, variables and outputs into one dictionary. The final ToDictionary
            // throws if the same key appears in more than one scope.
            return instance.WorkflowInstanceVariableValues.InputValues
                .Concat(instance.WorkflowInstanceVariableValues.VariableValues.ToDictionary())
                .Concat(instance.WorkflowInstanceVariableValues.OutputValues.ToDictionary())
                .ToDictionary();
        }

        public async Task<object?> GetInputVariableAsync(int instanceId, string key)
        {
            return await GetVariableByScopeAsync(instanceId, key, v => v.InputValues);
        }

        public async Task<object?> GetOutputVariableAsync(int instanceId, string key)
        {
            return await GetVariableByScopeAsync(instanceId, key, v => v.OutputValues);
        }

        public async Task<object?> GetVariableAsync(int instanceId, string key)
        {
            return await GetVariableByScopeAsync(instanceId, key, v => v.VariableValues);
        }

        private async Task<object?> GetVariableByScopeAsync(int instanceId, string key, Func<WorkflowInstanceVariableValues, Dictionary<string, object>> selector)
        {
            var instance = await _unitOfWork.WorkflowInstances.GetByIdAsync(instanceId);
            if (instance == null) throw new Exception("WorkflowInstance not found");

            instance.LoadVariablesFromJson();
            var scope = selector(instance.WorkflowInstanceVariableValues);

            // Returns null both when the key is absent and when the stored value is null, so
            // callers cannot tell the two cases apart.
            return scope.TryGetValue(key, out var value) ? value : null;
        }

        /// <summary>
        /// The id-based setters load, change and mark the entity updated, and they save only when
        /// saveChanges is true. The instance-based overloads work on an entity the caller already
        /// holds and never save.
        /// </summary>
        public async Task<bool> SetInputVariableAsync(int instanceId, string key, object? value,bool saveChanges=false)
        {
            return await SetVariableByScopeAsync(instanceId, key, value, v => v.InputValues, saveChanges);
        }

        public async Task<bool> SetInputVariableAsync(WorkflowInstance instance, string key, object? value)
        {
            return await SetVariableByScopeAsync(instance, key, value, v => v.InputValues);
        }

        public async Task<bool> SetOutputVariableAsync(int instanceId, string key, object? value, bool saveChanges = false)
        {
            return await SetVariableByScopeAsync(instanceId, key, value, v => v.OutputValues, saveChanges);
        }

        public async Task<bool> SetOutputVariableAsync(WorkflowInstance instance, string key, object? value)
        {
            return await SetVariableByScopeAsync(instance, key, value, v => v.OutputValues);
        }

        public async Task<bool> SetVariableAsync(int instanceId, string key, object? value,bool saveChanges=false)
        {
            return await SetVariableByScopeAsync(instanceId, key, value, v => v.VariableValues, saveChanges);
        }

        public async Task<bool> SetVariableAsync(WorkflowInstance instance, string key, object? value)
        {
            return await SetVariableByScopeAsync(instance, key, value, v => v.VariableValues);
        }

        /// <summary>
        /// Assigns into the scope the selector chooses, where the key must already exist, otherwise
        /// it throws; then serializes back to JSON, so the caller's save keeps the value.
        /// </summary>
        private async Task<bool> SetVariableByScopeAsync(WorkflowInstance instance,
            string key, object value, Func<WorkflowInstanceVariableValues, Dictionary<string, object>> selector)
        {
            if (instance is null)
                throw new Exception("WorkflowInstance is null");

            // No LoadVariablesFromJson here: the scope is whatever the entity already holds in
            // memory, such as the values set by CreateInstanceAsync.
            var scope = selector(instance.WorkflowInstanceVariableValues);
            if(scope.Keys.Contains(key))
                scope[key] = value;
            else
                throw new Exception($"Key {key} WorkflowInstance does not exist.");
            instance.SaveVariablesToJson();
            return true;

        }

        /// <summary>
        /// Unlike the instance overload, the indexer assignment below adds a missing key instead of
        /// throwing. Setting a new key "x" succeeds here but fails there.
        /// </summary>
        private async Task<bool> SetVariableByScopeAsync(int instanceId, string key, object? value,
            Func<WorkflowInstanceVariableValues, Dictionary<string, object>> selector, bool saveChanges=false)
        {
            var instance = await _unitOfWork.WorkflowInstances.GetByIdAsync(instanceId);
            if (instance == null) throw new Exception("WorkflowInstance not found");

            instance.LoadVariablesFromJson();
            var scope = selector(instance.WorkflowInstanceVariableValues);
            scope[key] = value;

            instance.SaveVariablesToJson();
            _unitOfWork.WorkflowInstances.Update(instance);

            // With saveChanges false, the change is persisted only by a later SaveChangesAsync on
            // the same unit of work.
            if(saveChanges)
                await _unitOfWork.SaveChangesAsync();

            return true;
        }

        // تابع تولید کد بر اساس الگو
        private static string GenerateCodeFromPattern(string pattern)
        {
            // Each '@' becomes a random uppercase letter, each '#' a random digit, and every other
            // character is copied as is. For example, "@@-###" can yield "QK-407". Uniqueness is
            // not checked here, and a null pattern throws in the loop.
            var random = new Random();
            var letters = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
            var digits = "0123456789";
            var sb = new StringBuilder();

            foreach (char ch in pattern)
            {
                switch (ch)
                {
                    case '@': // حرف
                        sb.Append(letters[random.Next(letters.Length)]);
                        break;
                    case '#': // عدد
                        sb.Append(digits[random.Next(digits.Length)]);
                        break;
                    case '-': // خط تیره
                    case '_': // خط زیر
                        sb.Append(ch); // دست نخورده می‌ماند
                        break;
                    default:
                        sb.Append(ch); // سایر کاراکترها هم دست نخورده
                        break;
                }
            }

            // The result is as long as the pattern, because each input character adds exactly one
            // output character.
            return sb.ToString();
        }

    }
