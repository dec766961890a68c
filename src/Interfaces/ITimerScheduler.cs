/*
 * Schedules a trigger for one workflow instance and activity definition at a UTC time.
 */
using System;
using System.Threading.Tasks;

namespace AlveNia.Application.Interfaces
{
    public interface ITimerScheduler
    {
        Task ScheduleAsync(Guid workflowInstanceId, Guid activityDefinitionId, DateTime triggerAtUtc);
    }
}
