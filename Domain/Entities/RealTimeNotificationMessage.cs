/*
 * A notification from one user to another; each enum is kept beside a string copy in StatusStr and
 * NotificationTypeStr.
 */
using AlveNia.Domain.Enums;

namespace AlveNia.Domain.Entities;

public class RealTimeNotificationMessage
{
    public int Id { get; set; }
    public string? SenderUserId { get; set; }
    public string? RecivierUserId { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    /// <summary>
    /// NotificationMessageStatus has a single member, Sent, and NotificationType a single one,
    /// Message.
    /// </summary>
    public NotificationMessageStatus Status { get; set; }
    public string? StatusStr { get; set; }
    public NotificationType NotificationType { get; set; }
    public string? NotificationTypeStr { get; set; }
    public int StartProcessAfterCreatedInMinute { get; set; }
    public DateTime CreatedAt { get; set; }
    public string? CreatedAtFa { get; set; }
}
