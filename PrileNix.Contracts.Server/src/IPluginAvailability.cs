namespace PrileNix.Contracts.Server;

/// <summary>Взаимная связь плагинов: плагин ссылается на другой так, что зависит от его наличия.
/// Плагин объявляет связи полем <c>RequiredBy</c> регистрации <c>IPlugin</c>; запись нескольких плагинов под одним
/// <c>PluginId</c> объединяет связи своих регистраций. Срез подтверждает модуль настройки,
/// а не платформа: функцию той подтверждает <c>IPluginCatalogSource</c>.</summary>
public interface IPluginAvailability
{
    /// <summary>Включены ли все плагины, чьи связи способен проверить модуль и что способен проверить — описанные
    /// модулем настройки. О прочих плагинах устойчивой сверки в момент записи признака нет.</summary>
    bool IsEnabled(string pluginId);

    /// <summary>Загружается ли функция регистрации: она связана с живыми плагинами —
    /// своим собственным и теми, на которые ссылается. Той же проверкой пользуется привязка плагинов.</summary>
    bool IsAvailable(object registration);
}

/// <summary>
/// A rule receives a plugin's current settings values and returns a string rather than a bool, so
/// the caller gets text back from each check.
/// </summary>
public delegate string PluginSettingsRule(PluginSettingsValues values);
