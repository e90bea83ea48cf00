/*
 * The delivery statuses a notification can be in; Pending is the default value.
 */
namespace PrileNix.Contracts.Notifications;

public enum NotificationStatus { Pending, Sending, Sent, Failed, Cancelled, Paused, NoChannel, NotSent, Rejected, Abandoned }
