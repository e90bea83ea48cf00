/*
 * A Blazor dialog that takes an export request already prepared by the caller, lets the user pick
 * format, language, group headings and highlights, and posts a copy of it to the list's export
 * endpoint. Open stores the list key, request and row count and shows the dialog. ExportAsync then
 * either hands a returned background operation to the operations tracker or downloads a returned
 * file, closing the dialog on success. The format of the last export is kept in _format and
 * preselected on the next Open.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using Syncfusion.Blazor.Buttons;
using Syncfusion.Blazor.DropDowns;
using PrileNix.Contracts.Client.Forms;
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Operations;

namespace PrileNix.Contracts.Client.Lists;

/// <summary>
/// Eksport listy do formatu: format, język, orientacja, nagłówki grup, wyróżnienia.
/// </summary>
public partial class ListExportDialog : PluginComponentBase
{
    /// <summary>
    /// Built once per type: one option per supported culture, labelled with its native name.
    /// </summary>
    private static readonly List<SelectOption<string>> Languages =
        SupportedCultures.All.Select(l => new SelectOption<string>(l, SupportedCultures.NativeNames[l])).ToList();

    /// <summary>Powyżej tego progu eksport idzie w tle.</summary>
    private const int BackgroundRows = 5000;

    /// <summary>Najwięcej wierszy dla PDF.</summary>
    private const int PdfMaxRows = 5000;

    /// <summary>Najwięcej wierszy dla pozostałych formatów.</summary>
    private const int MaxRows = 100_000;

    public ListExportDialog() { }

    private AppDialog? _dialog;
    private bool _open;
    private bool _busy;
    private string _key = "";
    private string _title = "";
    private long _rows;
    private ListExportRequest _request = new();
    private List<SelectOption<ListExportFormat>> _formats = [];
    private bool _headings = true;
    private bool _highlights = true;
    private string _language = "pl";
    private ListExportFormat _format;

    [Inject] private NavigationManager Navigation { get; set; } = null!;
    [Inject] private IJSRuntime JS { get; set; } = null!;

    /// <summary>Najdłuższy eksport, który wolno postawić: Pdf podlega niższemu progowi.</summary>
    private int Limit => _request.Format == ListExportFormat.Pdf ? PdfMaxRows : MaxRows;

    /// <summary>
    /// Otwiera dialog. `request` niesie już bieżące kolumny, filtr, grupy i sortowanie.
    /// </summary>
    public void Open(string listKey, string title, ListExportRequest request, IReadOnlyList<ListExportFormat> formats, long rows)
    {
        _key = listKey;
        _title = title;
        _request = request;
        _rows = rows;
        // Keeps only the enum options present in formats, so the picker follows enum order rather
        // than the caller's order.
        _formats = EnumOptions<ListExportFormat>().Where(f => formats.Contains(f.Value)).ToList();
        // Reuses the previous export's format when this list still offers it, else the first
        // offered one, so formats must hold at least one entry or the index throws.
        _request.Format = formats.Contains(_format) ? _format : formats[0];
        _open = true;
        StateHasChanged();
    }

    private async Task ExportAsync()
    {
        _busy = true;
        try
        {
            // Remembered before the call so the next Open preselects it even if this export fails.
            _format = _request.Format;
            // A fresh request, so the toggles never change the caller's object; with highlights
            // off, Rules is sent as null.
            var body = new ListExportRequest
            {
                Format = _request.Format,
                Language = _language,
                Columns = _request.Columns,
                Sort = _request.Sort,
                Group = _request.Group,
                Filter = _request.Filter,
                Rules = _highlights ? _request.Rules : null,
                GroupHeadings = _headings,
                Orientation = _request.Orientation,
            };

            ListExportResponse? response = null;
            // A false result leaves the dialog open for another try.
            if (!await RunAsync(async () => response = await Api.PostAsync<ListExportResponse>(
                    $"api/lists/{_key}/export", body), "Lists.Export.Busy"))
            {
                return;
            }

            var op = response!.Operation;
            // A returned operation means the server queued the export instead of returning a file.
            if (op is not null)
            {
                // Eksport w tle: dalszy postęp śledzi okno operacji.
                Operations.Track(op);
                Notifier.Success(L["Operations.Started", L[op.TitleKey, [.. op.TitleArgs]]]);
                _open = false;
                return;
            }

            // The dialog closes only when a file came back and its download succeeded.
            if (response!.File is { } file && await TryAsync(() => ListExportFiles.DownloadAsync(Api, JS, file)))
            {
                _open = false;
            }
        }
        finally
        {
            // Runs on early returns and exceptions too, so the busy state never sticks.
            _busy = false;
        }
    }

    /// <summary>
    /// Zamyka dialog i przechodzi do listy eksportów.
    /// </summary>
    private void OpenMine()
    {
        _open = false;
        Navigation.NavigateTo("list-exports");
    }
}
