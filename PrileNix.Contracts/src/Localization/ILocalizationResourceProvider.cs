namespace PrileNix.Contracts.Localization;

/// <summary>A source of UI strings for one language, keyed by string key.</summary>
public interface ILocalizationResourceProvider
{
    IReadOnlyDictionary<string, string> GetStrings(string language);
}
