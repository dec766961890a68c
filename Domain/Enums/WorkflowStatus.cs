/*
 * Status codes of a workflow instance; Finished is an alias for Completed, 1011.
 */
using System.ComponentModel;

namespace AlveNia.Domain.Enums;

public enum WorkflowStatus
{
    [Description("در حال اجرا")] Running = 1010,
    [Description("پایان یافته")] Completed = 1011,
    Finished = Completed
}
