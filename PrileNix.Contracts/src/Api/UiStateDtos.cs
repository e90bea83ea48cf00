namespace PrileNix.Contracts.Api;

/// <summary>
/// Zapisany stan interfejsu: wartości użytkownika i wartości firmy.
/// </summary>
public sealed record UiStateDto(
    IReadOnlyDictionary<string, string> Mine,
    IReadOnlyDictionary<string, string> Company);

/// <summary>Wartość do zapisania pod kluczem stanu.</summary>
public sealed record SaveUiStateRequest(string Value);

/// <summary>Klucze stanu interfejsu.</summary>
public static class UiStateKeys
{
    /// <summary>Prefiks kluczy okien: „window:{key}:{sizeClass}”.</summary>
    public const string WindowPrefix = "window:";

    /// <summary>Klucz stanu okna dla danej klasy rozmiaru.</summary>
    public static string Window(string windowKey, string sizeClass) => WindowPrefix + windowKey + ":" + sizeClass;

    /// <summary>Która zakładka edytowanego dokumentu jest aktywna.</summary>
    public static string FormTab(string formKey) => "form:" + formKey + ":tab";

    /// <summary>Czy panel edytowanego dokumentu jest zwinięty.</summary>
    public static string FormCollapsed(string formKey) => "form:" + formKey + ":collapsed";

    /// <summary>Jak otwiera się edytowany dokument.</summary>
    public static string OpenAs(string formKey) => "open:" + formKey;

    /// <summary>Ostatnia wersja changeloga, którą użytkownik widział.</summary>
    public const string ChangelogSeen = "changelog:seen";
}
