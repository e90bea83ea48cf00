using PrileNix.Contracts.Dictionaries;
using PrileNix.Contracts.Forms;

namespace PrileNix.Contracts.Server;

/// <summary>Справочники инициализации — не входят в поиск и в API списков.</summary>
public interface IReferenceData
{
    /// <summary>
    /// Each getter returns one built-in dictionary as a read-only list, separate from search and
    /// list APIs.
    /// </summary>
    Task<IReadOnlyList<UnitDto>> GetUnitsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<VatRateDto>> GetVatRatesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PaymentMethodDto>> GetPaymentMethodsAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CurrencyDto>> GetCurrenciesAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<CountryDto>> GetCountriesAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// EU countries come as their own list with their own DTO, apart from GetCountriesAsync.
    /// </summary>
    Task<IReadOnlyList<EuCountryDto>> GetEuCountriesAsync(CancellationToken cancellationToken = default);

    /// <summary>Варианты любого встроенного справочника — общий источник выпадающих списков и проверки значения.
    /// <paramref name="day"/> ограничивает список действующими на дату значениями; не задан — действующие сегодня.</summary>
    Task<IReadOnlyList<FormOptionDto>> GetOptionsAsync(string dictionary, DateOnly? day, CancellationToken cancellationToken = default);
}

/// <summary>Запись основных единиц измерения — только из сидинга модуля: оператор не создаёт единицу сам, но требования к ней вводит.</summary>
public interface IReferenceDataSetup
{
    /// <summary>
    /// Called from module seeding with code, name and precision together; operators never create a
    /// unit, they only add requirements to it.
    /// </summary>
    Task EnsureUnitAsync(string code, string name, int precision, CancellationToken cancellationToken = default);
}

/// <summary>Журнал системных событий — из инициализации, настроек, задания: слой справочников не должен тянуть Domain.</summary>
public interface ISystemLog
{
    /// <summary>
    /// Write is synchronous and returns nothing, so callers in initialisation, settings or jobs
    /// cannot await it or observe a failed write.
    /// </summary>
    void Write(SystemLogEvent entry);
}

/// <summary>Учётные записи пользователей для прав, ссылок и разового надёжного разрешения.</summary>
public interface IUserDirectory
{
    /// <summary>
    /// Returns the whole directory in one call; use GetMembersAsync for a single group instead of
    /// filtering this list.
    /// </summary>
    Task<IReadOnlyList<DirectoryUser>> GetUsersAsync(CancellationToken cancellationToken = default);
    Task<IReadOnlyList<UserGroupInfo>> GetGroupsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The inverse of GetMembersAsync: the groups that contain one user.
    /// </summary>
    Task<IReadOnlyList<UserGroupInfo>> GetGroupsOfUserAsync(Guid userId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Returns ids only; resolve names and details through GetUsersAsync.
    /// </summary>
    Task<IReadOnlyList<Guid>> GetMembersAsync(Guid groupId, CancellationToken cancellationToken = default);
}

/// <summary>Разовое надёжное разрешение — не право и не auth: направленное уведомление.
/// Не передаётся на сторону платформенных сервисов: сборка доставки независима от сборки модуля.</summary>
public interface IUserNotices
{
    Task SendAsync(IReadOnlyCollection<Guid> userIds, UserNotice notice, CancellationToken cancellationToken = default);
}

/// <summary>Вход без пароля по выбранному признаку доверия: второй фактор заводит учётную запись в обход миграции,
/// но уже за ней идёт полное право входа: замок, ожидание подтверждения, документы — тот же отказ с тем же сообщением.</summary>
public interface IUserSignIn
{
    /// <summary>Пара жетонов для указанного <paramref name="method"/> — запись заводится по нему вместе с согласием по учётной записи.</summary>
    Task<Contracts.Api.TokenResponse> SignInAsync(Guid userId, string method, CancellationToken cancellationToken = default);
}

/// <summary>Признаки учётной записи, нужные входу без пароля ответом <c>/token</c> — в миграции хранятся не они.</summary>
public interface IUserSecurityInfo
{
    /// <summary>Включён ли двухфакторный вход: двойной запуск не делает запись доверенной.</summary>
    Task<bool> HasTwoFactorAsync(Guid userId, CancellationToken cancellationToken = default);
}
