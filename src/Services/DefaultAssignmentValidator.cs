/*
 * Decides who may execute, be assigned or start an activity by matching a user's ids against
 * comma-separated user, role and organisation assignment lists. The public assign and start checks
 * collect those lists, from the definition's evaluated user expression or from the instance, and
 * hand them to private overloads that hold the matching rules. Role and organisation membership
 * lookup returns false here, so in the assign check an assignment made only by role or
 * organisation admits no one.
 */
using AutoMapper;
using Microsoft.EntityFrameworkCore;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AlveNia.Application.Services
{
    public class DefaultAssignmentValidator : IAssignmentValidator
    {
        public async Task<bool> IsUserInOrgOrRoleAsync(string userId, string roleId, string orgId)
        {
            // No directory of roles or organisations is known here, so no membership is granted.
            return false;
        }

        public async Task<bool> CheckAccessToExecuteActivityAsync(string userId, ActivityInstance activityInstance)
        {
            if (activityInstance is null) throw new Exception("ActivityInstance not found.");

            // Only the user recorded in StartedBy may execute; an empty StartedBy admits no one.
            if (!string.IsNullOrWhiteSpace(activityInstance.StartedBy) && activityInstance.StartedBy == userId) return true;

            return false;
        }

        public async Task<bool> CheckAccessToAssignActivityAsync(string userId, ActivityDefinition activityDefinition, WorkflowInstance workflowInstance)
        {
            if (activityDefinition is null) throw new Exception("ActivityDefinition not found.");
            string assignedToUserId = string.Empty;
            if (activityDefinition.AssignedToUserId != null)
            {
                var vars = new List<KeyValuePair<string, object>>(workflowInstance.WorkflowInstanceVariableValues.InputValues.Concat(workflowInstance.WorkflowInstanceVariableValues.VariableValues.Concat(workflowInstance.WorkflowInstanceVariableValues.OutputValues)));
                // The user expression sees input, then workflow, then output values; without one
                // the user list stays empty and only role and organisation apply.
                assignedToUserId = await activityDefinition.AssignedToUserId?.EvaluateAsync(new() { Vars = vars.ToDictionary() });
            }
            return await CheckAccessToAssignActivityAsync(userId
                , assignedToUserId, activityDefinition.AssignedToRoleId, activityDefinition.AssignedToOrgId);
        }

        private async Task<bool> CheckAccessToAssignActivityAsync(string userId, string? assignedToUserId, string? assignedToRoleId, string? assignedToOrgId)
        {
            // اگر هیچ مقدار تخصیصی تعریف نشده، همه دسترسی دارند
            if (string.IsNullOrWhiteSpace(assignedToUserId) &&
                string.IsNullOrWhiteSpace(assignedToRoleId) &&
                string.IsNullOrWhiteSpace(assignedToOrgId))
                return true;

            // اگر کاربر مستقیم در AssignedUserId است
            if (!string.IsNullOrWhiteSpace(assignedToUserId))
            {
                // A non-empty user list overrides role and organisation, and matching is exact and
                // untrimmed, so "5, 7" admits user "5" but not "7".
                if (assignedToUserId.Split(",").Contains(userId.ToString()))
                    return true;

                // فقط کاربر مجاز است
                return false;
            }
            else return await IsUserInOrgOrRoleAsync(userId, assignedToRoleId, assignedToOrgId);
        }
        /// <summary>
        /// Unlike the assign check, any one match suffices among user, role and organisation
        /// against the instance's stored lists; for example, AssignedToRoleId "3,9" admits roleId
        /// "9" even when the user id is unlisted.
        /// </summary>
        public async Task<bool> CheckAccessToStartActivityAsync(string userId, string roleId, string orgId, ActivityInstance activityInstance)
        {
            if (activityInstance is null) throw new Exception("activityInstance not found.");
            return await CheckAccessToStartActivityAsync(userId, roleId, orgId
                , activityInstance.AssignedToUserId, activityInstance.AssignedToRoleId, activityInstance.AssignedToOrgId);
        }

        private async Task<bool> CheckAccessToStartActivityAsync(string userId, string roleId, string orgId, string? assignedToUserId, string? assignedToRoleId, string? assignedToOrgId)
        {
            // اگر هیچ مقدار تخصیصی تعریف نشده، همه دسترسی دارند
            if (string.IsNullOrWhiteSpace(assignedToUserId) &&
                string.IsNullOrWhiteSpace(assignedToRoleId) &&
                string.IsNullOrWhiteSpace(assignedToOrgId))
                return true;

            // اگر کاربر مستقیم در AssignedUserId است
            if (!string.IsNullOrWhiteSpace(assignedToUserId) && assignedToUserId.Split(",").Contains(userId))
                return true;

            if (!string.IsNullOrWhiteSpace(assignedToRoleId) && assignedToRoleId.Split(",").Contains(roleId))
                return true;

            if (!string.IsNullOrWhiteSpace(assignedToOrgId) && assignedToOrgId.Split(",").Contains(orgId))
                return true;

            // در هیچ یک از حالت‌ها دسترسی وجود ندارد
            return false;
        }
    }
}
