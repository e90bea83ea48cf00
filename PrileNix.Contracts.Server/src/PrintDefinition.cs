namespace PrileNix.Contracts.Server;

/// <summary>Колонка таблицы печати.</summary>
/// <param name="Key">Ключ колонки таблицы печати.</param>
/// <param name="LabelKey">Ключ метки колонки таблицы печати.</param>
public sealed record PrintColumnInfo(string Key, string LabelKey);

/// <summary>Регистрация печатной формы.</summary>
public sealed class PrintDefinitionRegistration
{
    /// <summary>Ключ определения печатной формы.</summary>
    public required string Key { get; init; }

    /// <summary>Ключ заголовка печатной формы.</summary>
    public required string TitleKey { get; init; }

    /// <summary>Разрешение на использование печатной формы.</summary>
    public string? Permission { get; init; }

    /// <summary>Тип провайдера данных печатной формы.</summary>
    public required Type ProviderType { get; init; }

    /// <summary>Колонки таблицы печати.</summary>
    public List<PrintColumnInfo> Columns { get; } = new();

    /// <summary>Ключи колонок, скрытых по умолчанию.</summary>
    public List<string> DefaultHiddenColumns { get; } = new();
}

/// <summary>Построение метаданных колонок печати.</summary>
/// <param name="registration">Метаданные колонок печати.</param>
public sealed class PrintDefinitionBuilder(PrintDefinitionRegistration registration)
{
    /// <summary>Добавить колонку таблицы печати.</summary>
    /// <param name="key">Ключ колонки таблицы печати.</param>
    /// <param name="labelKey">Ключ метки колонки таблицы печати.</param>
    /// <param name="hiddenByDefault">Скрыта ли колонка по умолчанию.</param>
    public PrintDefinitionBuilder Column(string key, string labelKey, bool hiddenByDefault = false)
    {
        // Columns keep the order of the calls. A repeated key is not rejected and is added a
        // second time.
        registration.Columns.Add(new PrintColumnInfo(key, labelKey));
        if (hiddenByDefault)
        {
            // Through this method, a hidden key is always also present in Columns.
            registration.DefaultHiddenColumns.Add(key);
        }

        // The method returns the same builder so that calls can be chained.
        return this;
    }
}
