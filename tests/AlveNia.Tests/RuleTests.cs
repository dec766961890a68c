/*
 * Tests rule logic directly, without the host. It covers the assignment validator's access checks,
 * the static condition evaluator, and the activity status rules of the activity instance service.
 */
using AlveNia.Application.Services;
using AlveNia.Domain.Entities;
using AlveNia.Domain.Enums;

namespace AlveNia.Tests;

public class AssignmentValidatorTests
{
    private readonly DefaultAssignmentValidator _validator = new();

    [Fact]
    public async Task StartAccessFollowsTheAssignedUsersRolesAndOrganisations()
    {
        // User and organisation assignments are comma-separated lists. A user passes when its id,
        // role or organisation is in the matching assignment.
        var byUser = new ActivityInstance { AssignedToUserId = "u1,u2" };
        var byRole = new ActivityInstance { AssignedToRoleId = "r1" };
        var byOrg = new ActivityInstance { AssignedToOrgId = "o1,o2" };

        Assert.True(await _validator.CheckAccessToStartActivityAsync("u2", "", "", byUser));
        Assert.True(await _validator.CheckAccessToStartActivityAsync("u9", "r1", "", byRole));
        Assert.True(await _validator.CheckAccessToStartActivityAsync("u9", "", "o2", byOrg));
        // An activity assigned to nobody lets any user start it.
        Assert.True(await _validator.CheckAccessToStartActivityAsync("u9", "r9", "o9", new ActivityInstance()));
        // Only the kinds the activity is assigned by count. So u3 fails against a user list even
        // with role r1 and organisation o1.
        Assert.False(await _validator.CheckAccessToStartActivityAsync("u3", "r1", "o1", byUser));
        Assert.False(await _validator.CheckAccessToStartActivityAsync("u1", "r2", "o3", byRole));
    }

    [Fact]
    public async Task OnlyTheUserWhoStartedAnActivityMayExecuteIt()
    {
        var started = new ActivityInstance { StartedBy = "u1" };

        Assert.True(await _validator.CheckAccessToExecuteActivityAsync("u1", started));
        Assert.False(await _validator.CheckAccessToExecuteActivityAsync("u2", started));
        // An activity with no StartedBy can be executed by nobody.
        Assert.False(await _validator.CheckAccessToExecuteActivityAsync("u1", new ActivityInstance()));
    }

    [Fact]
    public async Task AssignAccessEvaluatesTheUserExpressionOverTheVariables()
    {
        var definition = new ActivityDefinition
        {
            AssignedToUserId = new WorkflowExpression<string> { Expression = "Vars[\"Requester\"].ToString()" }
        };
        var instance = new WorkflowInstance();
        // The expression reads Vars["Requester"], which is filled here from the instance's input
        // values.
        instance.WorkflowInstanceVariableValues.InputValues["Requester"] = "u7";

        Assert.True(await _validator.CheckAccessToAssignActivityAsync("u7", definition, instance));
        Assert.False(await _validator.CheckAccessToAssignActivityAsync("u8", definition, instance));
        // A definition assigned only by role has no user expression, so the check gives false.
        Assert.False(await _validator.CheckAccessToAssignActivityAsync("u8", new ActivityDefinition { AssignedToRoleId = "r1" }, instance));
    }
}

public class ExpressionEvaluationTests
{
    [Fact]
    public void ConditionsAreTrueFalseOrAnErrorWithItsMessage()
    {
        var variables = new Dictionary<string, object> { ["amount"] = 150L, ["decision"] = "approve" };

        // EvaluateCondition returns a nullable result paired with an error text. With amount 150
        // the first condition is true and the second false.
        Assert.Equal(true, ExpressionEvaluationService.EvaluateCondition("amount > 100 && decision == \"approve\"", variables).result);
        Assert.Equal(false, ExpressionEvaluationService.EvaluateCondition("amount > 200", variables).result);
        // An unknown variable gives a null result and an error that quotes the expression.
        var (result, error) = ExpressionEvaluationService.EvaluateCondition("missing > 1", variables);
        Assert.Null(result);
        Assert.Contains("missing > 1", error);
    }

    [Fact]
    public void EachConditionOfASetIsEvaluatedOnItsOwn()
    {
        var (high, low, broken) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        // Each condition is keyed by its Guid, so the broken one yields a null result with a
        // message while the others still evaluate. An int amount works here just as the long did
        // above.
        var results = ExpressionEvaluationService.EvaluateConditions(
            new Dictionary<Guid, string> { [high] = "amount > 100", [low] = "amount <= 100", [broken] = "amount >" },
            new Dictionary<string, object> { ["amount"] = 150 });

        Assert.Equal(true, results[high].result);
        Assert.Equal(false, results[low].result);
        Assert.Null(results[broken].result);
        Assert.NotNull(results[broken].errorMsg);
    }
}

public class ActivityStatusRuleTests
{
    /// <summary>
    /// The four dependencies are null; these tests call only the status rules.
    /// </summary>
    private readonly ActivityInstanceService _service = new(null!, null!, null!, null!);

    [Theory]
    [InlineData(ActivityStatus.Pending, true)]
    [InlineData(ActivityStatus.Running, true)]
    [InlineData(ActivityStatus.Completed, false)]
    [InlineData(ActivityStatus.WaitingForSubWorkflow, false)]
    [InlineData(ActivityStatus.Failed, false)]
    [InlineData(ActivityStatus.Skipped, false)]
    public void CanExecuteRefusesFinishedAndWaitingActivities(ActivityStatus status, bool allowed)
    {
        // Pending and Running may execute, with a null message. Every other status listed is
        // refused with a message.
        var (result, message) = _service.CanExecute(new ActivityInstance { StatusId = (int)status });

        Assert.Equal(allowed, result);
        Assert.Equal(allowed, message is null);
    }

    [Fact]
    public void OnlyAPendingOrReferredActivityCanBeStarted()
    {
        // Assigned may be started. Running is refused with a Persian message, and a null instance
        // is refused rather than throwing.
        Assert.True(_service.CanBeStarted(new ActivityInstance { StatusId = (int)ActivityStatus.Assigned }).Item1);
        var (allowed, message) = _service.CanBeStarted(new ActivityInstance { StatusId = (int)ActivityStatus.Running });
        Assert.False(allowed);
        Assert.Contains("در حال انجام", message);
        Assert.False(_service.CanBeStarted(null!).Item1);
    }
}
