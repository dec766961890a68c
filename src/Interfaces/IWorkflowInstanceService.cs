/*
 * Declares operations on workflow instances: reading one or a filtered list, creating one from a
 * definition with inputs, reporting progress and current status, completing it, and reading or
 * writing its variables. Variables come in input and output groups plus a general get and set
 * pair; single-key getters return a nullable object the caller must cast. Each setter has two
 * forms: one takes an instance Id with an optional saveChanges flag, the other an already loaded
 * instance with no flag.
 */
using CleanArchitecture.Application.Common.Models;
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface IWorkflowInstanceService
    {
        Task<Response<WorkflowInstanceDto>> GetByIdAsync(int id);
        /// <summary>
        /// The status filter is nullable and has no default, so callers pass it, possibly as null.
        /// </summary>
        Task<Response<List<WorkflowInstanceShortDto>>> GetListAsync(WorkflowStatus? status);



        /// <summary>
        /// Returns the created entity directly rather than through Response, taking a title, user,
        /// input values and an optional correlation Id.
        /// </summary>
        Task<WorkflowInstance> CreateInstanceAsync(
            WorkflowDefinition workflowDefinition,
            string title,
            string userId,
            Dictionary<string, object> inputs,
            string? correlationId = null);



        Task<Response<List<WorkflowInstanceProgressResponseDto>>> GetProgressAsync(int id);

        Task<Response<WorkflowInstanceCurrentStatusResponseDto>> GetCurrentStatusAsync(int id);

        Task<Response<bool>> CompleteAsync(int instanceId);

        Task UpdateCorrelationIdAsync(int instanceId, string correlationId);

        // get all vars
        Task<Dictionary<string, object>> GetAllVariablesAsync(int instanceId);

        // --- Input ---
        Task<object?> GetInputVariableAsync(int instanceId, string key);

        // --- Output ---
        Task<object?> GetOutputVariableAsync(int instanceId, string key);


        // get variable by workflow instance id
        Task<object?> GetVariableAsync(int instanceId, string key);

        // -----------------------
        // Set variable methods
        // -----------------------

        // --- Input ---
        Task<bool> SetInputVariableAsync(int instanceId, string key, object value, bool saveChanges = false);
        Task<bool> SetInputVariableAsync(WorkflowInstance instance, string key, object value);

        // --- Output ---
        Task<bool> SetOutputVariableAsync(int instanceId, string key, object value, bool saveChanges = false);
        Task<bool> SetOutputVariableAsync(WorkflowInstance instance, string key, object value);

        // -------------------------------------------------------
        // set variables by workflow instance id
        // -------------------------------------------------------
        Task<bool> SetVariableAsync(int instanceId, string key, object value, bool saveChanges = false);
        Task<bool> SetVariableAsync(WorkflowInstance instance, string key, object value);

    }
}
