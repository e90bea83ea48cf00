namespace PrileNix.Contracts.Notifications;

public enum NotificationStatus { Pending, Queued, Sending, Sent, Failed, Cancelled, Paused, NoChannel, NotSent, Rejected, Abandoned }
