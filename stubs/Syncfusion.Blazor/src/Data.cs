// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Data): the data manager a grid reads through, the
// custom adaptor base a caller overrides (ReadAsync), the result type and the grouping helper.
using System.Collections;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Syncfusion.Blazor.Data;

/// <summary>One page of rows (Result) and the total row count (Count).</summary>
public class DataResult
{
    public IEnumerable Result { get; set; } = Array.Empty<object>();
    public int Count { get; set; }
}

/// <summary>What a grid offers its data manager.</summary>
internal interface IDataManagerHost
{
    void Attach(SfDataManager manager);
}

internal interface IAdaptor
{
    Task<object> ReadAsync(DataManagerRequest dataManagerRequest, string? key = null);
}

/// <summary>Hands the grid's reads to the adaptor component placed inside it.</summary>
public class SfDataManager : SfBase
{
    [Parameter] public Adaptors Adaptor { get; set; }
    [Parameter] public RenderFragment? ChildContent { get; set; }
    [CascadingParameter] private IDataManagerHost? Host { get; set; }

    internal IAdaptor? Reader { get; set; }

    protected override void OnInitialized() => Host?.Attach(this);

    protected override void BuildRenderTree(RenderTreeBuilder b)
    {
        b.OpenComponent<CascadingValue<SfDataManager>>(0);
        b.AddComponentParameter(1, "Value", this);
        b.AddComponentParameter(2, "IsFixed", true);
        b.AddComponentParameter(3, "ChildContent", ChildContent);
        b.CloseComponent();
    }
}

/// <summary>A custom adaptor: a component placed in <see cref="SfDataManager"/> whose ReadAsync answers
/// every read with a <see cref="DataResult"/> (or a plain row list). T names the service it reads from.</summary>
public abstract class DataAdaptor<T> : ComponentBase, IAdaptor
{
    [CascadingParameter] private SfDataManager? Manager { get; set; }

    protected override void OnInitialized()
    {
        if (Manager is not null) Manager.Reader = this;
    }

    public virtual Task<object> ReadAsync(DataManagerRequest dataManagerRequest, string? key = null) =>
        Task.FromResult<object>(new DataResult());
}

/// <summary>A group of rows: its field, key, rows (or nested groups) and row count.</summary>
internal sealed class StandInGroup
{
    public required string Field { get; init; }
    public object? Key { get; init; }
    public string? KeyText { get; init; }
    public List<object> Items { get; set; } = [];
    public int Count { get; set; }
}

public static class DataUtil
{
    /// <summary>Groups rows by a field, keeping first-seen order; applied to groups already made, it groups
    /// inside each of them. A field with a format in <paramref name="format"/> groups by the formatted text.</summary>
    public static IEnumerable Group<T>(IEnumerable jsonData, string field, List<Aggregate> aggregates, int level,
        IDictionary<string, string> format, bool isLazyLoad = false, bool isServerGroupNullable = false)
    {
        var items = jsonData.Cast<object>().ToList();
        if (items.Count > 0 && items.All(i => i is StandInGroup))
        {
            foreach (StandInGroup group in items)
                group.Items = Group<T>(group.Items, field, aggregates, level + 1, format).Cast<object>().ToList();
            return items;
        }
        var pattern = format.TryGetValue(field, out var f) ? f : null;
        var groups = new List<StandInGroup>();
        foreach (var item in items)
        {
            var raw = Reflect.Get(item, field);
            var text = raw is null ? null : Reflect.Display(raw, pattern);
            var key = pattern is null ? raw : text;
            var group = groups.FirstOrDefault(g => Equals(g.Key, key));
            if (group is null) groups.Add(group = new StandInGroup { Field = field, Key = key, KeyText = text });
            group.Items.Add(item);
            group.Count++;
        }
        return groups;
    }
}
