namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Оператор управления установкой — учётная запись в <c>system.operators</c> (вне Application:
/// в стадию инфраструктуры пользователей Application нет). Хэширование — встроенное
/// <c>PasswordHasher&lt;T&gt;</c> Identity (PBKDF2); роль — только Operator, прочих понятий
/// Application здесь нет.
/// </summary>
public sealed class InstallationOperator
{
    /// <summary>
    /// The random Id carries no creation order, unlike the UUIDv7 backup Id. Use CreatedAt to sort
    /// operators.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    /// <summary>Уникально; в верхнем регистре (нормализованное имя).</summary>
    public string UserName { get; set; } = "";

    /// <summary>Хэш пароля Identity (PBKDF2 v3) — пароль в открытом виде не храним.</summary>
    public string PasswordHash { get; set; } = "";

    /// <summary>
    /// No default is set here, so the code creating the operator must set it.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }

    /// <summary>Меняется при смене пароля (инвалидирует выданные токены — на будущее).</summary>
    public string SecurityStamp { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>Подряд неуспешные входы (сбрасывается при успехе и при истечении блокировки).</summary>
    public int FailedSignIns { get; set; }

    /// <summary>Конец блокировки после <see cref="OperatorAuthService.MaxFailedSignIns"/> неудач; null — нет.</summary>
    public DateTimeOffset? LockedUntil { get; set; }

    /// <summary>
    /// Starts as null for a new operator, since no default is set.
    /// </summary>
    public DateTimeOffset? LastSignInAt { get; set; }
}
