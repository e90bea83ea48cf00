using PrileNix.Contracts.Server;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Адресат уведомления по заказу — активный пользователь-автор; для неизвестного или неактивного — null.
/// </summary>
internal static class OrderPeople
{
    public static async Task<NotificationRecipient?> RecipientAsync(IUserDirectory directory,
        Guid? userId, CancellationToken cancellationToken)
    {
        // An order without an author gets no recipient.
        if (userId is not { } id) { return null; }
        // The whole directory is fetched; only an active user with this id matches.
        var user = (await directory.GetUsersAsync(cancellationToken)).FirstOrDefault(u => u.Id == id && u.Active);
        return user is null ? null : new NotificationRecipient(user.DisplayName, UserId: user.Id);
    }
}
