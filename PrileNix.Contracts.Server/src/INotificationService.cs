using System.Text.Json.Serialization;

namespace PrileNix.Contracts.Server;

/// <summary>Вход механизма: абоненты вида кладут в журнал строку и ставят её в очередь
/// одним действием — держать транзакцию открытой до очереди нельзя.
/// Текст не передаётся: его подставляет вид из своего состояния — табличного или составного.</summary>
public interface INotificationService
{
    /// <summary>Запись — сам журнал: плагин принимает её как есть.</summary>
    Task<Guid> EnqueueAsync(NotificationRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Статья журнала — фиксирована: её читает плагин, добавление на лету ломает чтение;
/// добавление статьи — смена версии контрактов.</summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum NotificationChoice
{
    /// <summary>
    /// Serialised by name through JsonStringEnumConverter, so renaming a member breaks stored and
    /// plugin-read values, while reordering does not.
    /// </summary>
    Refused,
    Possible,
    Wanted,
}
