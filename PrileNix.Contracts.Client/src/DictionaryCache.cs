using Microsoft.Extensions.Localization;
using PrileNix.Contracts;
using PrileNix.Contracts.Client.Forms;

namespace PrileNix.Contracts.Client;

/// <summary>
/// Клиентская проекция записи справочника.
/// </summary>
/// <param name="Code">Код записи.</param>
/// <param name="Names">Названия по языкам.</param>
/// <param name="IsActive">Признак активности.</param>
public sealed record DictionaryEntryView(string Code, IReadOnlyDictionary<string, string> Names, bool IsActive);

/// <summary>
/// Локальный кэш справочников в памяти: каждый справочник грузится с бэкенда один раз
/// и живёт, пока его не сбросят, — без этого поля ввода с выпадающими списками дёргали бы сервер при каждом обращении.
/// </summary>
public sealed class DictionaryCache
{
    /// <summary>
    /// The task itself is cached, not its result, so callers asking for the same dictionary while
    /// it loads share one request.
    /// </summary>
    private readonly Dictionary<string, Task<List<DictionaryEntryView>>> _loaded = new();
    private IApiClient _api;
    public DictionaryCache(IApiClient api) => _api = api;
    /// <summary>
    /// Возвращает записи справочника; ошибка загрузки не кэшируется, следующий вызов повторит запрос.
    /// </summary>
    public Task<List<DictionaryEntryView>> GetAsync(string dictionary)
    {
        // Only a faulted task is replaced. A pending or completed one is returned as is until
        // Invalidate removes it.
        if (!_loaded.TryGetValue(dictionary, out Task<List<DictionaryEntryView>>? task) || task.IsFaulted)
        {
            task = _api.GetAsync<List<DictionaryEntryView>>($"api/dictionaries/{dictionary}");
            _loaded[dictionary] = task;
        }

        return task;
    }
    /// <summary>Сбрасывает кэшированный справочник, чтобы следующее обращение перезагрузило его с бэкенда.</summary>
    /// <param name="dictionary">Имя справочника для сброса.</param>
    public void Invalidate(string dictionary) => _loaded.Remove(dictionary);
    /// <summary>Отображаемое имя записи по коду на текущем языке; пустой код даёт пустую строку.</summary>
    public async Task<string> NameAsync(string dictionary, string code, IStringLocalizer localizer)
    {
        if (string.IsNullOrEmpty(code))
        {
            return "";
        }
        try
        {
            List<DictionaryEntryView> entries = await GetAsync(dictionary);
            DictionaryEntryView? entry = entries.FirstOrDefault(e => e.Code == code);
            // A code missing from the dictionary is shown as the raw code, not as an empty string.
            return entry is null ? code : FormText.Pick(localizer, entry.Names, null, code);
        }
        catch (ApiException)
        {
            // If loading fails, the code is shown instead of a name. The faulted task stays
            // cached, and the next GetAsync retries it.
            return code;
        }
    }
}
