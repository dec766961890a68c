namespace AlveNia.Domain.Enums;

public enum ActivityType
{
    Human,
    End,
    MultiInstanceSubprocess
}

public enum JoinType
{
    AND,
    OR
}

/// <summary>
/// What happens when an action script throws: Fail rethrows, Stop and Ignore go on as the callers
/// decide.
/// </summary>
public enum ActionFailurePolicy
{
    Fail,
    Stop,
    Ignore
}

public enum LogType
{
    Info
}

public enum NotificationMessageStatus
{
    Sent
}

public enum NotificationType
{
    Message
}
