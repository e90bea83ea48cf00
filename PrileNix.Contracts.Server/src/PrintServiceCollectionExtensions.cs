using Microsoft.Extensions.DependencyInjection;

namespace PrileNix.Contracts.Server;

/// <summary>Регистрация печати в DI.</summary>
public static class PrintServiceCollectionExtensions
{
    /// <summary>Регистрирует печатную форму вида и её провайдера.</summary>
    /// <param name="services">Коллекция сервисов.</param>
    /// <param name="key">Ключ определения печатной формы.</param>
    /// <param name="titleKey">Ключ заголовка печатной формы.</param>
    /// <param name="permission">Разрешение на использование печатной формы.</param>
    public static PrintDefinitionBuilder AddPrintDefinition<TProvider>(this IServiceCollection services, string key, string titleKey, string permissions)
        where TProvider : class, IPrintDataProvider
    {
        // The provider is registered under its own concrete type, the same type stored in
        // ProviderType, with one instance per scope.
        services.AddScoped<TProvider>();
        var registration = new PrintDefinitionRegistration
        {
            Key = key,
            TitleKey = titleKey,
            Permission = permissions,
            ProviderType = typeof(TProvider)
        };
        // Each call adds another singleton registration, and duplicate keys are not checked.
        services.AddSingleton(registration);
        // The builder changes this same registered instance, so columns added after this point
        // still reach consumers.
        return new PrintDefinitionBuilder(registration);
    }

    /// <summary>Регистрирует движок печати.</summary>
    /// <param name="services">Коллекция сервисов.</param>
    public static IServiceCollection AddPrintEngine<TEngine>(this IServiceCollection services)
        where TEngine : class, IPrintEngine => services.AddSingleton<IPrintEngine, TEngine>();

    /// <summary>Регистрирует движок печати для строк таблицы.</summary>
    /// <param name="services">Коллекция сервисов.</param>
    public static IServiceCollection AddTablePrintEngine<TEngine>(this IServiceCollection services)
        where TEngine : class, ITablePrintEngine => services.AddSingleton<ITablePrintEngine, TEngine>();
}
