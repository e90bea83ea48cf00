using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using System.Globalization;
using System.IO;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Company;
using PrileNix.Infrastructure.Operations;
using PrileNix.Infrastructure.Printing;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// Lets the user take a list out of the system into a CSV, Excel or
/// PDF file. The file is built from the same server metadata as the
/// screen, in the rows the user has, in the columns they chose.
///
/// A small list comes back at once. A large one is written as a
/// background operation that the caller follows from the operations
/// panel; starting a second while one is running is refused.
/// </summary>
public sealed class ListExportService(ListService lists, ListExportStore store, ListDataReader reader,
    ListDescriber describer, IStringLocalizer localizer, TimeProvider clock,
    CompanyService company, ICurrentDatabase database, IBackgroundOperations operations,
    OperationRegistry registry)
{
    private const int ProgressEvery = 500;

    /// <summary>Exports the list, at once when it is small, otherwise as a background operation.</summary>
    public async Task<ListExportResponse> ExportAsync(string key, ListExportRequest request, ListUser user,
        string author, CancellationToken cancellationToken)
    {
        IReadOnlyList<ListScopeFilter> scopes = await lists.ScopesAsync(lists.GetList(lists.Model, key, user.Permissions).Key, cancellationToken);
        Prepared prepared = Prepare(key, request, user, scopes);
        long rows = await reader.CountAsync(prepared.Query, cancellationToken);

        // An empty list is refused rather than written as a file with only its heading.
        if (rows == 0)
            throw new DomainException("list_export_empty");
        // The limit is 5000 rows for PDF and 100000 for the other formats. The message carries
        // both the count and the limit.
        if (rows > prepared.MaxRows)
            throw new DomainException(request.Format == ListExportFormat.Pdf ? "list_export_too_long_pdf" : "list_export_too_long", rows, prepared.MaxRows);

        // The PDF limit is also 5000, and longer PDF exports are refused above, so a PDF is always
        // written at once and never in the background.
        if (rows <= 5000)
            return new ListExportResponse(rows, await WriteAsync(prepared, request, user, author, rows, NoProgress.Instance, cancellationToken), null);

        OperationDto dto = StartInBackground(localizer[prepared.List.TitleKey], user.UserId, (provider, progress, ct) =>
        {
            ListExportService service = provider.GetRequiredService<ListExportService>();
            // The background run asks the provider it is handed for its own service and prepares
            // again, so the writing never uses this request's services. The scopes and the row
            // count are the ones taken when the request came in.
            return service.WriteAsync(service.Prepare(key, request, user, scopes), request, user, author, rows, progress, ct);
        });
        return new ListExportResponse(rows, null, dto);
    }

    /// <summary>Runs the writing as a background operation, one per user at a time.</summary>
    /// <returns>Returns the operation the page follows to the end of it.
    /// </returns>
    internal OperationDto StartInBackground(string title, Guid userId,
        Func<IServiceProvider, IOperationProgress, CancellationToken, Task<ListExportFileDto>> write)
    {
        // Only this user's running export in this database blocks a new one. Finished ones do not
        // count.
        if (registry.Of(database.Key, userId).Any(o => o.Kind == "lists.export" && o.State == OperationState.Running))
            throw new DomainException("list_export_running");

        return operations.Start("lists.export", "Lists.Export.Operation", [title],
            async (provider, progress, ct) =>
            {
                progress.Step("Lists.Export.Writing");
                ListExportFileDto file = await write(provider, progress, ct);
                return OperationResult.Done("Lists.Export.Done", file.FileName, file.Rows)
                    .WithLink($"list-exports?file={file.Id}");
            }, null);
    }

    /// <summary>Checks the caller may see it and lays out the columns once.</summary>
    private Prepared Prepare(string key, ListExportRequest request, ListUser user, IReadOnlyList<ListScopeFilter> scopes)
    {
        // A format number outside the enum is refused the same way as a user without the export
        // right.
        if (!user.CanExport || !Enum.IsDefined(request.Format))
            throw new ForbiddenException();
        // The PDF writer needs the table engine, which is taken later without a null check.
        if (request.Format == ListExportFormat.Pdf && lists.TableEngine() is null)
            throw new DomainException("list_export_no_pdf");

        ListModel model = lists.Model;
        ListDefinitionModel list = lists.GetList(model, key, user.Permissions);
        // The page size and page number play no part here. The query below takes its limit from
        // max.
        ListLayout layout = new(list.Key, request.Columns ?? [], request.Sort ?? [], 20, 1, null, request.Group, request.Rules);
        (layout, _) = model.Normalize(list, layout, user.Permissions);

        // Normalizing may change the layout, so the check is made on what it returns.
        if (layout.Columns.Count == 0)
            throw new DomainException("list_layout_empty");

        ListRuleSet rules = ListRuleSet.Compile(layout.Rules);
        IReadOnlyList<string> groups = layout.Group ?? [];
        // The list's own sort is used only when the request gives neither a sort nor a grouping.
        IReadOnlyList<ListSort> sort = layout.Sort.Count > 0 || groups.Count > 0
            ? layout.Sort : list.Factory.Sort;

        // The grouping columns come first, whatever the wire says.
        sort = [.. groups.Select(path => sort.FirstOrDefault(s => Same(s.Path, path)) ?? new ListSort(path)),
                .. sort.Where(s => !groups.Any(g => Same(g, s.Path)))];

        int max = request.Format == ListExportFormat.Pdf ? 5000 : 100000;
        BuiltListQuery query = lists.QueryBuilder().Build(list, new ListQueryRequest
        {
            Columns = [.. layout.Columns.Select(c => c.Path), .. rules.Paths],
            Sort = [.. sort],
            Filter = request.Filter
        }, user.Permissions, max, scopes);

        return new(list, query, layout.Columns, groups, sort, rules, max);
    }

    private static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

    /// <summary>Writes the prepared list and keeps the file on the server.</summary>
    private async Task<ListExportFileDto> WriteAsync(Prepared prepared, ListExportRequest request, ListUser user,
        string author, long rows, IOperationProgress progress, CancellationToken cancellationToken)
    {
        PrintContext context = await ContextAsync(request.Language, cancellationToken);
        using IDisposable culture = context.UseCulture();
        ListExportSheet sheet = Sheet(prepared, request, user, author, rows, context.Culture);
        return await SaveAsync(sheet, prepared.List.Key, reader.ReadAsync(prepared.Query, cancellationToken),
            request.Format, request.Orientation, context, user.UserId, rows, progress, cancellationToken);
    }

    /// <summary>Turns a language tag into the culture the whole document is formatted in.</summary>
    internal async Task<PrintContext> ContextAsync(string language, CancellationToken cancellationToken)
    {
        CultureInfo culture = PrintService.Culture(language);
        CompanyInfo info = await company.GetInfoAsync(cancellationToken);
        // The TEST marker is passed only when the database is a test one.
        return new(culture, info, new(true, 9, null, null, database.IsTest ? "TEST" : null));
    }

    /// <summary>Writes the finished file to the export store.</summary>
    internal async Task<ListExportFileDto> SaveAsync(ListExportSheet sheet, string listKey,
        IAsyncEnumerable<object?[]> rows, ListExportFormat format, ListExportOrientation orientation,
        PrintContext context, Guid userId, long total, IOperationProgress progress, CancellationToken cancellationToken)
        => await store.SaveAsync(userId, listKey, sheet.Title, format, FileName(sheet.Title, format),
            stream => WriteToAsync(sheet, rows, format, orientation, context, stream, done =>
            {
                // Progress is reported every few hundred rows written.
                if (done % ProgressEvery == 0)
                    progress.Count((int)done, (int)total);
            }, cancellationToken), cancellationToken);

    /// <summary>Points the rows at the writer that makes this format.</summary>
    internal Task<long> WriteToAsync(ListExportSheet sheet, IAsyncEnumerable<object?[]> rows,
        ListExportFormat format, ListExportOrientation orientation, PrintContext context,
        Stream stream, Action<long> written, CancellationToken cancellationToken)
    {
        IListExportWriter writer = format switch
        {
            ListExportFormat.Csv => new CsvExportWriter(),
            ListExportFormat.Pdf => new PdfExportWriter(lists.TableEngine()!, context, orientation),
            _ => new XlsxExportWriter()
        };
        return writer.WriteAsync(sheet, rows, stream, written, cancellationToken);
    }

    /// <summary>Books the title and the time into the file's name.</summary>
    internal string FileName(string title, ListExportFormat format)
        => $"{FileName(title)}_{reader.Local(clock.GetUtcNow()):yyyy-MM-dd_HHmm}.{format.ToString().ToLowerInvariant()}";

    /// <summary>The media type each format is served with.</summary>
    public static string ContentType(ListExportFormat format) => format switch
    {
        ListExportFormat.Csv => "text/csv",
        ListExportFormat.Pdf => "application/pdf",
        _ => "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet"
    };

    /// <summary>Turns what was asked for into the print shape each writer prints.</summary>
    private ListExportSheet Sheet(Prepared prepared, ListExportRequest request, ListUser user, string author,
        long rows, CultureInfo culture)
    {
        ListModel model = lists.Model;

        // Where each of the list's columns sits in what the reader returns, by its path.
        Dictionary<string, int> places = prepared.Query.Columns
            .Select((column, index) => (column.Path, index))
            .ToDictionary(p => p.Path, p => p.Item2, StringComparer.OrdinalIgnoreCase);

        // Every chosen column is looked up by path among the query's columns, without regard to
        // case.
        List<ListExportColumn> columns = prepared.Columns
            .Select(c => (column: c, resolved: prepared.Query.Columns[places[c.Path]]))
            .Select(c => new ListExportColumn(c.column.Path, places[c.column.Path], describer.Header(c.resolved), c.resolved.Field, c.column.Width))
            .ToList();

        // Each grouping path must be one of the exported columns, or First throws.
        List<ListExportColumn> groups = prepared.Groups.Select(path => columns.First(c => Same(c.Path, path))).ToList();
        string none = localizer["Lists.Export.None"].Value;

        // The heading block above the table: the list, its filter, sort and grouping,
        // the number of rows, and when and by whom the file was made.
        List<PrintField> info = [new(localizer["Lists.Export.List"], localizer[prepared.List.TitleKey])];

        string description = describer.Describe(model, prepared.List, request.Filter, user.Permissions, culture, false);
        info.Add(new(localizer["Lists.Export.Filter"], description is { Length: > 0 } ? description : none));

        info.Add(new(localizer["Lists.Export.Sort"], prepared.Sort.Count == 0 ? none
            : string.Join(", ", prepared.Sort.Select(s => $"{Header(s.Path)}{(s.Descending ? " ↓" : " ↑")}"))));
        if (groups.Count > 0)
            info.Add(new(localizer["Lists.Export.Group"], string.Join(" › ", groups.Select(g => g.Header))));
        // The count is formatted in the document's culture, so 12345 becomes "12,345" in en-US and
        // "12.345" in de-DE.
        info.Add(new(localizer["Lists.Export.Rows"], rows.ToString("N0", culture)));
        // The author is left out, comma included, when it is empty.
        info.Add(new(localizer["Lists.Export.Created"], $"{reader.Local(clock.GetUtcNow()).ToString("g", culture)}{(author.Length > 0 ? ", " + author : "")}"));

        return new(localizer, prepared.Rules, reader.Local(clock.GetUtcNow())) { Title = localizer[prepared.List.TitleKey], Culture = culture, Columns = columns, Groups = groups, Info = info, Places = places, GroupHeadings = request.GroupHeadings };

        // The path's heading for the sort line; it stands on its own if the list has no such column.
        string Header(string path)
            => describer.Header(model.Resolve(prepared.List, path, user.Permissions));
    }

    /// <summary>Removes the characters a file name cannot carry, joining the rest with underscores.</summary>
    private static string FileName(string title)
    {
        // Spaces and the listed characters are split on as well, so the name is the same on every
        // OS. "Sales: Q1/North" becomes "Sales_Q1_North".
        string name = string.Join("_", title.Split(Path.GetInvalidFileNameChars().Concat(@"/\:*?""<>| "[..]).ToArray(), StringSplitOptions.RemoveEmptyEntries));
        // A title made only of removed characters falls back to "list".
        return name.Length > 0 ? name : "list";
    }

    /// <summary>What one export needs before it can be written.</summary>
    /// <param name="List"> The list's definition.</param>
    /// <param name="Query"> The query the reader runs.</param>
    /// <param name="Columns"> The columns in the order asked for.</param>
    /// <param name="Groups"> The grouping columns, if any, in the order given.</param>
    /// <param name="Sort"> The whole sort, grouping columns first.</param>
    /// <param name="Rules"> The conditions' rules.</param>
    /// <param name="MaxRows"> The most rows this export allows.</param>
    private sealed record Prepared(ListDefinitionModel List, BuiltListQuery Query, IReadOnlyList<ListLayoutColumn> Columns,
        IReadOnlyList<string> Groups, IReadOnlyList<ListSort> Sort, ListRuleSet Rules, int MaxRows);
}
