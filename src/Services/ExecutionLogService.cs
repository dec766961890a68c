/*
 * Builds ExecutionLog entries for workflow start and end, activity state changes, referrals and
 * activity starts, and returns them without adding them to the unit of work. Each entry links both
 * the workflow and the activity instance. Its WorkflowInstanceId and ActivityInstanceId are copied
 * from the activity instance, not from the workflow argument. The time is read twice, once as
 * DateTime.Now and once for its Persian form.
 */
using AutoMapper;
using CleanArchitecture.Application.Common.Extensions;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using System;

namespace AlveNia.Application.Services
{
    public class ExecutionLogService : BaseService, IExecutionLogService
    {
        public ExecutionLogService(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
        {
        }

        public ExecutionLog CreateStartWorkflowLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId)
        {
            // ActivityStatusId is copied when this runs, so logging before or after a status
            // change records different statuses; the message is fixed start text.
            var unitOfWorkExecutionLog = new ExecutionLog
            {
                Id = 0,
                WorkflowInstance = workflowInstance,
                WorkflowInstanceId = activityInstance.WorkflowInstanceId,
                ActivityInstance = activityInstance,
                ActivityInstanceId = activityInstance.Id,
                ActivityStatusId = activityInstance.StatusId,
                Type = LogType.Info.ToString(),
                Message = "آغاز فرآیند",
                UserId = userId,
                Timestamp = DateTime.Now,
                TimestampFa = DateTime.Now.ToPersianDateTime()
            };
            return unitOfWorkExecutionLog;
        }

        public ExecutionLog CreateEndWorkflowLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId)
        {
            // Same shape as the start entry with fixed end text; the status is again a snapshot at
            // call time.
            var unitOfWorkExecutionLog = new ExecutionLog
            {
                Id = 0,
                WorkflowInstance = workflowInstance,
                WorkflowInstanceId = activityInstance.WorkflowInstanceId,
                ActivityInstance = activityInstance,
                ActivityInstanceId = activityInstance.Id,
                ActivityStatusId = activityInstance.StatusId,
                Type = LogType.Info.ToString(),
                Message = "پایان فرآیند",
                UserId = userId,
                Timestamp = DateTime.Now,
                TimestampFa = DateTime.Now.ToPersianDateTime()
            };
            return unitOfWorkExecutionLog;
        }

        /// <summary>
        /// Records a transition-driven state change; transition must be non-null because its Id is
        /// read directly.
        /// </summary>
        public ExecutionLog CreateActivityChangeStateInfo
            (WorkflowInstance workflowInstance, ActivityInstance activityInstance, Transition transition, string userId, string message)
        {
            var unitOfWorkExecutionLog = new ExecutionLog
            {
                Id = 0,
                WorkflowInstance = workflowInstance,
                WorkflowInstanceId = activityInstance.WorkflowInstanceId,
                ActivityInstance = activityInstance,
                ActivityInstanceId = activityInstance.Id,
                ActivityStatusId = activityInstance.StatusId,
                TransitionId = transition.Id,
                Type = LogType.Info.ToString(),
                Message = string.IsNullOrWhiteSpace(message) ? transition?.ActionName + "" : message,
                UserId = userId,
                Timestamp = DateTime.Now,
                TimestampFa = DateTime.Now.ToPersianDateTime()
            };
            return unitOfWorkExecutionLog;
        }

        /// <summary>
        /// Stores the caller's message as given, null included.
        /// </summary>
        public ExecutionLog CreateReferActivityLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId, string message)
        {
            var unitOfWorkExecutionLog = new ExecutionLog
            {
                Id = 0,
                WorkflowInstance = workflowInstance,
                WorkflowInstanceId = activityInstance.WorkflowInstanceId,
                ActivityInstance = activityInstance,
                ActivityInstanceId = activityInstance.Id,
                ActivityStatusId = activityInstance.StatusId,
                Type = LogType.Info.ToString(),
                UserId = userId,
                Timestamp = DateTime.Now,
                TimestampFa = DateTime.Now.ToPersianDateTime(),
                Message = message
            };
            return unitOfWorkExecutionLog;
        }

        /// <summary>
        /// Unlike the other entries, this one sets neither ActivityStatusId nor Message, leaving
        /// both at their defaults.
        /// </summary>
        public ExecutionLog CreateStartActivityLogInfo(WorkflowInstance workflowInstance, ActivityInstance activityInstance, string userId)
        {
            var unitOfWorkExecutionLog = new ExecutionLog
            {
                Id = 0,
                WorkflowInstance = workflowInstance,
                WorkflowInstanceId = activityInstance.WorkflowInstanceId,
                ActivityInstance = activityInstance,
                ActivityInstanceId = activityInstance.Id,
                Type = LogType.Info.ToString(),
                UserId = userId,
                Timestamp = DateTime.Now,
                TimestampFa = DateTime.Now.ToPersianDateTime()
            };
            return unitOfWorkExecutionLog;
        }
    }
}
