/*
 * Runs workflow instances through their lifecycle. It starts an instance from a published
 * definition and starts, executes, refers and timer-expires activity instances. It also lists the
 * actions available from an activity. Each public entry point loads the activity instance, its
 * workflow instance and the definition through the unit of work, deserializes RawDefinitionJson
 * into Body, and returns a Response with error strings when a lookup or check fails. Executing a
 * human activity completes it, picks outgoing transitions by action name and condition, and
 * creates the next activity instances, tracking parallel branches in a comma-separated ForkGroupId
 * chain that AND joins consult. Multi-instance subprocess activities start one child workflow per
 * array item, and a child's end resumes the parent once all its siblings are completed.
 */
using AutoMapper;
using CleanArchitecture.Application.Common.Extensions;
using CleanArchitecture.Application.Common.Models;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AlveNia.Application.Common;
using AlveNia.Application.Common.Interfaces;
using AlveNia.Application.Dtos.ActivityInstanceComment;
using AlveNia.Application.Dtos.WorkflowInstance;
using AlveNia.Application.Dtos.WorkflowRuntime;
using AlveNia.Application.Interfaces;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;
using System.Security;
using System.Text.RegularExpressions;
using System.Web;


namespace AlveNia.Application.Services;

/// <summary>
/// Repository access goes through _unitOfWork from BaseService, which receives the unit of work and
/// mapper from the constructor; every write below is staged on it and committed by an explicit
/// SaveChangesAsync.
/// </summary>
public class WorkflowRuntime : BaseService, IWorkflowRuntime
{
    #region ServiceRep
    private IWorkflowInstanceService _workflowInstanceService;
    private IActivityInstanceService _activityInstanceService;
    private IExecutionLogService _executionLogService;
    private ITimerTransitionInstanceService _timerTransitionInstanceService;
    private IAssignmentValidator _assignmentValidator;
    private IWorkflowActionService _workflowActionService;
    private IActivityActionService _activityActionService;

    #endregion
    /// <summary>
    /// Runs the raw SQL built in getWorkflowInstanceDataByPkf and maps the first row, or null, into
    /// WorkflowInstanceDataByPkfResultDto.
    /// </summary>
    private readonly IQueryRunnerService<WorkflowInstanceDataByPkfResultDto> queryRunnerService;

    public WorkflowRuntime(
        IUnitOfWork unitOfWork,
        IMapper mapper,

         #region ServiceRep
        IWorkflowInstanceService workflowInstanceService,
        IActivityInstanceService activityInstanceService,
        IExecutionLogService executionLogService,
        ITimerTransitionInstanceService timerTransitionInstanceService,
        IAssignmentValidator assignmentValidator,
        IWorkflowActionService workflowActionService,
        IActivityActionService activityActionService,
        #endregion


        IQueryRunnerService<WorkflowInstanceDataByPkfResultDto> queryRunnerService
        ) : base(unitOfWork, mapper)
    {
        _workflowInstanceService = workflowInstanceService;
        _activityInstanceService = activityInstanceService;
        _executionLogService = executionLogService;
        _timerTransitionInstanceService = timerTransitionInstanceService;
        _assignmentValidator = assignmentValidator;
        _workflowActionService = workflowActionService;
        _activityActionService = activityActionService;
        this.queryRunnerService = queryRunnerService;
    }

    /// <summary>
    /// Builds a workflow instance plus its start activity instance and log, and commits them in one
    /// save, returning the new instance Id. On a bad definition it returns Data 0 with an error.
    /// ExecuteMultiInstanceSubprocessAsync also calls it to start each child workflow.
    /// </summary>
    public async Task<Response<int>> StartWorkflowInstanceAsync(StartWorkflowInstanceRequestDto request)
    {
        // 1. Fetch and validate the definition

        var definition = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(request.DefinitionId);
        // A missing, unpublished or soft-deleted definition is rejected before anything is
        // created, so nothing is staged on the unit of work.
        if (definition == null || !definition.IsPublished || definition.IsDelete)
            return new Response<int>(0, new List<string> { "Invalid or unpublished workflow definition." });

        // 2. Parse body

        definition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        // Body is filled from RawDefinitionJson on every call; a JSON literal null deserializes to
        // null and is rejected here.
        if (definition.Body == null)
            return new Response<int>(0, new List<string> { "Invalid workflow body." });

        // 3. Create workflow instance

        var workflowInstance = await _workflowInstanceService.CreateInstanceAsync(
            definition,
            request.Title,
            request.StartedById,
            request.Inputs,
            request.CorrelationId
        );
        // The parent links stay null for top-level starts; for children they let
        // ExecuteActivityEndAsync find and resume the parent activity when the child ends.
        workflowInstance.ParentWorkflowInstanceId = request.ParentWorkflowInstanceId;
        workflowInstance.ParentActivityInstanceId = request.ParentActivityInstanceId;

        //4.Handle Start actions
        if (definition.Body.BeforeRun != null)
        {
            foreach (var action in definition.Body.BeforeRun)
            {
                try
                {
                    // BeforeRun actions run against the new, not yet saved instance, in definition
                    // order.
                    await _workflowActionService.ExecuteActionAsync(workflowInstance, action);

                }
                catch (Exception)
                {
                    // With FailurePolicy Stop the exception is swallowed and the loop goes on to
                    // the next BeforeRun action. Any other policy rethrows, which ends the start
                    // before anything has been added to the unit of work.
                    if (action.FailurePolicy == ActionFailurePolicy.Stop)
                    {
                        //não faz nada
                    }
                    else
                    {
                        throw;
                    }
                }

            }
        }
        // 5. Create first activity instance
        var activityInstance = await _activityInstanceService.CreateActivityInstanceAsync(
            workflowInstance,
            definition.Body.Activities.FirstOrDefault(x => x.IsStartActivity), request.StartedById);

        // The start activity is the first definition flagged IsStartActivity; when none is
        // flagged, null is what CreateActivityInstanceAsync receives.
        var executionLog = _executionLogService.CreateStartWorkflowLogInfo(
            workflowInstance, activityInstance, request.StartedById);
        // 6. Persist all

        await _unitOfWork.WorkflowInstances.AddAsync(workflowInstance);
        // Instance, first activity and log are only added here, after all BeforeRun actions have
        // succeeded or been swallowed.
        await _unitOfWork.ActivityInstances.AddAsync(activityInstance);
        await _unitOfWork.ExecutionLogs.AddAsync(executionLog);

        // One save commits the instance, its first activity and the log together; the Id is read
        // only after this save.
        await _unitOfWork.SaveChangesAsync();

        return new Response<int>(workflowInstance.Id);
    }


    /// <summary>
    /// Carries out a user's action on an activity instance. It checks, in order: the activity
    /// exists, the workflow exists, CanExecute, the definition exists and parses. It then applies
    /// the request variables, finds the activity definition, checks execute access and dispatches
    /// by activity type. It returns true after dispatch; failures inside the handlers surface as
    /// exceptions, not error responses.
    /// </summary>
    public async Task<Response<bool>> ExecuteActivityAsync(ExecuteActivityRequestDto requestDto)
    {
        var activityInstance = await _unitOfWork.ActivityInstances
                                 .GetByIdAsync(requestDto.ActivityInstanceId);
        if (activityInstance == null)
            return new Response<bool>(false, new List<string> { "ActivityInstance not found." });

        var workflowInstance = await _unitOfWork.WorkflowInstances
            .GetByIdAsync(activityInstance.WorkflowInstanceId);
        if (workflowInstance is null)
            return new Response<bool>(false, new List<string> { "WorkflowInstance not found." });

        var (canExecute, reason) = _activityInstanceService.CanExecute(activityInstance);
        if (canExecute == false)
            return new Response<bool>(false, new List<string> { reason });

        var definition = await _unitOfWork.WorkflowDefinitions
            .GetByIdAsync(workflowInstance.WorkflowDefinitionId);

        if (definition is null)
            return new Response<bool>(false, new List<string> { "WorkflowDefinition not found." });

        definition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        if (definition.Body is null)
            return new Response<bool>(false, new List<string> { "Workflow definition body is invalid." });


        // Stored variables are loaded before SetVariableAsync so request values are applied over
        // them; the condition expressions in ExecuteActivityUserTaskAsync read these dictionaries.
        workflowInstance.LoadVariablesFromJson();

        // Execute all SetVariableAsync calls in parallel
        var setTasks = requestDto.Variables.Select(kv =>
            _workflowInstanceService.SetVariableAsync(workflowInstance, kv.Key, kv.Value));
        // Select creates one SetVariableAsync task per key and all are awaited together, so they
        // may overlap on the same workflow instance; an empty Variables dictionary produces no
        // tasks.
        await Task.WhenAll(setTasks);

        var currentActivityDef = definition.Body.Activities
             .FirstOrDefault(a => a.Id == activityInstance.ActivityDefinitionId);
        if (currentActivityDef is null)
            return new Response<bool>(false, new List<string> { "Current ActivityDefinition not found." });

        // Execute access is judged from the user id and activity instance only; a denial returns
        // false without calling SaveChangesAsync.
        if (!await _assignmentValidator.CheckAccessToExecuteActivityAsync(requestDto.UserId, activityInstance))
            return new Response<bool>(false, new List<string> { "This user does not access to execute this action" });



        // 5. Handle logic by activity type
        switch (currentActivityDef.Type)
        {
            // Activity types other than Human, End and MultiInstanceSubprocess match no case and
            // still return true with nothing changed.
            case ActivityType.Human:
                await ExecuteActivityUserTaskAsync(
                    definition,
                    workflowInstance,
                    currentActivityDef,
                    activityInstance,
                    requestDto.ActionName, requestDto.UserId, requestDto.UserIdsToAssign, requestDto.Comment
                    );

                break;

            case ActivityType.End:
                await ExecuteActivityEndAsync(
                    definition, workflowInstance,
                   currentActivityDef, activityInstance, requestDto.UserId
                );
                break;

            // The subprocess handler may call ExecuteActivityAsync again for each child's first
            // activity, so nested subprocess activities recurse through this switch.
            case ActivityType.MultiInstanceSubprocess:
                await ExecuteMultiInstanceSubprocessAsync(definition,
                    workflowInstance,
                    currentActivityDef,
                    activityInstance,
                   requestDto.ActionName,
                   requestDto.UserId,
                   requestDto.UserIdsToAssign,
                   requestDto.Comment
                   );
                break;
        }

        return new Response<bool>(true);
    }

    /// <summary>
    /// Runs the activity's "subprocessPropertiesCreator" actions to store child item data, then
    /// reads the activity's "sub_process_properties" property as a JSON array. A missing or empty
    /// array makes it behave as an ordinary human task. Otherwise it marks the activity
    /// WaitingForSubWorkflow and, per array item, starts a child workflow, then starts and executes
    /// that child's first activity as the same user.
    /// </summary>
    private async Task ExecuteMultiInstanceSubprocessAsync(WorkflowDefinition parentWorkFlowDefinition, WorkflowInstance parentWorkFlowInstance, ActivityDefinition currentActivityDef, ActivityInstance activityInstance, string actionName, string userId, string userIdsToAssign, string comment)
    {
        // Only actions with this exact name run; the guard below tests the whole Actions list, so
        // Actions with entries but none of this name give a loop with zero passes.
        var currentActivityDefAction = currentActivityDef.Actions?.Where(x => x.ActionName == "subprocessPropertiesCreator");
        if (currentActivityDef.Actions is not null && currentActivityDef.Actions.Count > 0)
        {
            foreach (var action in currentActivityDefAction)
            {
                try
                {
                    var actionResult = await _activityActionService.ExecuteActionAsync(parentWorkFlowInstance, action);

                    // The action result is turned to text with a trailing newline before being
                    // stored as properties of this workflow instance and activity definition.
                    var arrayResult = $"{actionResult}\n";

                    // Result blocks until the save finishes; an unsucceeded result throws
                    // ApplicationException, which the catch below treats like any action failure.
                    var resultCollectPropeties = _activityInstanceService.SaveActivityInstanceProperties(parentWorkFlowInstance.Id, currentActivityDef.Id, arrayResult).Result;

                    if (!resultCollectPropeties.Succeeded)
                        throw new ApplicationException("اطلاعات زیرفرایند بصورت موفق ذخیره نشد");
                }
                catch (Exception ex)
                {
                    // As with BeforeRun, Stop swallows the error and moves to the next action,
                    // while any other policy rethrows and ends the whole execution.
                    if (action.FailurePolicy == ActionFailurePolicy.Stop)
                    {
                        //does noting if Stop it is handled in activityActionService
                    }
                    else
                    {
                        throw;
                    }
                }

            }
        }
        parentWorkFlowInstance.LoadVariablesFromJson();
        // Properties are read from the activityInstance passed in; a null Properties collection
        // leaves jsonData null.
        var jsonData = activityInstance?.Properties?.FirstOrDefault(e => e.Key == "sub_process_properties").Value?.ToString();

        // JArray.Parse throws if the stored text is not a JSON array, e.g. an object.
        var jarray = jsonData is null ? null : JArray.Parse(jsonData);

        // Example: a stored "[]" has Count 0, so the activity falls back to
        // ExecuteActivityUserTaskAsync with the same action and leaves along its transitions like
        // a human task.
        if (jarray is null || jarray.Count == 0)
        {
            await ExecuteActivityUserTaskAsync(parentWorkFlowDefinition,
            parentWorkFlowInstance,
            currentActivityDef,
            activityInstance,
            actionName,
            userId,
            userIdsToAssign?.ToString(),
            comment
            );

            return;
        }

        // Only set in memory here; this method does not complete the parent activity, which
        // ExecuteActivityEndAsync does when the last child workflow ends.
        activityInstance.StatusId = (int)ActivityStatus.WaitingForSubWorkflow;



        foreach (JToken item in jarray)
        {
            // Each item gets its own definition id, so children of one activity may run different
            // definitions.
            var workflowDefinitionId = 0;

            // With no fixed SubWorkflowDefinitionId (null or 0) each item must carry
            // "workflowDefinitionId"; e.g. {"id":5,"name":"A","workflowDefinitionId":12} starts
            // definition 12, while a fixed id of 7 overrides it.
            if (currentActivityDef.SubWorkflowDefinitionId is null or 0)
                workflowDefinitionId = item.Value<int>("workflowDefinitionId");
            else
                workflowDefinitionId = currentActivityDef.SubWorkflowDefinitionId.GetValueOrDefault();

            var itemVariableName = currentActivityDef.ItemVariableName;
            // Union drops pairs that are equal in both lists, but a key present in both with
            // different values makes ToDictionary throw; the lookups below throw
            // KeyNotFoundException if CreatedBy or pkfEmployee is absent.
            var workflowDevariablesinition = parentWorkFlowInstance.WorkflowInstanceVariableValues.VariableValues.Union(parentWorkFlowInstance.WorkflowInstanceVariableValues.InputValues).ToDictionary();
            // Child inputs: the parent's CreatedBy and pkfEmployee as strings, plus the item "id"
            // under ItemVariableName; e.g. ItemVariableName "pkfItem" and id 5 give {"pkfItem":
            // 5}.
            var workflowVariable = new Dictionary<string, object> {
                    { "CreatedBy", workflowDevariablesinition["CreatedBy"].ToString() },
                    { "pkfEmployee", workflowDevariablesinition["pkfEmployee"].ToString() },
                    { itemVariableName, item.Value<int>("id") }
                };
            // pkfProforma is added as 0 unless ItemVariableName is itself "pkfProforma", so every
            // child has that input.
            if (!workflowVariable.ContainsKey("pkfProforma"))
                workflowVariable["pkfProforma"] = 0;

            // Recursive call into the public start path. The title joins the parent title and the
            // item "name", e.g. "Order 7 - A". The parent links let the child's end resume this
            // activity; the returned Response is not checked, and a failed start carries Data 0.
            var resultSubworkflow = await this.StartWorkflowInstanceAsync(new StartWorkflowInstanceRequestDto()
            {
                CorrelationId = parentWorkFlowInstance.CorrelationId,
                DefinitionId = workflowDefinitionId,

                Inputs = workflowVariable,
                Title = $"{parentWorkFlowInstance.Title} - {item.Value<string>("name")}",
                StartedBy = userId,
                StartedById = userId,
                ParentActivityInstanceId = activityInstance.Id,
                ParentWorkflowInstanceId = parentWorkFlowInstance.Id,
            }
                );

            // The new child's progress entries are ordered by SequenceNumber, and the first
            // entry's ActivityInstanceId is taken as its start activity; Value assumes it is
            // non-null.
            var subprocessWorkflowInstanceDataResult = await _workflowInstanceService.GetProgressAsync(resultSubworkflow.Data);

            var activityInstanceId = subprocessWorkflowInstanceDataResult.Data.OrderBy(x => x.SequenceNumber).First().ActivityInstanceId;

            // The child's first activity is started and then executed as the same user with no
            // action name or comment, so it follows transitions without an ActionName; both
            // Responses are ignored.
            await StartActivityAsync(
                new StartActivityRequestDto()
                {
                    ActivityInstanceId = activityInstanceId.Value,
                    UserId = userId.ToString()
                }
                );

            // Re-enters ExecuteActivityAsync, so the child's first activity is dispatched by its
            // own type, including another subprocess.
            await ExecuteActivityAsync(
                new ExecuteActivityRequestDto()
                {
                    ActivityInstanceId = activityInstanceId.Value,
                    UserId = userId.ToString(),
                    UserIdsToAssign = userIdsToAssign?.ToString(),
                }
                );

        }
    }

    /// <summary>
    /// Marks an activity instance Running with start time and user, logs it and saves. It first
    /// checks CanBeStarted, the workflow and definition lookups, and start access by user, role and
    /// organization. It is idempotent for the same user, and a second user is refused only by
    /// whatever CanBeStarted or the access check decide.
    /// </summary>
    public async Task<Response<bool>> StartActivityAsync(StartActivityRequestDto requestDto)
    {
        var activityInstance = await _unitOfWork.ActivityInstances
                                .GetByIdAsync(requestDto.ActivityInstanceId);

        if (activityInstance == null)
            return new Response<bool>(false, new List<string> { "ActivityInstance not found." });
        // Example: activity already Running with StartedBy "u1" and request user "u1" returns true
        // with no further checks, log or save.
        if (activityInstance.StatusId == (int)ActivityStatus.Running &&
            activityInstance.StartedBy == requestDto.UserId)
            return new Response<bool>(true);

        var (CanBeStarted, reason) = _activityInstanceService.CanBeStarted(activityInstance);
        if (CanBeStarted == false)
            return new Response<bool>(false, new List<string> { reason });

        var workflowInstance = await _unitOfWork.WorkflowInstances
            .GetByIdAsync(activityInstance.WorkflowInstanceId);
        if (workflowInstance is null)
            return new Response<bool>(false, new List<string> { "WorkflowInstance not found." });

        var definition = await _unitOfWork.WorkflowDefinitions
            .GetByIdAsync(workflowInstance.WorkflowDefinitionId);

        if (definition is null)
            return new Response<bool>(false, new List<string> { "WorkflowDefinition not found." });

        definition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        if (definition.Body is null)
            return new Response<bool>(false, new List<string> { "Workflow definition body is invalid." });

        var currentActivityDef = definition.Body.Activities
             .FirstOrDefault(a => a.Id == activityInstance.ActivityDefinitionId);
        if (currentActivityDef is null)
            return new Response<bool>(false, new List<string> { "Current ActivityDefinition not found." });

        if (!await _assignmentValidator.CheckAccessToStartActivityAsync(requestDto.UserId, requestDto.RoleId, requestDto.OrgId, activityInstance))
            return new Response<bool>(false, new List<string> { "This user does not access to start this activity" });

        // Step 4: Mark activity as Running
        activityInstance.StatusId = (int)ActivityStatus.Running;
        // StartedAtFa holds the same kind of timestamp rendered by ToPersianDateTime; both are
        // local time.
        activityInstance.StartedAt = DateTime.Now;
        activityInstance.StartedAtFa = DateTime.Now.ToPersianDateTime();
        activityInstance.StartedBy = requestDto.UserId;

        // Step 5: Log
        var log = _executionLogService.CreateStartActivityLogInfo(
            workflowInstance,
            activityInstance,
            requestDto.UserId);

        // Step 6: Persist

        _unitOfWork.ActivityInstances.Update(activityInstance);
        // The update and the new log are staged together and committed by the single save below.
        await _unitOfWork.ExecutionLogs.AddAsync(log);

        // Step 3: Save all changes
        await _unitOfWork.SaveChangesAsync();
        return new Response<bool>(true);
    }

    /// <summary>
    /// Fires a timer transition for a TimerTransitionInstance id. The activity must pass
    /// CanExecute, and the definition must hold a transition from the current activity with the
    /// timer's TransitionId and a TimerDelayInSecond. The timer is marked executed, the activity
    /// Expired, and the target activity instance is created. Everything is saved in one call,
    /// logged with a null user.
    /// </summary>
    public async Task<Response<bool>> SkipExpiredActivityAsync(int timerTransitionInstanceId)
    {
        var timer = await _unitOfWork.TimerTransitionInstances.GetByIdAsync(timerTransitionInstanceId);
        if (timer is null)
            return new Response<bool>(false, new List<string> { "TimerTransitionInstance not found." });

        var activityInstance = await _unitOfWork.ActivityInstances.GetByIdAsync(timer.ActivityInstanceId);
        if (activityInstance is null)
            return new Response<bool>(false, new List<string> { "ActivityInstance not found." });

        var (canExecute, reason) = _activityInstanceService.CanExecute(activityInstance);
        if (canExecute == false)
            return new Response<bool>(false, new List<string> { reason });

        var workflowInstance = await _unitOfWork.WorkflowInstances
               .GetByIdAsync(activityInstance.WorkflowInstanceId);
        if (workflowInstance is null)
            return new Response<bool>(false, new List<string> { "WorkflowInstance not found." });

        var definition = await _unitOfWork.WorkflowDefinitions
           .GetByIdAsync(workflowInstance.WorkflowDefinitionId);

        if (definition is null)
            return new Response<bool>(false, new List<string> { "WorkflowDefinition not found." });

        definition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        if (definition.Body is null)
            return new Response<bool>(false, new List<string> { "Workflow definition body is invalid." });
        workflowInstance.LoadVariablesFromJson();

        var currentActivityDef = definition.Body.Activities.FirstOrDefault(a => a.Id == activityInstance.ActivityDefinitionId);
        if (currentActivityDef is null)
            return new Response<bool>(false, new List<string> { "Current ActivityDefinition not found." });

        // Step 2: Find matching transition
        var transition = definition.Body.Transitions.FirstOrDefault(t =>
            t.FromActivityId == currentActivityDef.Id &&
            t.Id == timer.TransitionId &&
            t.TimerDelayInSecond is not null);


        // A transition with a matching id but no TimerDelayInSecond, or one leaving another
        // activity, is not accepted.
        if (transition is null)
            return new Response<bool>(false, new List<string> { "Timer transition not found for this activity." });

        // These changes are made in memory before the next activity lookup; if that lookup fails
        // the method returns false without saving them.
        timer.ExecutedAt = DateTime.Now;
        timer.IsExecuted = true;
        activityInstance.StatusId = (int)ActivityStatus.Expired;
        activityInstance.CompletedAt = DateTime.Now;
        activityInstance.CompletedAtFa = DateTime.Now.ToPersianDateTime();

        // Step 5: Load next activity and set next cursor

        var nextActivityDef = definition.Body.Activities
            .FirstOrDefault(a => a.Id == transition.ToActivityId);
        if (nextActivityDef is null)
            return new Response<bool>(false, new List<string> { "Next activity definition not found." });

        // The workflow's business state moves to the target activity's state. No timers or
        // ForkGroupId are set on the next instance here.
        workflowInstance.CurrentBusinessState = nextActivityDef.BusinessState;
        var nextActivityInstance = await _activityInstanceService.CreateActivityInstanceAsync(workflowInstance, nextActivityDef);

        var log = _executionLogService.CreateActivityChangeStateInfo(
    workflowInstance, activityInstance, transition, null, $"Transitioned from Activity {currentActivityDef.Name} to Activity {nextActivityDef.Name} because of timer expiration");

        // Step 7: Persist all
        _unitOfWork.TimerTransitionInstances.Update(timer);
        _unitOfWork.ActivityInstances.Update(activityInstance);
        _unitOfWork.WorkflowInstances.Update(workflowInstance);
        await _unitOfWork.ActivityInstances.AddAsync(nextActivityInstance);

        await _unitOfWork.ExecutionLogs.AddAsync(log);

        await _unitOfWork.SaveChangesAsync();

        return new Response<bool>(true);

    }

    /// <summary>
    /// Reassigns an activity instance to UserIdsToAssign and resets it to Assigned. StartedAt,
    /// StartedAtFa and StartedBy are cleared, so the new assignee must start it again through
    /// StartActivityAsync. Completed, Cancelled and Expired activities are refused; the definition
    /// is only checked for existence, not parsed.
    /// </summary>
    public async Task<Response<bool>> ReferActivityAsync(ReferActivityRequestDto requestDto)
    {
        // Step 1: Get and validate activity instance

        var activityInstance = await _unitOfWork.ActivityInstances
                                 .GetByIdAsync(requestDto.ActivityInstanceId);
        if (activityInstance == null)
            return new Response<bool>(false, new List<string> { "ActivityInstance not found." });
        var workflowInstance = await _unitOfWork.WorkflowInstances
            .GetByIdAsync(activityInstance.WorkflowInstanceId);
        if (workflowInstance is null)
            return new Response<bool>(false, new List<string> { "WorkflowInstance not found." });
        var definition = await _unitOfWork.WorkflowDefinitions
            .GetByIdAsync(workflowInstance.WorkflowDefinitionId);
        if (definition is null)
            return new Response<bool>(false, new List<string> { "WorkflowDefinition not found." });
        if (!await _assignmentValidator.CheckAccessToExecuteActivityAsync(requestDto.UserId, activityInstance))
            return new Response<bool>(false, new List<string> { "This user does not access to refer this Activity" });

        // StatusId is cast to ActivityStatus, so any status outside these three, including
        // Running, may be referred.
        if (new List<ActivityStatus> { ActivityStatus.Completed, ActivityStatus.Cancelled, ActivityStatus.Expired }.Contains((ActivityStatus)activityInstance.StatusId))
            return new Response<bool>(false, new List<string> { $"Activity cannot be refered in state {activityInstance.StatusId}" });
        // The log is built before the status and assignment fields are reset below.
        var executionLog = _executionLogService.CreateReferActivityLogInfo(
            workflowInstance, activityInstance, requestDto.UserId, requestDto.Comment);

        activityInstance.StatusId = (int)ActivityStatus.Assigned;
        activityInstance.StartedAt = null;
        activityInstance.StartedAtFa = null;
        activityInstance.StartedBy = null;
        // The string is stored as given; ReferActivityAsync does not check that the target users
        // exist.
        activityInstance.AssignedToUserId = requestDto.UserIdsToAssign;

        _unitOfWork.ActivityInstances.Update(activityInstance);
        await _unitOfWork.ExecutionLogs.AddAsync(executionLog);
        await _unitOfWork.SaveChangesAsync();

        return new Response<bool>(true);

    }

    /// <summary>
    /// Lists the distinct non-blank ActionName values of transitions leaving this activity's
    /// definition; an activity with only unnamed transitions gives an empty list. Lookup failures
    /// return Data null with an error.
    /// </summary>
    public async Task<Response<List<string>>> GetAvailableActionsAsync(int activityInstanceId)
    {
        var activityInstance = await _unitOfWork.ActivityInstances.GetByIdAsync(activityInstanceId);
        if (activityInstance == null)
            return new Response<List<string>>(null, new List<string> { "ActivityInstance not found." });
        var workflowInstance = await _unitOfWork.WorkflowInstances.GetByIdAsync(activityInstance.WorkflowInstanceId);
        if (workflowInstance is null)
            return new Response<List<string>>(null, new List<string> { "WorkflowInstance not found." });
        var definition = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(workflowInstance.WorkflowDefinitionId);
        if (definition is null)
            return new Response<List<string>>(null, new List<string> { "WorkflowDefinition not found." });
        definition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        if (definition.Body is null)
            return new Response<List<string>>(null, new List<string> { "Workflow definition body is invalid." });
        var actions = definition.Body.Transitions
            .Where(x => x.FromActivityId == activityInstance.ActivityDefinitionId && !string.IsNullOrWhiteSpace(x.ActionName))
            .Select(x => x.ActionName)
            .Distinct()
            .ToList();
        return new Response<List<string>>(actions.Distinct().ToList());
    }
    /// <summary>
    /// Pairs each action name leaving the activity with its ActionForms entry by a left join on
    /// ActionName. Actions without a form get FormUrl "Server" and IsNewPage false. DistinctBy
    /// keeps the first row per action, e.g. two transitions named "Approve" yield one entry. First
    /// throws if the activity definition is missing.
    /// </summary>
    public async Task<Response<List<ActivityActionForm>>> GetAvailableActionsWithFormAsync(int activityInstanceId)
    {
        var activityInstance = await _unitOfWork.ActivityInstances.GetByIdAsync(activityInstanceId);
        if (activityInstance == null)
            return new Response<List<ActivityActionForm>>(null, new List<string> { "ActivityInstance not found." });
        var workflowInstance = await _unitOfWork.WorkflowInstances.GetByIdAsync(activityInstance.WorkflowInstanceId);
        if (workflowInstance is null)
            return new Response<List<ActivityActionForm>>(null, new List<string> { "WorkflowInstance not found." });
        var definition = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(workflowInstance.WorkflowDefinitionId);
        if (definition is null)
            return new Response<List<ActivityActionForm>>(null, new List<string> { "WorkflowDefinition not found." });
        definition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        if (definition.Body is null)
            return new Response<List<ActivityActionForm>>(null, new List<string> { "Workflow definition body is invalid." });
        var actions = definition.Body.Transitions
            .Where(t => t.FromActivityId == activityInstance.ActivityDefinitionId && !string.IsNullOrWhiteSpace(t.ActionName))
            .GroupJoin(
                definition.Body.Activities
                    .First(a => a.Id == activityInstance.ActivityDefinitionId)
                    .ActionForms,
                t => t.ActionName,
                f => f.ActionName,
                (t, formGroup) => new { t, formGroup })
            .SelectMany(
                a => a.formGroup.DefaultIfEmpty(),
                (a, f) => new ActivityActionForm
                {
                    ActionName = a.t.ActionName,
                    FormUrl = f != null ? f.FormUrl : "Server",
                    IsNewPage = f != null ? f.IsNewPage : false,
                })
            .DistinctBy(x => x.ActionName)
            .ToList();
        return new Response<List<ActivityActionForm>>(actions);
    }

    /// <summary>
    /// Completes a human activity through CompleteAsync and picks the outgoing transitions that
    /// match the action and whose condition holds. It then creates one next activity instance per
    /// passing transition, with its fork chain, timers, logs and a notification. A single save at
    /// the end commits all branches; any thrown exception leaves them unsaved.
    /// </summary>
    private async Task ExecuteActivityUserTaskAsync(WorkflowDefinition workflowDefinition, WorkflowInstance workflowInstance, ActivityDefinition currentActivityDef, ActivityInstance activityInstance, string actionName, string userId, string userIdsToAssign, string comment)
    {

        // Step 2: Find matching transition
        var transitions = workflowDefinition.Body.Transitions.Where(t =>
               t.FromActivityId == currentActivityDef.Id).ToList();

        // This check runs before CompleteAsync, so an activity with no outgoing transitions is not
        // completed.
        if (!transitions.Any())
            throw new Exception("No transitions found for this activity.");


        // Step 3: Complete activity instance
        var commentableResult = await _activityInstanceService.CompleteAsync(
          activityInstance,
          workflowInstance,
          workflowDefinition.Body.Activities.First(x => x.Id == activityInstance.ActivityDefinitionId),
          actionName);

        // Only the first error message of a failed completion is thrown.
        if (!commentableResult.Succeeded)
            throw new ApplicationException(commentableResult.ErrorList[0]);

        // Evaluate CELs and gather all valid transitions
        var validTransitions = string.IsNullOrWhiteSpace(actionName)
           ? transitions.Where(t => string.IsNullOrWhiteSpace(t.ActionName)).ToList()
           : transitions.Where(t => string.Equals(t.ActionName, actionName, StringComparison.OrdinalIgnoreCase)).ToList();

        // CompleteAsync has already run by this point, so this exception is raised after
        // completion was requested.
        if (!validTransitions.Any())
            throw new Exception("No valid transition found for action: " + actionName);



        var evaluatedTransitions = new List<Transition>();

        foreach (var transition in validTransitions)
        {
            if (string.IsNullOrWhiteSpace(transition.ConditionExpression))
            {
                evaluatedTransitions.Add(transition); // no CEL = always valid
                continue;
            }

            try
            {
                // InputValues and VariableValues are concatenated; a key in both makes
                // ToDictionary throw, which the catch below logs, dropping that transition.
                var (isValid, error) = ExpressionEvaluationService.EvaluateCondition(
                    transition.ConditionExpression,
                    workflowInstance.WorkflowInstanceVariableValues.InputValues.Concat(workflowInstance.WorkflowInstanceVariableValues.VariableValues).ToDictionary()
                );

                if (isValid == true)
                    evaluatedTransitions.Add(transition);
                else Console.WriteLine(error);

            }
            catch (Exception ex)
            {
                // An expression error only drops the transition; if every transition is dropped
                // the check below throws.
                Console.WriteLine($"Expression error: {ex.Message}");
            }
        }

        if (!evaluatedTransitions.Any())
        {
            throw new Exception("No transition condition evaluated to true.");
        }

        // Fork chain rule: when more than one transition passes, this activity instance's Id
        // becomes a new fork id. Example: instance 40 with ForkGroupId "12" taking two transitions
        // gives both next instances "12,40"; with one transition the chain stays "12".
        var originalForkIds = activityInstance.ForkGroupId;
        string forkIdToApply = evaluatedTransitions.Count > 1 ? activityInstance.Id.ToString() : null;

        foreach (var transition in evaluatedTransitions)
        {

            var nextActivityDef = workflowDefinition.Body.Activities
                .FirstOrDefault(a => a.Id == transition.ToActivityId);

            if (nextActivityDef is null)
                continue;

            // The current instance's chain decides whether the AND join's branch group is
            // finished.
            var shouldCreateJoinedActivity = await ShouldCreateJoinedActivityAsync(workflowDefinition, workflowInstance, nextActivityDef, activityInstance?.ForkGroupId ?? "");

            if (!shouldCreateJoinedActivity)
            {
                // Wait for other branches to finish — do not create the joined activity yet
                continue;
            }

            string forkIdsToAssignToNextActivity;

            // Entering an AND join closes the innermost fork: the last id is popped before
            // appending any new one. Example: a branch with "12,40" reaching the join by one
            // transition gives "12".
            if ((nextActivityDef?.JoinCondition?.Type ?? null) == JoinType.AND)
            {
                forkIdsToAssignToNextActivity = JoinStrings(PopFromForkGroupIds(originalForkIds), forkIdToApply);
            }
            else if (!string.IsNullOrEmpty(forkIdToApply))
            {
                // A non-AND target after a split appends the new fork id, e.g. "12" plus "40"
                // gives "12,40".
                forkIdsToAssignToNextActivity = JoinStrings(originalForkIds, forkIdToApply);
            }
            else
            {
                forkIdsToAssignToNextActivity = originalForkIds;
            }
            #region creating the next activity and transition to it

            // Each next instance is assigned userIdsToAssign as received from the request.
            var nextActivityInstance = await _activityInstanceService.CreateActivityInstanceAsync(
                workflowInstance,
                nextActivityDef,
                userIdsToAssign
            );


            nextActivityInstance.ForkGroupId = forkIdsToAssignToNextActivity;

            var log = _executionLogService.CreateActivityChangeStateInfo(
                workflowInstance, activityInstance, transition, userId, comment);
            // The second log's comment is the script-generated prefix, if any, followed by the
            // user's comment.
            var log2 = _executionLogService.CreateActivityChangeStateInfo(
                workflowInstance, nextActivityInstance, transition, userId, GetCommentOfNextActivityFromScriptResult(commentableResult.Data.ExecuteActionScriptResult ?? "") + comment);
            await _unitOfWork.ActivityInstances.AddAsync(nextActivityInstance);


            // Step 5: Register timer transition for new activity
            var cancelledTimerList = await _timerTransitionInstanceService.CancelAsync(activityInstance.Id);
            var timerList = await _timerTransitionInstanceService.CreateAsync(workflowDefinition, workflowInstance, nextActivityInstance); // recreate for new activity
            _unitOfWork.ActivityInstances.Update(activityInstance);
            _unitOfWork.WorkflowInstances.Update(workflowInstance);
            // Cancelled timers are staged as updates; new timers are added only when creation
            // succeeded with at least one entry.
            cancelledTimerList.Data.ForEach(x => _unitOfWork.TimerTransitionInstances.Update(x));
            await _unitOfWork.ExecutionLogs.AddAsync(log);
            await _unitOfWork.ExecutionLogs.AddAsync(log2);

            if (timerList.Succeeded && timerList.Data.Count > 0)
                await _unitOfWork.TimerTransitionInstances.AddRangeAsync(timerList.Data);



            // Step 6: Send notification

            // Do not fail the workflow just because the notification failed
            #endregion
            try
            {
                // The notification goes from the current activity's assignee to the next one; any
                // exception while staging it is swallowed so the transition still proceeds.
                await _unitOfWork.RealTimeNotificationMessages.AddAsync(new RealTimeNotificationMessage()
                {
                    SenderUserId = activityInstance.AssignedToUserId,
                    RecivierUserId = nextActivityInstance.AssignedToUserId,
                    CreatedAt = DateTime.Now,
                    CreatedAtFa = DateTime.Now.ToPersianDateTime(),
                    StatusStr = NotificationMessageStatus.Sent.ToString(),
                    Status = NotificationMessageStatus.Sent,
                    Body = "you have a new message !",
                    Title = workflowInstance.Title,
                    NotificationType = NotificationType.Message,
                    NotificationTypeStr = NotificationType.Message.ToString(),
                    StartProcessAfterCreatedInMinute = 0,

                });
            }
            catch (Exception ex)
            {

            }
            #region current activity end

            nextActivityDef = null;
            nextActivityInstance = null;
            log = null;
            log2 = null;
            timerList = null;
            #endregion
        }
        // One save commits every branch's next instance, logs, timers and notifications; a
        // transition skipped by a pending join leaves nothing staged for it.
        await _unitOfWork.SaveChangesAsync();
    }

    /// <summary>
    /// Prefixes script output for the next activity's log comment. Example: "ok\n" gives "System
    /// generated:ok\n\n User Generated:", to which the user comment is appended. Null, empty or
    /// newline/whitespace-only output gives "".
    /// </summary>
    private string GetCommentOfNextActivityFromScriptResult(string ScriptResult)
    {
        if (string.IsNullOrEmpty(ScriptResult) || string.IsNullOrEmpty(ScriptResult.Replace("\n", "").Trim()))
        {
            return "";
        }
        return "System generated:" + ScriptResult + "\n User Generated:";
    }

    /// <summary>
    /// Executes nothing despite its name. It finds the transition leaving the instance's activity
    /// definition with the given action name and returns true when the target activity definition
    /// has no org, role or user assignment. It throws when no such transition exists and contains
    /// no await, so it completes synchronously.
    /// </summary>
    private async Task<bool> ExecuteActivityUserTaskForNextAcivityAsync(int fkfActivityInstance, string actionName)
    {
        var activityInstance = _unitOfWork.ActivityInstances.Query(x => x.Id == fkfActivityInstance).Include(x => x.WorkflowInstance).FirstOrDefault();
        var definition = _unitOfWork.ActivityInstances.Query(x => x.Id == fkfActivityInstance).Include(x => x.WorkflowInstance).ThenInclude(y => y.WorkflowDefinition).FirstOrDefault()?.WorkflowInstance?.WorkflowDefinition;
        var body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(definition.RawDefinitionJson);
        // Get the ActivityInstance
        activityInstance = _unitOfWork.ActivityInstances.Query(x => x.Id == fkfActivityInstance).FirstOrDefault();
        var activityDefinitionId = activityInstance.ActivityDefinitionId;
        var nextActivity = body?.Activities.FirstOrDefault(x => x.Id == activityDefinitionId);

        // Step 2: Find matching transition
        var transition = body?.Transitions.FirstOrDefault(x => x.ActionName == actionName && x.FromActivityId == activityDefinitionId);

        if (transition is null)
            throw new Exception("No transitions found for this activity.");
        var nextActivityDef = body.Activities
           .FirstOrDefault(a => a.Id == transition.ToActivityId);

        var useActivityAssignement = false;
        // A target definition that is not found also yields true, since all three null-conditional
        // reads are null.
        if (nextActivityDef?.AssignedToOrgId is null && nextActivityDef?.AssignedToRoleId is null && nextActivityDef?.AssignedToUserId is null)
            useActivityAssignement = true;
        return useActivityAssignement;


    }

    /// <summary>
    /// Completes the End activity and its workflow, sets the workflow's business state to the End
    /// activity's state, logs and saves. If the workflow is a child and all siblings under the same
    /// parent activity are completed, it completes the parent activity and creates an instance of
    /// the parent's next activity. That target is the first transition leaving the parent activity,
    /// with no condition evaluation.
    /// </summary>
    private async Task ExecuteActivityEndAsync(WorkflowDefinition workflowDefinition, WorkflowInstance workflowInstance,
    ActivityDefinition currentActivityDef, ActivityInstance activityInstance, string userId)
    {
        activityInstance.StatusId = (int)ActivityStatus.Completed;
        activityInstance.CompletedAt = DateTime.Now;
        activityInstance.CompletedAtFa = DateTime.Now.ToPersianDateTime();

        workflowInstance.StatusId = (int)WorkflowStatus.Completed;
        workflowInstance.CompletedAt = DateTime.Now;
        workflowInstance.CompletedAtFa = DateTime.Now.ToPersianDateTime();
        workflowInstance.CurrentBusinessState = currentActivityDef.BusinessState;

        var log = _executionLogService.CreateEndWorkflowLogInfo(
            workflowInstance, activityInstance, userId);
        _unitOfWork.ActivityInstances.Update(activityInstance);
        _unitOfWork.WorkflowInstances.Update(workflowInstance);
        await _unitOfWork.ExecutionLogs.AddAsync(log);
        // Saved before the sibling check so this child's Completed status is persisted when
        // siblings are counted.
        await _unitOfWork.SaveChangesAsync();
        if (workflowInstance.ParentWorkflowInstanceId.HasValue && workflowInstance.ParentActivityInstanceId.HasValue)
        {
            // ParentActivityInstanceId is what is passed, and children are counted by that field.
            var isSubCompleted = await IsSubprocessCompletedAsync(workflowInstance.ParentActivityInstanceId.Value);
            if (isSubCompleted)
            {
                var parentActivityInstance = await _unitOfWork.ActivityInstances.GetByIdAsync(workflowInstance.ParentActivityInstanceId.Value);
                parentActivityInstance.StatusId = (int)ActivityStatus.Completed;
                parentActivityInstance.CompletedAt = DateTime.Now;
                parentActivityInstance.CompletedAtFa = DateTime.Now.ToPersianDateTime();

                var parentWorkFlowInstance = await _unitOfWork.WorkflowInstances.GetByIdAsync(workflowInstance.ParentWorkflowInstanceId.Value);
                var parentWorkFlowDefinition = await _unitOfWork.WorkflowDefinitions.GetByIdAsync(parentWorkFlowInstance.WorkflowDefinitionId);
                parentWorkFlowDefinition.Body = JsonConvert.DeserializeObject<WorkflowDefinitionBody>(parentWorkFlowDefinition.RawDefinitionJson);

                var parentActivityDefinition = parentWorkFlowDefinition.Body.Activities.First(a => a.Id == parentActivityInstance.ActivityDefinitionId);
                // Only the first transition leaving the parent activity is used; its ActionName
                // and ConditionExpression are not consulted.
                var transition = parentWorkFlowDefinition.Body.Transitions
                   .FirstOrDefault(t => t.FromActivityId == parentActivityInstance.ActivityDefinitionId);

                parentWorkFlowInstance.LoadVariablesFromJson();
                var nextParentActivityDefinition = parentWorkFlowDefinition.Body.Activities
              .First(a => a.Id == transition.ToActivityId);

                var nextActivityInstance = await _activityInstanceService.CreateActivityInstanceAsync(
               parentWorkFlowInstance, nextParentActivityDefinition);

                // The resumed parent activity is logged with CreateStartWorkflowLogInfo, the same
                // log kind used when a workflow starts.
                var executionLog = _executionLogService.CreateStartWorkflowLogInfo(
          parentWorkFlowInstance, nextActivityInstance, userId);

                await _unitOfWork.ActivityInstances.AddAsync(nextActivityInstance);

                await _unitOfWork.ExecutionLogs.AddAsync(executionLog);
                // This second save commits the parent activity's completion and its next instance.
                await _unitOfWork.SaveChangesAsync();
            }
        }


    }

    /// <summary>
    /// Takes a parent activity instance id and reports whether every workflow instance with that
    /// ParentActivityInstanceId is Completed. Null returns true, and no children at all gives 0
    /// &gt;= 0, also true. Example: 3 children with 2 completed gives false.
    /// </summary>
    private async Task<bool> IsSubprocessCompletedAsync(int? parentWorkflowInstanceId)
    {
        if (parentWorkflowInstanceId is null)
        {
            return true;
        }
        var subProcessWorkFlowInstances = await _unitOfWork.WorkflowInstances.FindAsync(e => e.ParentActivityInstanceId == parentWorkflowInstanceId);

        var countCompleted = subProcessWorkFlowInstances.Count(e => e.StatusId == (int)WorkflowStatus.Completed);
        var countAll = subProcessWorkFlowInstances.Count();

        return countCompleted >= countAll;

    }

    /// <summary>
    /// Wraps the assignment check in a fresh Response whose other members keep their defaults;
    /// exceptions from the lookup propagate to the caller.
    /// </summary>
    public async Task<Response<bool>> ExecuteActivityForNextActivityAsync(int fkfActivityInstance, string actionName)
    {
        Response<bool> result = new();

        result.Data = await ExecuteActivityUserTaskForNextAcivityAsync(fkfActivityInstance, actionName);

        return result;
    }

    /// <summary>
    /// Decides whether to create a target activity now. No join or an OR join always proceeds. For
    /// AND, predecessors are the distinct activities with transitions into the target. Each must
    /// have at least one Completed instance in this workflow, and the fork chain must be finished.
    /// Example: join J fed by A and B; completing A while B runs counts 1 &lt; 2, so J waits.
    /// </summary>
    private async Task<bool> ShouldCreateJoinedActivityAsync(WorkflowDefinition workflowDefinition, WorkflowInstance workflowInstance, ActivityDefinition nextActivityDef, string forkGroupId)
    {
        if (nextActivityDef.JoinCondition is null || nextActivityDef.JoinCondition.Type == JoinType.OR)
            return true; // XOR/ single-path transition

        var predecessorIds = workflowDefinition.Body.Transitions
            .Where(t => t.ToActivityId == nextActivityDef.Id)
            .Select(t => t.FromActivityId)
            .Distinct()
            .ToList();

        if (!predecessorIds.Any())
            return true; // Start of flow — nothing to join

        // Get all ActivityInstances for this workflow
        var allInstances = await _activityInstanceService.GetByWorkflowAsync(workflowInstance.Id);

        // Find all completed instances that belong to any predecessor
        var completedDistinctCount = allInstances
            .Where(ai => ai.StatusId == (int)ActivityStatus.Completed &&
                         predecessorIds.Contains(ai.ActivityDefinitionId))
            .Select(ai => ai.ActivityDefinitionId)
            .Distinct()
            .Count();
        // An empty chain counts as finished, so a join reached outside any fork rests on the
        // predecessor count alone.
        var isInSameJoinGroup = await IsJoinCompleted(forkGroupId);
        return completedDistinctCount >= predecessorIds.Count && isInSameJoinGroup;






    }

    /// <summary>
    /// True when every activity instance whose chain includes all ids of forkGroupId is Completed;
    /// empty chains pass. Example: chain "12,40" with "12,40" Completed and "12,40,55" Running
    /// gives false.
    /// </summary>
    private async Task<bool> IsJoinCompleted(string forkGroupId)
    {
        if (string.IsNullOrEmpty(forkGroupId))
            return true;
        // Instances whose ForkGroupId contains the chain as text are loaded; the superset filter
        // then keeps those whose chain holds every id of it, nested forks' branches included.
        var allforkedInstances = await _unitOfWork.ActivityInstances.FindAsync(e => e.ForkGroupId.Contains(forkGroupId));

        // The text match is loose, e.g. "12,4" is contained in "12,40", but the set check then
        // rejects it because "4" is not one of {12, 40}.
        var allforkedInstancesWhichContainsForkedGroup = allforkedInstances.Where(e => containsAll(e.ForkGroupId, forkGroupId)).ToList();

        var countAll = allforkedInstancesWhichContainsForkedGroup.Where(e => e.StatusId == (int)ActivityStatus.Completed).ToList();

        return allforkedInstancesWhichContainsForkedGroup.Count == countAll.Count;

    }

    /// <summary>
    /// Splits both lists on commas and tests whether the first set holds every element of the
    /// second, e.g. "12,40,55" against "12,40" gives true. Entries are compared as exact strings,
    /// so a space after a comma changes the match.
    /// </summary>
    private bool containsAll(string list1, string list2)
    {
        // Split both comma-separated lists into HashSet of strings
        var set1 = new HashSet<string>(list1.Split(','));
        var set2 = new HashSet<string>(list2.Split(','));

        // Check if set1 has all elements of set2 (i.e. superset)
        bool containsAll = set1.IsSupersetOf(set2);
        return containsAll;
    }

    /// <summary>
    /// Removes the innermost fork id from a chain: "12,40" gives "12", a single "40" gives null,
    /// and null or empty gives null.
    /// </summary>
    private string? PopFromForkGroupIds(string forkGroupId)
    {
        if (string.IsNullOrEmpty(forkGroupId))
        {
            return null;
        }
        var forkGroupIds = forkGroupId.Split(',').ToList();
        forkGroupIds.RemoveAt(forkGroupIds.Count - 1);

        if (forkGroupIds.Count > 0)
            return string.Join(',', forkGroupIds);
        else
            return null;
    }

    /// <summary>
    /// Joins two fork chains with a comma, dropping empty parts: ("12","40") gives "12,40",
    /// ("12",null) gives "12", and two empty inputs give null.
    /// </summary>
    private string? JoinStrings(string str1, string str2)
    {
        if (!string.IsNullOrEmpty(str1) && !string.IsNullOrEmpty(str2))
            return string.Join(',', [str1, str2]);
        else if (!string.IsNullOrEmpty(str1) && string.IsNullOrEmpty(str2))
            return str1;
        else if (string.IsNullOrEmpty(str1) && !string.IsNullOrEmpty(str2))
            return str2;
        return null;
    }

    /// <summary>
    /// Finds the latest activity instance, by highest ai.Id, of a workflow instance whose
    /// VariablesJson has the named property equal to pkf. InputValues is searched first and
    /// VariableValues second. The join on rvnviwListAcitvityNames keeps only activities listed
    /// there for the instance's definition; workflowDefinitionId is not part of the query.
    /// </summary>
    public async Task<WorkflowInstanceDataByPkfResultDto> getWorkflowInstanceDataByPkf(string pkfPropertyName, int workflowDefinitionId, int pkf)
    {
        // The name must be an identifier (letter or underscore, then letters, digits or
        // underscores) before it is spliced into the JSON path; e.g. "pkfProforma" passes,
        // "pkf.Id" returns null without querying.
        if (string.IsNullOrEmpty(pkfPropertyName) || !Regex.IsMatch(pkfPropertyName, "^[A-Za-z_][A-Za-z0-9_]*$"))
            return null;

        string q = @"select top 1 i.Id WorkflowInstanceId,ai.Id ActivityInstanceId ,ai.ActivityDefinitionId from  rvnWorkflowInstance i 
 join rvnActivityInstance ai on ai.WorkflowInstanceId=i.id 
 join rvnviwListAcitvityNames van on van.WorkflowDefinitionId=i.WorkflowDefinitionId and van.ActivityId=ai.ActivityDefinitionId 
 where JSON_VALUE(i.VariablesJson, '$.InputValues." + pkfPropertyName + "')= " + pkf.ToString() + " order by ai.Id desc";
        var result = await queryRunnerService.RunQueryFirst(q);
        // Only when no InputValues match exists is the same query repeated against VariableValues;
        // a miss in both returns null.
        if (result == null)
        {
            q = @"select top 1 i.Id WorkflowInstanceId,ai.Id ActivityInstanceId ,ai.ActivityDefinitionId from  rvnWorkflowInstance i 
 join rvnActivityInstance ai on ai.WorkflowInstanceId=i.id 
 join rvnviwListAcitvityNames van on van.WorkflowDefinitionId=i.WorkflowDefinitionId and van.ActivityId=ai.ActivityDefinitionId 
 where JSON_VALUE(i.VariablesJson, '$.VariableValues." + pkfPropertyName + "')= " + pkf.ToString() + " order by ai.Id desc";
            result = await queryRunnerService.RunQueryFirst(q);
        }


        return result;
    }
}
