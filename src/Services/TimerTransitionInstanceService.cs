/*
 * Turns timed transitions of a workflow definition into timer records for an activity instance,
 * and also cancels and lists those records. CreateAsync picks the transitions leaving the given
 * activity that have a delay but no condition and no action. It evaluates each delay against the
 * instance's variables and builds a record through Create, without adding it to the unit of work.
 * CancelAsync flags an activity instance's open timers, and the two queries return open timers as
 * DTOs, either all of them or only those that are due.
 */
using AutoMapper;
using AutoMapper.QueryableExtensions;
using Microsoft.EntityFrameworkCore;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.TimerTransition;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using CleanArchitecture.Application.Common.Models;

namespace AlveNia.Application.Services;
public class TimerTransitionInstanceService : BaseService, ITimerTransitionInstanceService
{
    public TimerTransitionInstanceService(IUnitOfWork unitOfWork, IMapper mapper) : base(unitOfWork, mapper)
    {
    }

    public async Task<Response<List<TimerTransitionInstance>>> CreateAsync(WorkflowDefinition workflowDefinition,
        WorkflowInstance workflowInstance, ActivityInstance activityInstance)
    {
        var transitionInstances = new List<TimerTransitionInstance>();
        // A transition qualifies only when all four tests pass, so one with a condition or an
        // action name is skipped even if it has a delay; if nothing matches, the result is an
        // empty list.
        foreach (var transition in workflowDefinition.Body.Transitions.Where(x =>
                     x.TimerDelayInSecond != null && (x.FromActivityId == activityInstance.ActivityDefinitionId)
                                                  && (string.IsNullOrWhiteSpace(x.ConditionExpression)
                                                      && string.IsNullOrEmpty(x.ActionName))))
        {
            // Inputs, variables and outputs are merged into one set of pairs for the delay
            // expression; ToDictionary throws if the same key appears in more than one of the
            // three collections.
            var vars = workflowInstance.WorkflowInstanceVariableValues.InputValues
                .Concat(workflowInstance.WorkflowInstanceVariableValues.VariableValues)
                .Concat(workflowInstance.WorkflowInstanceVariableValues.OutputValues);

            transitionInstances.Add(
                Create(
                    activityInstance,
                    transition.Id,
                    await transition.TimerDelayInSecond.EvaluateAsync(new WorkflowContext()
                    {
                        Vars = vars.ToDictionary()
                    })));
        }

        return new Response<List<TimerTransitionInstance>>(transitionInstances);
    }

    private TimerTransitionInstance Create(ActivityInstance activityInstance, Guid transitionId, int delayInSeconds)
    {
        // ExecuteAfter is local time now plus the delay, so 300 seconds evaluated at 10:00:00
        // gives 10:05:00; CreatedAt reads the clock a second time, so the two can differ slightly.
        TimerTransitionInstance transitionInstance = new()
        {
            ActivityInstance = activityInstance,
            ActivityInstanceId = activityInstance.Id,
            TransitionId = transitionId,
            ExecuteAfter = DateTime.Now.AddSeconds(delayInSeconds),
            CreatedAt = DateTime.Now,
        };
        return transitionInstance;
    }

    public async Task<Response<List<TimerTransitionInstance>>> CancelAsync(int activityInstanceId)
    {
        // Only timers that are neither canceled nor executed are touched, so a second call for the
        // same activity finds nothing; the flags are set on the loaded entities, and this method
        // does not call SaveChangesAsync itself.
        var timers = await _unitOfWork.TimerTransitionInstances.FindAsync(x =>
            x.ActivityInstanceId == activityInstanceId && !x.IsCanceled && !x.IsExecuted);

        foreach (var timer in timers)
        {
            timer.IsCanceled = true;
            timer.CanceledAt = DateTime.Now;
        }

        return new Response<List<TimerTransitionInstance>>(timers);
    }

    public async Task<Response<List<TimerTransitionResponseDto>>> GetPendingTimersAsync()
    {
        // Pending means open whatever ExecuteAfter holds, so this list also contains timers that
        // are already due.
        var timers = await _unitOfWork.TimerTransitionInstances
            .Query(t => !t.IsCanceled && !t.IsExecuted)
            .Select(t => new TimerTransitionResponseDto
            {
                Id = t.Id,
                ActivityInstanceId = t.ActivityInstanceId,
                TransitionId = t.TransitionId,
                ExecuteAfter = t.ExecuteAfter,
            })
            .ToListAsync();

        return new Response<List<TimerTransitionResponseDto>>(timers);
    }

    public async Task<Response<List<TimerTransitionResponseDto>>> GetExpiredTimersAsync()
    {
        // A timer counts as due once the current local time reaches ExecuteAfter, equality
        // included, which matches how Create computes ExecuteAfter from DateTime.Now.
        var timers = await _unitOfWork.TimerTransitionInstances
            .Query(t => !t.IsCanceled && !t.IsExecuted && DateTime.Now >= t.ExecuteAfter)
            .Select(t => new TimerTransitionResponseDto
            {
                Id = t.Id,
                ActivityInstanceId = t.ActivityInstanceId,
                TransitionId = t.TransitionId,
                ExecuteAfter = t.ExecuteAfter,
            })
            .ToListAsync();

        return new Response<List<TimerTransitionResponseDto>>(timers);
    }
}
