namespace PrileNix.Contracts.Portal;

/// <summary>
/// Portal dil seçimi.
/// </summary>
public interface IPortalCulture
{
    /// <summary>Aktif dil kodu (ör. "tr").</summary>
    string Language { get; }

    /// <summary>Aktif kültür.</summary>
    CultureInfo Culture { get; }

    /// <summary>
    /// Takes a language code in the same form as Language, such as "tr".
    /// </summary>
    Task SetAsync(string language);
}
