/*
 * Holds the data for exporting a list: columns with a pixel width and alignment, per-row or
 * per-cell styles merged from rule results and mapped to hex colors, total rows, and headings. A
 * column's Width, when set, overrides the default width for its type.
 */
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Server;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>Dışa aktarılan listenin bir sütunu.</summary>
public sealed record ListExportColumn(
    string Path, int Index, string Header, ListFieldModel Field, int? Width)
{
    /// <summary>Açık genişlik yoksa sütun türüne göre varsayılan genişlik.</summary>
    public int Pixels => Width ?? Field.Type switch
    {
        ListFieldType.Money => 110,
        ListFieldType.Date => Field.Format == "d" ? 100 : 140,
        ListFieldType.Number => 80,
        _ => 180
    };

    /// <summary>
    /// Only money columns are right-aligned; every other field type is left-aligned.
    /// </summary>
    public PrintAlign Align => Field.Type is ListFieldType.Money
        ? PrintAlign.Right : PrintAlign.Left;
}

/// <summary>Renk kurallarından çıkan satır/hücre biçimi.</summary>
public readonly record struct ListExportStyle(
    ListRuleColor Text, ListRuleColor Background, bool Bold, bool Italic)
{
    /// <summary>
    /// This is the default value, returned by Of when neither a row nor a cell rule result is
    /// given.
    /// </summary>
    public static readonly ListExportStyle None = default;

    /// <summary>
    /// Cell settings win over row settings, and a cell's Badge fills in whichever of its Text or
    /// Background is missing. For example, a row with Text Red and a cell with only Badge Green
    /// give Text Green and Background Green. Bold or Italic is set if either side sets it.
    /// </summary>
    public static ListExportStyle Of(ListRuleResult? row, ListRuleResult? cell) => row == null && cell == null
        ? None
        : new ListExportStyle(
            cell?.Text ?? cell?.Badge ?? row?.Text ?? default,
            cell?.Background ?? cell?.Badge ?? row?.Background ?? default,
            cell?.Bold == true || (row?.Bold == true),
            cell?.Italic == true || (row?.Italic == true));

    /// <summary>Yazı rengi (hex); renk yoksa null.</summary>
    public string? TextColor => Text switch
    {
        ListRuleColor.Blue => "1D4ED8",
        ListRuleColor.Green => "15803D",
        ListRuleColor.Amber => "B45309",
        ListRuleColor.Red => "B91C1C",
        ListRuleColor.Cyan => "0E7490",
        ListRuleColor.Gray => "6B7280",
        _ => null
    };

    /// <summary>Arka plan rengi (hex); renk yoksa null.</summary>
    public string? BackgroundColor => Background switch
    {
        ListRuleColor.Blue => "DBEAFE",
        ListRuleColor.Green => "DCFCE7",
        ListRuleColor.Amber => "FEF3C7",
        ListRuleColor.Red => "FEE2E2",
        ListRuleColor.Cyan => "CFFAFE",
        ListRuleColor.Gray => "F3F4F6",
        _ => null
    };
}

/// <summary>Toplam satırı.</summary>
public sealed record ListExportTotal(int Level, string Label, IReadOnlyList<ListExportTotalCell> Cells);

/// <summary>
/// Value is typed object? so a total cell can hold a value of any type, or null.
/// </summary>
public sealed record ListExportTotalCell(object? Value, bool IsCount);

public sealed record ListExportHeading(int Level, string Text);
