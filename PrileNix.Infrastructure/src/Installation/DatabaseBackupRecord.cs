namespace PrileNix.Infrastructure.Installation;

/// <summary>
/// Одна резервная копия базы (запись на файл dump) — в системной базе, вне любого тенанта.
/// Имя файла в качестве ключа ненадёжно (ключ устанавливаемой базы — имя, которое меняют), поэтому
/// записываются ключ базы и заголовок на момент копии. <c>Id</c> — UUIDv7 (сортировка по созданию).
/// </summary>
public sealed class DatabaseBackupRecord
{
    /// <summary>Идентификатор копии (UUIDv7; определяет порядок списка и имя файла).</summary>
    public Guid Id { get; set; } = Guid.CreateVersion7();

    /// <summary>Ключ базы установки — к которой относится копия.</summary>
    public string DatabaseKey { get; set; } = "";

    /// <summary>Заголовок базы на момент копии (снимок истории).</summary>
    public string DatabaseTitle { get; set; } = "";

    /// <summary>База на сервере (<c>Сервер/База</c>) на момент копии.</summary>
    public string ServerDatabase { get; set; } = "";

    /// <summary>Мотивация копии (ручная/плановая/перед обновлением/…).</summary>
    public string Reason { get; set; } = "";

    /// <summary>Имя файла dump в каталоге резервных копий.</summary>
    public string FileName { get; set; } = "";

    /// <summary>Размер файла dump, байт (снимок).</summary>
    public long Size { get; set; }

    /// <summary>
    /// The context indexes CreatedAt for listing copies by time. The UUIDv7 Id gives close to the
    /// same order.
    /// </summary>
    public DateTimeOffset CreatedAt { get; set; }
    /// <summary>
    /// Limited to 100 characters in the table.
    /// </summary>
    public string CreatedBy { get; set; }
}
