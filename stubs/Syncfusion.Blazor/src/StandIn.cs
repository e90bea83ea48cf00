// Stand-in for Syncfusion.Blazor: this project stands in for the Syncfusion Blazor package, which is
// not served here. It keeps the vendor's namespaces and type names but holds only the members the
// client projects (Mail, staff, Finance, Catalog, Inventory, Sales, contracts, Fiscal, KSeF, Tasks) use, written from those callers; the
// components render plain HTML (and SVG for charts) and carry no licence logic.
// This file: the root namespace (services, localizer, request/filter types, enums) and the shared
// helpers every stand-in component uses.
using System.Collections;
using System.Collections.Concurrent;
using System.Globalization;
using System.Reflection;
using System.Resources;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Syncfusion.Blazor;

/// <summary>Start-up registration: only the stand-in's own services (its default strings).</summary>
public static class SyncfusionBlazorServiceExtensions
{
    public static IServiceCollection AddSyncfusionBlazor(this IServiceCollection services)
    {
        services.TryAddSingleton<ISyncfusionStringLocalizer, SyncfusionStringLocalizer>();
        return services;
    }
}

/// <summary>The texts the components show (pager, empty grid, "no records"), replaceable by the host.</summary>
public interface ISyncfusionStringLocalizer
{
    string GetText(string key);
    ResourceManager ResourceManager { get; }
}

/// <summary>The stand-in's built-in English texts.</summary>
public class SyncfusionStringLocalizer : ISyncfusionStringLocalizer
{
    internal static readonly SyncfusionStringLocalizer Default = new();
    public ResourceManager ResourceManager { get; } = new BuiltInStrings();
    public string GetText(string key) => ResourceManager.GetString(key) ?? key;

    private sealed class BuiltInStrings : ResourceManager
    {
        private static readonly Dictionary<string, string> Texts = new()
        {
            ["Grid_EmptyRecord"] = "No records to display",
            ["Grid_GroupDropArea"] = "Drag a column header here to group by it",
            ["Grid_Group"] = "Group by this column",
            ["Grid_Ungroup"] = "Ungroup",
            ["Grid_Columns"] = "Columns",
            ["Grid_Close"] = "Close",
            ["Grid_Expand"] = "Expand or collapse",
            ["Pager_Info"] = "Page {0} of {1} ({2} items)",
            ["Pager_PageSize"] = "Items per page",
            ["DropDowns_NoRecords"] = "No records found",
            ["DropDowns_Clear"] = "Clear",
            ["Dialog_Close"] = "Close",
            ["Dashboard_Move"] = "Move",
            ["Dashboard_Resize"] = "Resize",
            ["Toast_Close"] = "Close",
        };
        public override string? GetString(string name) => GetString(name, null);
        public override string? GetString(string name, CultureInfo? culture) => Texts.GetValueOrDefault(name);
    }
}

/// <summary>Chart themes (PrileNix.Contracts.Client IThemeService.ChartTheme).</summary>
public enum Theme { Fluent2, Fluent2Dark, Fluent2HighContrast }

/// <summary>Filter operators; the grid writes them lower-case into <see cref="WhereFilter.Operator"/>.</summary>
public enum Operator { Equal, StartsWith, Contains }

/// <summary>The data adaptors a data manager can use.</summary>
public enum Adaptors { CustomAdaptor }

/// <summary>What the grid asks its data source for.</summary>
public class DataManagerRequest
{
    public int Skip { get; set; }
    public int Take { get; set; }
    public bool RequiresCounts { get; set; }
    public List<Sort>? Sorted { get; set; }
    public List<WhereFilter>? Where { get; set; }
    public List<string>? Group { get; set; }
    public List<Aggregate>? Aggregates { get; set; }
    public IDictionary<string, string>? GroupByFormatter { get; set; }
}

/// <summary>A sort entry: field name and "ascending" or "descending".</summary>
public class Sort
{
    public string? Name { get; set; }
    public string? Direction { get; set; }
}

/// <summary>A filter leaf (Field, Operator, value) or an and/or node (IsComplex, Condition, predicates).</summary>
public class WhereFilter
{
    public string? Field { get; set; }
    public string? Operator { get; set; }
    public object? value { get; set; }
    public bool IgnoreCase { get; set; } = true;
    public bool IsComplex { get; set; }
    public string? Condition { get; set; }
    public List<WhereFilter>? predicates { get; set; }
}

/// <summary>An aggregate request; named only as the element type of <see cref="DataManagerRequest.Aggregates"/>.</summary>
public class Aggregate;

/// <summary>Shared base: CSS class, unmatched HTML attributes, texts.</summary>
public abstract class SfBase : ComponentBase
{
    [Parameter(CaptureUnmatchedValues = true)] public IReadOnlyDictionary<string, object>? UnmatchedAttributes { get; set; }
    [Parameter] public string? CssClass { get; set; }
    [Inject] private IServiceProvider Services { get; set; } = default!;

    protected string Caption(string key) =>
        (Services.GetService<ISyncfusionStringLocalizer>() ?? SyncfusionStringLocalizer.Default).GetText(key);

    protected static string Css(params string?[] parts) => string.Join(' ', parts.Where(p => !string.IsNullOrWhiteSpace(p)));

    /// <summary>Writes the caller's extra attributes (title, aria-*, type, @onkeydown ...) onto the open element.</summary>
    protected void Splat(RenderTreeBuilder b, int seq, params string[] except) =>
        b.AddMultipleAttributes(seq, UnmatchedAttributes?.Where(a => !except.Contains(a.Key, StringComparer.OrdinalIgnoreCase)));

    protected static string? Size(string? size) =>
        string.IsNullOrWhiteSpace(size) ? null : double.TryParse(size, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? size + "px" : size;
}

/// <summary>
/// A fragment of its owner rendered apart: children that register with the owner (columns, series,
/// field settings) ask it to render again once their parameters are in, without re-running the
/// owner's child content.
/// </summary>
internal sealed class StandInPart : ComponentBase
{
    [Parameter] public RenderFragment? Content { get; set; }
    public void Refresh() => StateHasChanged();
    protected override void BuildRenderTree(RenderTreeBuilder builder) => builder.AddContent(0, Content);
}

/// <summary>Reads fields off rows (properties, nested paths, dictionaries such as ExpandoObject) and converts values.</summary>
internal static class Reflect
{
    private static readonly ConcurrentDictionary<(Type, string), PropertyInfo?> Properties = new();

    public static bool IsScalar(object? item) =>
        item is null or string or Enum or Guid or decimal or DateTime or DateOnly or TimeOnly or DateTimeOffset || item.GetType().IsPrimitive;

    public static object? Get(object? item, string? path)
    {
        if (string.IsNullOrEmpty(path)) return item;
        foreach (var part in path.Split('.'))
        {
            if (item is null) return null;
            if (item is IDictionary<string, object?> map) { item = map.TryGetValue(part, out var found) ? found : null; continue; }
            var property = Properties.GetOrAdd((item.GetType(), part), key => key.Item1.GetProperty(key.Item2, BindingFlags.Public | BindingFlags.Instance));
            item = property?.GetValue(item);
        }
        return item;
    }

    public static string Display(object? value, string? format = null) => value switch
    {
        null => "",
        IFormattable f when !string.IsNullOrEmpty(format) => f.ToString(format, CultureInfo.CurrentCulture),
        IFormattable f => f.ToString(null, CultureInfo.CurrentCulture),
        _ => value.ToString() ?? "",
    };

    public static bool TryConvert<T>(object? value, out T result)
    {
        result = default!;
        if (value is T same) { result = same; return true; }
        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
        if (value is null || value is string { Length: 0 } && target != typeof(string))
            return !typeof(T).IsValueType || Nullable.GetUnderlyingType(typeof(T)) is not null;
        try
        {
            var text = Convert.ToString(value, CultureInfo.InvariantCulture)!;
            object converted = target == typeof(string) ? text
                : target.IsEnum ? (value is string ? Enum.Parse(target, text, true) : Enum.ToObject(target, value))
                : target == typeof(Guid) ? Guid.Parse(text)
                : target == typeof(DateOnly) ? (value is DateTime d ? DateOnly.FromDateTime(d) : DateOnly.Parse(text, CultureInfo.InvariantCulture))
                : target == typeof(TimeOnly) ? (value is DateTime t ? TimeOnly.FromDateTime(t) : TimeOnly.Parse(text, CultureInfo.InvariantCulture))
                : target == typeof(DateTime) && value is DateOnly day ? day.ToDateTime(TimeOnly.MinValue)
                : Convert.ChangeType(value, target, CultureInfo.InvariantCulture);
            result = (T)converted;
            return true;
        }
        catch (Exception e) when (e is FormatException or InvalidCastException or OverflowException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>Orders mixed values: nulls first, then by the values' own comparison, else by text.</summary>
    public static int Compare(object? a, object? b)
    {
        if (a is null || b is null) return a is null ? (b is null ? 0 : -1) : 1;
        if (a.GetType() == b.GetType() && a is IComparable c) return c.CompareTo(b);
        if (IsNumber(a) && IsNumber(b)) return Convert.ToDecimal(a).CompareTo(Convert.ToDecimal(b));
        return string.Compare(Display(a), Display(b), StringComparison.CurrentCultureIgnoreCase);
    }

    public static bool IsNumber(object? v) => v is byte or short or int or long or float or double or decimal or uint or ulong or ushort or sbyte;

    public static IEnumerable<object> Items(IEnumerable? source) => source?.Cast<object>() ?? [];
}
