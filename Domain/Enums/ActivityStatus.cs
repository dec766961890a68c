using System.ComponentModel;

namespace AlveNia.Domain.Enums;

/// <summary>
/// Status of an activity instance, stored in StatusId. The aliases name the same values, since the
/// code sets a status under one name and reads it under the other.
/// </summary>
public enum ActivityStatus
{
    [Description("در انتظار")] Pending = 1020,
    [Description("در حال انجام")] Running = 1021,
    [Description("تکمیل شده")] Completed = 1022,
    [Description("لغو شده")] Cancelled = 1023,
    [Description("منقضی شده")] Expired = 1024,
    [Description("در انتظار زیرفرآیند")] WaitingForSubWorkflow = 1025,
    [Description("ناموفق")] Failed = 1026,
    [Description("رد شده")] Skipped = 1027,
    Active = Running,
    Assigned = Pending,
    Closed = Completed,
    WaitingForSubProcess = WaitingForSubWorkflow
}
