using Microsoft.AspNetCore.Components;
using Syncfusion.Blazor;
using Syncfusion.Blazor.Data;

namespace PrileNix.Contracts.Client.Lists;

// The grid's data adaptor: every read is handed to the given delegate.
public sealed class ListDataAdaptor : DataAdaptor<IApiClient>
{
    [Parameter, EditorRequired] public Func<DataManagerRequest, Task<object>> Reader { get; set; } = null!;

    /// <summary>
    /// The key is ignored. Reader must be set before the first read.
    /// </summary>
    public override Task<object> ReadAsync(DataManagerRequest dataManagerRequest, string? key = null)
    {
        return Reader(dataManagerRequest);
    }
}
