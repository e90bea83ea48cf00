namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Установленная база (строка реестра) — в системной базе, вне любого тенанта.
/// </summary>
public sealed class InstalledDatabase
{
    /// <summary>Ключ (маленькие латинские буквы/цифры) — имя файла лицензии.</summary>
    public string Key { get; set; } = "";

    /// <summary>Человекочитаемое название (свободное, может меняться).</summary>
    public string Name { get; set; } = "";

    /// <summary>Сервер БД (токен пула <c>Databases:Servers</c>).</summary>
    public string Server { get; set; } = "Default";

    /// <summary>Имя базы на сервере (латиница/цифры/_, до 63 символов).</summary>
    public string DatabaseName { get; set; } = "";

    /// <summary>Тестовая база (предыдущий параметр лицензии ProductType) — пишется в лицензию, на право входа не влияет.</summary>
    public bool IsTest { get; set; }

    /// <summary>Периодические задачи при старте (лицензия ScheduledJobs) — иначе задача не запускается.</summary>
    public bool ScheduledJobs { get; set; } = true;

    /// <summary>Порядок в списке баз (меняется кнопками «вверх/вниз», v78).</summary>
    public int Position { get; set; }

    /// <summary>
    /// No default is set here. The code that registers a database supplies the creation moment and
    /// author.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Limited to 100 characters in the table, the same as ArchivedBy and MaintenanceBy.
    /// ServiceAccessBy allows 256.
    /// </summary>
    public string CreatedBy { get; set; }

    /// <summary>E-mail выдачи пробной лицензии (только IsTest=true; 747-ФЗ) — в ContractHolder и служебное письмо журнала аудита.</summary>
    public string? TestEmail { get; set; }

    // --- копирование / архив / работы / доступ (v73) ---

    /// <summary>Ключ базы-источника копии (v73; провенанс для отчётов и аудита, FK нет).</summary>
    public string? CopyOf { get; set; }

    /// <summary>Дата создания копии (v73; диагностика/запас, UI не показывает).</summary>
    public DateTimeOffset? CopiedAt { get; set; }

    /// <summary>Момент перевода в архив (v73; null — действующая база).</summary>
    public DateTimeOffset? ArchivedAt { get; set; }

    /// <summary>Кто перевёл в архив (v73).</summary>
    public string? ArchivedBy { get; set; }

    /// <summary>Публичный адрес входа (v73; пишется в License:Address).</summary>
    public string? Address { get; set; }

    /// <summary>Режим работ (v73): заглушка маршрутов для всех ролей.</summary>
    public bool Maintenance { get; set; }

    /// <summary>Сообщение заглушки (v73).</summary>
    public string? MaintenanceMessage { get; set; }

    /// <summary>Дата включения режима работ (v73).</summary>
    public DateTimeOffset? MaintenanceAt { get; set; }

    /// <summary>Кто включил режим работ (v73).</summary>
    public string? MaintenanceBy { get; set; }

    /// <summary>Диагностический доступ без режима работ (v73): до момента (UTC).</summary>
    public DateTimeOffset? ServiceAccessUntil { get; set; }

    /// <summary>Кем выдан диагностический доступ (v73).</summary>
    public string? ServiceAccessBy { get; set; }
}
