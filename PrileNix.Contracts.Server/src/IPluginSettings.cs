namespace PrileNix.Contracts.Server;

/// <summary>Связки отображения и хранения параметров. Чтение параметров провайдера и секрета дается
/// служебным потребителям; для блочных параметров передаётся ключевой блок <see cref="PluginSettingsValues.AccountKey"/>. Запись и доступ
/// по правам оболочки — плагины записи настроек ещё не выполняли.</summary>
public interface IPluginSettings
{
    /// <summary>
    /// Returns the stored values for key; for block settings, the block's AccountKey comes inside
    /// the returned values.
    /// </summary>
    Task<PluginSettingsValues> GetAsync(string key, CancellationToken cancellationToken = default);
}

/// <summary>Доступ плагину к секрету своего провайдера: платформа хранит секрет в журнале под
/// правом секрета, без вывода в оболочку, и отдает его плагину через служебный срез. Этот срез — с провайдерской регистрации:
/// адрес ключа между модулями скрыт, адрес блока — плагину.</summary>
public interface IPluginSecretsWriter
{
    /// <summary>Записывает секрет под правом секрета платформы; пустое значение удаляет запись.
    /// Срез привязан адресом блока: провайдер пишет только в свой блок — на основании его регистрации.</summary>
    Task SetAsync(string settingsKey, string secretKey, string value, CancellationToken cancellationToken = default);
}

/// <summary>
/// Read side of IPluginSecretsWriter, using the same settingsKey and secretKey pair. Writing an
/// empty value deletes the secret, and reading it back then yields an empty string rather than
/// null.
/// </summary>
public interface IPluginSecrets
{
    /// <summary>Возвращает секрет из журнала параметров по адресу <paramref name="settingsKey"/> и свойству <paramref name="secretKey"/> настроек провайдера;
    /// пустая строка — секрета нет. Срез привязан адресом блока: читается только свойство своего провайдера.</summary>
    Task<string> GetAsync(string settingsKey, string secretKey, CancellationToken cancellationToken = default);
}
