namespace PrileNix.Finance.Contracts;

/// <summary>Результат операционной проверки счета (реальной проверки в Белом списке ЦБ).</summary>
public sealed record AccountCheckDto(
    bool Checked,
    bool OnWhiteList,
    string? RequestId,
    DateTimeOffset? CheckedAt);
