/*
 * After commit, queues a "reservation expired" notification to the user who confirmed the order,
 * with the order number as the template parameter. When no recipient is found, nothing is sent.
 */
using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

internal sealed class NotifyExpiredReservation(INotificationService notifications, IUserDirectory directory, IUnitOfWork unitOfWork)
    : IPostCommitEventHandler<SalesOrderReservationExpiredEvent>
{
    public async Task HandleAsync(SalesOrderReservationExpiredEvent expired, CancellationToken cancellationToken)
    {
        var recipient = await OrderPeople.RecipientAsync(directory, expired.ConfirmedById, cancellationToken);
        if (recipient is null) return;
        const string template = "sales.reservation_expired";
        // The reference joins the template, order id and event id, giving each expiry event a
        // distinct reference. The enqueue runs through unitOfWork.ExecuteAsync using the token it
        // passes in.
        await unitOfWork.ExecuteAsync(ct => notifications.EnqueueAsync(new NotificationRequest
        {
            Template = template,
            Recipient = recipient,
            Parameters = new Dictionary<string, string> { ["number"] = expired.Number },
            Reference = $"{template}:{expired.OrderId}:{expired.EventId}"
        }, ct), cancellationToken);
    }
}
