using System.Text.Json.Serialization;

namespace PrileNix.Contracts.Server;

/// <summary>Вход механизма: абоненты вида (спецификация §7.6) кладут в журнал строку и ставят её в очередь
/// одним действием — держать транзакцию открытой до очереди нельзя (§2.14).
/// Текст не передаётся: его подставляет вид из своего состояния — табличного или составного (§7.2.3, §7.7.6).</summary>
public interface INotificationService
{
    /// <summary>Запись — сам журнал (§7.6.5): плагин принимает её как есть.</summary>
    Task<Guid> EnqueueAsync(NotificationRequest request, CancellationToken cancellationToken = default);
}

/// <summary>Статья журнала — фиксирована: её читает плагин (спецификация §7.6.5), добавление на лету (§20.6.8) ломает чтение;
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
