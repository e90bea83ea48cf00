/*
 * Builds list reports from a report definition: it checks export rights and row limits, computes
 * grouped totals with one totals query per currency path, then lays out either a detail sheet
 * (streamed rows with subtotal lines) or a summary sheet (one row per leaf group) for the export
 * writers. Check, preview, export and file output all start from the Plan returned by Prepare, and
 * the last three run LoadAsync inside the print context's culture and a reader snapshot. Totals
 * are read once into ReportTotals, keyed by level and group values, and both sheet kinds pull
 * their subtotal lines back out of it through callbacks. Preview captures the laid-out table
 * through a recording engine instead of producing bytes, and large detail exports move to a
 * background operation.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using PrileNix.Contracts.Lists;
using PrileNix.Contracts.Operations;
using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Lists.Export;

public sealed partial class ListReportService: IListReports
{
    private readonly ListService _lists;
    private readonly ListExportService _exports;
    private readonly ListDataReader _reader;
    private readonly ListDescriber _describer;
    private readonly IStringLocalizer _localizer;
    private readonly TimeProvider _clock;

    public ListReportService(ListService lists, ListExportService exports, ListDataReader reader, ListDescriber describer, IStringLocalizer localizer, TimeProvider clock)
    {
        _lists = lists;
        _exports = exports;
        _reader = reader;
        _describer = describer;
        _localizer = localizer;
        _clock = clock;
    }

    /// <summary>
    /// Returns the lists the caller may report on, filtered by the user's permission set.
    /// </summary>
    public IReadOnlyList<KeyValuePair<string, string>> Lists(ListReportUser user)
    {
        return _lists.Available(user.Permissions);
    }

    /// <summary>
    /// Runs only the planning step, so the caller gets the adjusted definition and the entries
    /// Prepare removed without any query being executed.
    /// </summary>
    public ListReportCheck Check(ListReportDefinition definition, ListReportUser user)
    {
        Plan plan = Prepare(definition, null, user);
        return new ListReportCheck(plan.Definition, plan.Removed);
    }

    /// <summary>
    /// Loads at most 200 rows and renders them through the PDF writer. The writer's output is
    /// thrown away, and only the table structure the writer produced is turned into preview DTOs.
    /// </summary>
    public async Task<ListReportPreview> PreviewAsync(ListReportDefinition definition, string title, ListFilter? listFilter, string language, ListReportUser user, CancellationToken cancellationToken)
    {
        Plan plan = Prepare(definition, listFilter, user);
        PrintContext context = await _exports.ContextAsync(language, cancellationToken);
        // The culture scope and the reader snapshot wrap all loading and rendering, so every query
        // and every formatted value in the preview shares one culture and one data snapshot.
        using (context.UseCulture())
        await using (await _reader.SnapshotAsync(cancellationToken))
        {
            Data data = await LoadAsync(plan, title, user, context.Culture, 200, cancellationToken);
            Recorder recorder = new Recorder();
            // The writer needs a target stream, but the Recorder engine returns no bytes, so this
            // stream only satisfies the signature.
            await using MemoryStream nothing = new MemoryStream();
            // The empty delegate is the progress callback; a preview reports no progress.
            await new PdfExportWriter(recorder, context, plan.Definition.Orientation).WriteAsync(data.Sheet, data.Rows, nothing, delegate
            {
            }, cancellationToken);
            // Recorder.Table is set when the writer hands its table to the engine, which
            // WriteAsync has done by this point.
            PrintTable table = recorder.Table!;
            List<ListReportField> fields = table.Fields.Select((PrintField f) => new ListReportField(f.Label, f.Value)).ToList();
            List<ListReportHeader> headers = table.Columns.Select((PrintColumn c) => new ListReportHeader(c.Label, c.Align == PrintAlign.Right)).ToList();
            // Each printed row keeps its heading, level and total flags, so the preview can show
            // group headings and subtotal lines as the PDF would.
            List<ListReportRow> rows = table.Rows.Select((PrintTableRow r) => new ListReportRow(r.Cells.Select((PrintTableCell c) => new ListReportCell(c.Text, c.Color, c.Background, c.Bold, c.Italic)).ToList(), r.Heading, r.Level, r.Total)).ToList();
            return new ListReportPreview(title, fields, headers, rows, data.Count, data.Truncated, plan.Removed);
        }
    }

    /// <summary>
    /// Count and limit checks come first through CountAsync. An empty result is an error here,
    /// unlike in the public WriteAsync, which returns null.
    /// </summary>
    public async Task<ListExportResponse> ExportAsync(ListReportDefinition definition, string title, ListFilter? listFilter, ListExportFormat format, string language, ListReportUser user, CancellationToken cancellationToken)
    {
        (Plan plan, long count, var limit) = await CountAsync(definition, listFilter, format, user, cancellationToken);
        if (count == 0L)
        {
            throw new DomainException("list_export_empty");
        }
        // Summary reports and detail reports of up to 5000 rows are written inline. For PDF,
        // CountAsync already rejects detail reports over 5000 rows, so only non-PDF detail reports
        // of 5001 to 100000 rows reach the background branch.
        if (count <= 5000L || !plan.Definition.Details)
        {
            long value = count;
            ListExportFileDto file = await WriteAsync(plan, title, format, language, user, limit, NoProgress.Instance, cancellationToken);
            return new ListExportResponse(value, file, null);
        }
        // The response carries the count and the started operation instead of a file.
        return new ListExportResponse(count, null, _exports.StartInBackground(title, user.UserId, (IServiceProvider scope, IOperationProgress progress, CancellationToken ct) =>
        {
            // The background delegate runs in its own service scope, so it resolves a fresh
            // service and casts it to the concrete type to reach the private Prepare and
            // WriteAsync. The plan is rebuilt from the original inputs in that scope.
            ListReportService service = (ListReportService)scope.GetRequiredService<IListReports>();
            return service.WriteAsync(service.Prepare(definition, listFilter, user), title, format, language, user, limit, progress, ct);
        }));
    }

    /// <summary>
    /// Produces the report as an in-memory file without storing it. It returns null when the
    /// definition matches no rows, and it fails when the rendered bytes exceed maxBytes.
    /// </summary>
    public async Task<ListReportFile?> WriteAsync(ListReportDefinition definition, string title, ListExportFormat format, string language, ListReportUser user, int maxBytes, CancellationToken cancellationToken)
    {
        (Plan plan, long count, var limit) = await CountAsync(definition, null, format, user, cancellationToken);
        if (count == 0L)
        {
            return null;
        }
        PrintContext context = await _exports.ContextAsync(language, cancellationToken);
        using (context.UseCulture())
        await using (await _reader.SnapshotAsync(cancellationToken))
        {
            Data data = await LoadCheckedAsync(plan, title, format, user, limit, context.Culture, cancellationToken);
            using MemoryStream stream = new MemoryStream();
            await _exports.WriteToAsync(data.Sheet, data.Rows, format, plan.Definition.Orientation, context, stream, delegate
            {
            }, cancellationToken);
            // The size check happens only after the whole file has been rendered into memory.
            if (stream.Length > maxBytes)
            {
                // The limit is reported in whole megabytes using integer division, for example
                // 5242880 bytes becomes 5.
                throw new DomainException("report_file_too_large", [maxBytes / 1048576]);
            }
            return new ListReportFile(_exports.FileName(data.Sheet.Title, format), ListExportService.ContentType(format), stream.ToArray(), count);
        }
    }

    /// <summary>
    /// Shared gate for every export path. It requires the export permission and a defined format,
    /// and it requires a table engine for PDF. It returns the plan, the total row count and the
    /// per-format row limit.
    /// </summary>
    private async Task<(Plan Plan, long Count, int Limit)> CountAsync(ListReportDefinition definition, ListFilter? listFilter, ListExportFormat format, ListReportUser user, CancellationToken cancellationToken)
    {
        if (!user.Permissions.Contains("core.lists.export") || !Enum.IsDefined(format))
        {
            throw new ForbiddenException();
        }
        if (format == ListExportFormat.Pdf && _lists.TableEngine() == null)
        {
            throw new DomainException("list_export_no_pdf");
        }
        Plan plan = Prepare(definition, listFilter, user);
        // The row count comes from a rows query built with limit 1 and passed to the reader's
        // count.
        long count = await _reader.CountAsync(Rows(plan, 1), cancellationToken);
        int limit = ((format == ListExportFormat.Pdf) ? 5000 : 100000);
        // Only detail reports are held to the row limit here. Summary reports pass at any row
        // count, because their sheet rows are leaf groups, not list rows.
        if (!plan.Definition.Details || count <= limit)
        {
            return (Plan: plan, Count: count, Limit: limit);
        }
        // The error carries the actual count and the limit, for example 12000 and 5000 for a PDF.
        throw new DomainException((format == ListExportFormat.Pdf) ? "list_export_too_long_pdf" : "list_export_too_long", [count, limit]);
    }

    /// <summary>
    /// Writes the report through the export service's SaveAsync, which also receives the list key,
    /// user, line count and progress. This overload is used both inline and from the background
    /// operation.
    /// </summary>
    private async Task<ListExportFileDto> WriteAsync(Plan plan, string title, ListExportFormat format, string language, ListReportUser user, int limit, IOperationProgress progress, CancellationToken cancellationToken)
    {
        PrintContext context = await _exports.ContextAsync(language, cancellationToken);
        using (context.UseCulture())
        await using (await _reader.SnapshotAsync(cancellationToken))
        {
            Data data = await LoadCheckedAsync(plan, title, format, user, limit, context.Culture, cancellationToken);
            return await _exports.SaveAsync(data.Sheet, plan.List.Key, data.Rows, format, plan.Definition.Orientation, context, user.UserId, data.Lines, progress, cancellationToken);
        }
    }

    /// <summary>
    /// Wraps LoadAsync so that any truncation becomes an error: exports never emit a silently
    /// cut-off file, while the preview accepts truncated data.
    /// </summary>
    private async Task<Data> LoadCheckedAsync(Plan plan, string title, ListExportFormat format, ListReportUser user, int limit, CultureInfo culture, CancellationToken cancellationToken)
    {
        Data result = await LoadAsync(plan, title, user, culture, limit, cancellationToken);
        Data data;
        if (!result.Truncated)
        {
            data = result;
        }
        else
        {
            // Lines is the number of sheet rows: list rows for detail reports, leaf group rows for
            // summaries. That is why a summary can still fail here after passing CountAsync.
            throw new DomainException((format == ListExportFormat.Pdf) ? "list_export_too_long_pdf" : "list_export_too_long", [result.Lines, limit]);
        }
        return data;
    }

    /// <summary>
    /// Collects every non-empty Path in a filter tree, depth first, yielding each node's children
    /// before the node itself. A null node or null Children list contributes nothing.
    /// </summary>
    private static IEnumerable<string> Paths(ListFilter? node)
    {
        if (node != null)
        {
            return (node.Children ?? new List<ListFilter>()).SelectMany(Paths).Concat(string.IsNullOrEmpty(node.Path) ? Array.Empty<string>() : [node.Path]);
        }
        return Array.Empty<string>();
    }

    /// <summary>
    /// Paths are compared ordinal and case-insensitively throughout, so "Customer.Name" and
    /// "customer.name" match.
    /// </summary>
    private static bool Same(string a, string b)
    {
        return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Builds the detail rows query. Selected paths are the report columns plus any paths the rule
    /// set references, resolved against the list and deduplicated by path.
    /// </summary>
    private BuiltListQuery Rows(Plan plan, int limit)
    {
        List<ResolvedListPath> paths = plan.Columns.Select(((ListReportColumn, ResolvedListPath) c) => c.Item2).Concat(plan.Rules.Paths.Select((string p) => _lists.Model.Resolve(plan.List, p, plan.Permissions))).DistinctBy((ResolvedListPath p) => p.Path)
            .ToList();
        // Each group's direction comes from a sort entry on the same path and defaults to
        // ascending when there is none.
        List<bool> desc = plan.Groups.Select(((ResolvedListPath, ListGroupPeriod) g) => plan.Definition.Sort.FirstOrDefault((ListSort s) => Same(s.Path, g.Item1.Path))?.Descending ?? false).ToList();
        // Sort entries on a path that is grouped by its plain value are dropped, because the group
        // ordering already covers them. Entries on a date grouped by a period stay as secondary
        // sorting.
        List<ListSort> sort = plan.Definition.Sort.Where((ListSort s) => plan.Groups.All(((ResolvedListPath, ListGroupPeriod) g) => !Same(g.Item1.Path, s.Path) || g.Item2 != ListGroupPeriod.Value)).ToList();
        // Only when the report has neither sort entries nor groups does the list's factory sort
        // apply, restricted to the paths this user can resolve.
        if (sort.Count == 0 && plan.Groups.Count == 0)
        {
            sort = plan.List.Factory.Sort.Where((ListSort s) => _lists.Model.TryResolve(plan.List, s.Path, plan.Permissions, out var _)).ToList();
        }
        return _lists.QueryBuilder().BuildRows(plan.List, plan.Groups, desc, paths, sort, plan.Filter, plan.Permissions, limit);
    }

    /// <summary>
    /// Runs the totals first, because the grand count (level 0, no group values) feeds the info
    /// block, the truncation flag and the count-in-headings decision.
    /// </summary>
    private async Task<Data> LoadAsync(Plan plan, string title, ListReportUser user, CultureInfo culture, int limit, CancellationToken cancellationToken)
    {
        ReportTotals totals = await TotalsAsync(plan, cancellationToken);
        long count = totals.CountOf(0, Array.Empty<object>());
        // Group columns use keys "$g0", "$g1" and so on, with Index equal to the group position
        // and width 140. Date groups by year, quarter or month get the localized period in
        // parentheses, for example "Created (Month)".
        List<ListExportColumn> groups = plan.Groups.Select(((ResolvedListPath, ListGroupPeriod) g, int i) => new ListExportColumn("$g" + i.ToString(CultureInfo.InvariantCulture), i, _describer.Header(g.Item1) + ((g.Item1.Field.Type == ListFieldType.Date && (g.Item2 == ListGroupPeriod.Year || g.Item2 == ListGroupPeriod.Quarter || g.Item2 == ListGroupPeriod.Month)) ? (" (" + _localizer["Enum.ListGroupPeriod." + g.Item2.ToString()]) + ")" : ""), ListQueryBuilder.GroupField(g.Item1, g.Item2), 140)).ToList();
        List<PrintField> info = Info(plan, groups, user, count, culture);
        // The timestamp is converted to the reader's local time before it is given to the sheet.
        DateTime now = _reader.Local(_clock.GetUtcNow());
        if (!plan.Definition.Details)
        {
            return Summary(plan, title, totals, groups, info, now, culture, count, limit);
        }
        return Details(plan, title, totals, groups, info, now, culture, count, limit, cancellationToken);
    }

    /// <summary>
    /// Builds the header block: list title, the filter description or a "None" text when that is
    /// empty, the group chain joined with " › " when grouping is used, the row count formatted as
    /// N0, and the creation time.
    /// </summary>
    private List<PrintField> Info(Plan plan, IReadOnlyList<ListExportColumn> groups, ListReportUser user, long count, CultureInfo culture)
    {
        string text = _describer.Describe(_lists.Model, plan.List, plan.Filter, plan.Permissions, culture);
        List<PrintField> fields = new List<PrintField>
        {
            new PrintField(_localizer["Lists.Export.List"], _localizer[plan.List.TitleKey]),
            new PrintField(_localizer["Lists.Export.Filter"],(text.Length > 0) ? text : _localizer["Lists.Export.None"])
        };
        if (groups.Count > 0)
        {
            fields.Add(new PrintField(_localizer["Lists.Export.Group"], string.Join(" › ", groups.Select((ListExportColumn g) => g.Header))));
        }
        fields.Add(new PrintField(_localizer["Lists.Export.Rows"], count.ToString("N0", culture)));
        // The user's name is appended after a comma only when it is non-empty.
        fields.Add(new PrintField(_localizer["Lists.Export.Created"],_reader.Local(_clock.GetUtcNow()).ToString("g", culture) + ((user.Name.Length > 0) ? (", " + user.Name) : "")));
        return fields;
    }

    /// <summary>
    /// Numbers every (column, aggregate) pair with a running Place that indexes all totals values.
    /// It then runs one totals query per distinct currency path and once more with no currency, so
    /// group counts and non-currency aggregates always exist under a null currency.
    /// </summary>
    private async Task<ReportTotals> TotalsAsync(Plan plan, CancellationToken cancellationToken)
    {
        List<Counted> counted = new List<Counted>();
        for (int column = 0; column < plan.Columns.Count; column++)
        {
            (ListReportColumn reportColumn, ResolvedListPath path) = plan.Columns[column];
            // The currency path is the sibling of the value field: the last path segment is
            // replaced with the field's CurrencyField, so "order.amount" with currency field
            // "currency" gives "order.currency".
            string? currency = (path.Field.CurrencyField == null) ? null : string.Join('.', path.Path.Split('.')[..^1].Append(path.Field.CurrencyField));
            foreach (ListAggregate aggregate in reportColumn.Aggregates)
            {
                // Count aggregates get no currency, so they are computed in the null-currency
                // query.
                counted.Add(new Counted(column, aggregate, counted.Count, (aggregate == ListAggregate.Count) ? null : currency));
            }
        }
        List<GroupTotal> totals = new List<GroupTotal>();
        // Null is always included, even when every aggregate is currency-bound. In that case the
        // query still runs, with an empty aggregate list, to supply the per-group counts. Null
        // sorts first under the ordinal comparer.
        foreach (string? currency in counted.Select((Counted c) => c.Currency).Append(null).Distinct().OrderBy((string? c) => c, StringComparer.Ordinal))
        {
            List<Counted> part = counted.Where((Counted c) => c.Currency == currency).ToList();
            ResolvedListPath? currencyPath = ((currency == null) ? null : _lists.Model.Resolve(plan.List, currency, plan.Permissions));
            var (sql, parameters) = _lists.QueryBuilder().BuildTotals(plan.List, plan.Groups, part.Select((Counted c) => (plan.Columns[c.Column].Item2, c.Aggregate)).ToList(), currencyPath, plan.Filter, plan.Permissions);
            List<object[]> rows = await _reader.ReadTotalsAsync(sql, parameters, cancellationToken);
            // More than 20000 result rows for a single totals query are rejected.
            if (rows.Count > 20000)
            {
                throw new DomainException("report_too_many_groups", 20000);
            }
            // Result row layout: [0] level, [1..count] group values, [count+1] currency code,
            // [count+2] row count, [count+3+i] the i-th aggregate of this part.
            int count = plan.Groups.Count;
            foreach (object[] row in rows)
            {
                object?[] groups = new object?[count];
                for (int i = 0; i < count; i++)
                {
                    object? value = row[1 + i];
                    // Group values are normalized with the same group field the query grouped on,
                    // so lookups by later row values build matching keys.
                    groups[i] = ((value != null) ? _reader.Normalize(value, ListQueryBuilder.GroupField(plan.Groups[i].Item1, plan.Groups[i].Item2)) : null);
                }
                Dictionary<int, object?> values = new Dictionary<int, object?>();
                for (int i = 0; i < part.Count; i++)
                {
                    object? value = row[count + 3 + i];
                    // Values are stored under the global Place, not the index within this part, so
                    // values from different currency queries can be merged into one dictionary.
                    values[part[i].Place] = ((value != null) ? _reader.Normalize(value, plan.Columns[part[i].Column].Item2.Field) : null);
                }
                // The currency code is kept only for currency queries, and an empty string stands
                // in for a null code there. The null query leaves Currency null, which CountOf and
                // Lines use to find the plain entry.
                totals.Add(new GroupTotal(Convert.ToInt32(row[0], CultureInfo.InvariantCulture), groups, ((currency != null) ? (row[count + 1]?.ToString() ?? "") : null), Convert.ToInt64(row[count + 2], CultureInfo.InvariantCulture), values));
            }
        }
        return new ReportTotals(counted, totals);
    }

    /// <summary>
    /// Returns null when the aggregate has no value for this group. The flag is true only for Count
    /// aggregates.
    /// </summary>
    private static ListExportTotalCell? Cell(Counted counted, IReadOnlyDictionary<int, object?> values)
    {
        object? obj = values.GetValueOrDefault(counted.Place);
        if (obj == null)
        {
            return null;
        }
        return new ListExportTotalCell(obj, counted.Aggregate == ListAggregate.Count);
    }

    /// <summary>
    /// Produces the detail sheet's total lines for one group level: one line per aggregate function
    /// and currency line. The group key is the row's first level+1 values, or empty for the grand
    /// total.
    /// </summary>
    private IEnumerable<ListExportTotal> TotalLines(int level, object[]? row, ListExportSheet sheet, IReadOnlyList<ListExportColumn> groups, IReadOnlyList<ListExportColumn> columns, ReportTotals totals, IReadOnlyList<ListAggregate> functions, IReadOnlyList<Counted> counted, int shift)
    {
        string label = Label(level, row, sheet, groups);
        List<(string? Currency, Dictionary<int, object?> Values)> lines = totals.Lines(level + 1, (row != null) ? row[..(level + 1)] : Array.Empty<object>()).ToList();
        foreach (ListAggregate function in functions)
        {
            foreach (var (text, values) in lines)
            {
                ListExportTotalCell?[] array = new ListExportTotalCell?[columns.Count];
                foreach (Counted item in counted.Where((Counted c) => c.Aggregate == function))
                {
                    // shift moves every cell one column right when a label column was inserted at
                    // the front.
                    array[item.Column + shift] = Cell(item, values);
                }
                // With several currency lines, a function that has nothing in a given currency is
                // skipped. A lone line is always emitted, even when empty.
                if (array.All((ListExportTotalCell? c) => c == null) && lines.Count > 1)
                {
                    continue;
                }
                // The suffix names the function only when several functions are shown, and the
                // currency only when more than one currency occurs and this function has
                // currency-bound cells, for example "Subtotal North – Sum, EUR".
                List<string?> list = new List<string?>
                {
                    (functions.Count <= 1) ? null : _localizer["Enum.ListAggregate." + function.ToString()].Value,
                    (totals.ManyCurrencies && counted.Any((Counted c) => c.Aggregate == function && c.Currency != null)) ? text : null
                }.Where((string? t) => !string.IsNullOrEmpty(t)).ToList();
                yield return new ListExportTotal(level, (list.Count != 0) ? (label + " – " + string.Join(", ",list)) : label, array);
            }
        }
    }

    /// <summary>
    /// A negative level or a missing row means the grand total. Otherwise the level's group value
    /// is formatted by the sheet and "—" replaces empty text.
    /// </summary>
    private string Label(int level, object[]? row, ListExportSheet sheet, IReadOnlyList<ListExportColumn> groups)
    {
        if (level < 0 || row == null)
        {
            return _localizer["Lists.Report.Total"];
        }
        string text = sheet.Text(groups[level], row[groups[level].Index]);
        return _localizer["Lists.Report.Subtotal", text.Length > 0 ? text : "—"];
    }

    /// <summary>
    /// Detail layout: the rows query streams list rows, and subtotals come from the Totals callback
    /// rather than from the rows themselves.
    /// </summary>
    private Data Details(Plan plan, string title, ReportTotals totals, List<ListExportColumn> groups, List<PrintField> info, DateTime now, CultureInfo culture, long count, int limit, CancellationToken cancellationToken)
    {
        BuiltListQuery query = Rows(plan, limit);
        // Maps each query column path to its position in the result row, case-insensitively, so
        // report columns and rules can locate their values.
        Dictionary<string, int> places = query.Columns.Select((ResolvedListPath c, int i) => (Path: c.Path, Index: i)).ToDictionary(p => p.Path, p => p.Index, StringComparer.OrdinalIgnoreCase);
        List<ListExportColumn> columns = (from c in plan.Columns
            select new ListExportColumn(c.Item2.Path, places[c.Item2.Path], _describer.Header(c.Item2), c.Item2.Field, c.Item1.Width)).ToList();
        IReadOnlyList<Counted> counted = totals.Counted;
        int shift = 0;
        // When the first report column carries an aggregate, an empty "$label" column is inserted
        // in front. The total line's label then gets its own cell instead of sharing one with
        // column 0's aggregate.
        if (counted.Any((Counted c) => c.Column == 0))
        {
            columns.Insert(0, new ListExportColumn("$label", -1, "", new ListFieldModel("$label", "", "", ListFieldType.Text), 140));
            shift = 1;
        }
        List<ListAggregate> functions = (from c in counted
            select c.Aggregate).Distinct().Order()
            .ToList();
        // The sheet is declared before it is assigned so that the Totals lambda captures the
        // variable and sees the finished sheet when it is called.
        ListExportSheet sheet = null!;
        sheet = new ListExportSheet(_localizer, plan.Rules, now)
        {
            Title = title,
            Culture = culture,
            Columns = columns,
            Groups = groups,
            Info = info,
            Places = places,
            GroupHeadings = true,
            CountInHeadings = plan.Definition.ShowCount && count <= limit,
            Totals = ((counted.Count == 0) ? null : ((Func<int, object[], IEnumerable<ListExportTotal>>)((int level, object[] row) => TotalLines(level, row, sheet, groups, columns, totals, functions, counted, shift))))
        };
        // Rows are read lazily from the reader. Lines equals the list count, and the result is
        // truncated when the count exceeds the limit given to the query.
        return new Data(sheet, _reader.ReadAsync(query, cancellationToken), count, count, count > limit);
    }

    /// <summary>
    /// Summary layout: one sheet row per leaf group and currency line. Row positions are group
    /// values at 0..n-1, the currency code at n, the count at n+1 and each aggregate at n+2+Place.
    /// </summary>
    private Data Summary(Plan plan, string title, ReportTotals totals, List<ListExportColumn> groups, List<PrintField> info, DateTime now, CultureInfo culture, long count, int limit)
    {
        int n = groups.Count;
        IReadOnlyList<Counted> counted = totals.Counted;
        List<ListExportColumn> columns = new List<ListExportColumn>(groups);
        // Without groups there are no data rows, only the grand total. The "$label" column gives
        // that total line a first cell.
        if (n == 0)
        {
            columns.Add(new ListExportColumn("$label", -1, "", new ListFieldModel("$label", "", "", ListFieldType.Text), 140));
        }
        int currencyAt = -1;
        if (totals.ManyCurrencies)
        {
            // The column indexes are recorded because SummaryLines places the currency and count
            // cells at these positions.
            currencyAt = columns.Count;
            columns.Add(new ListExportColumn("$currency", n, _localizer["Lists.Report.Currency"], new ListFieldModel("$currency", "", "", ListFieldType.Text), 70));
        }
        int countAt = -1;
        if (plan.Definition.ShowCount)
        {
            countAt = columns.Count;
            columns.Add(new ListExportColumn("$count", n + 1, _localizer["Lists.Export.Rows"], new ListFieldModel("$count", "", "", ListFieldType.Number, null, null, "N0"), 100));
        }
        int first = columns.Count;
        foreach (Counted item in counted)
        {
            var (listReportColumn, resolvedListPath) = plan.Columns[item.Column];
            // Non-count aggregates reuse the source field's formatting without its ValuePrefix.
            // Counts are formatted as N0 numbers regardless of the field's type.
            ListFieldModel listFieldModel = ((item.Aggregate != ListAggregate.Count) ? (resolvedListPath.Field with
            {
                ValuePrefix = null
            }) : new ListFieldModel(resolvedListPath.Field.Name, "", "", ListFieldType.Number, null, null, "N0"));
            ListFieldModel field = listFieldModel;
            columns.Add(new ListExportColumn("$a" + item.Place.ToString(CultureInfo.InvariantCulture), n + 2 + item.Place, _describer.Header(resolvedListPath) + " (" + _localizer["Enum.ListAggregate." + item.Aggregate.ToString()].Value.ToLower(culture) + ")", field, listReportColumn.Width ?? 130));
        }
        // Leaf groups are ordered first. Each then expands into one row per currency line, so a
        // group with EUR and USD totals produces two consecutive rows.
        List<object[]> value = ((n == 0) ? new List<object[]>() : Ordered(plan, totals, n).SelectMany((GroupTotal t) => totals.Lines(n, t.Groups).Select(((string? Currency, Dictionary<int, object?> Values) line, int index) =>
        {
            object[] row = new object[n + 2 + counted.Count];
            t.Groups.CopyTo(row, 0);
            row[n] = line.Currency!;
            // Only the first line of a group carries the count, so a group split across currencies
            // is not counted twice.
            row[n + 1] = (index == 0) ? (decimal)t.Count : null!;
            foreach (Counted c in counted)
            {
                row[n + 2 + c.Place] = line.Values.GetValueOrDefault(c.Place)!;
            }
            return row;
        })).ToList());
        ListExportSheet sheet = null!;
        // Summary rows are built from totals, not list rows, so the sheet gets an empty rule set
        // and no path positions. All groups except the last produce headings or subtotals, because
        // the last group level is the row itself.
        sheet = new ListExportSheet(_localizer, ListRuleSet.Compile(null), now)
        {
            Title = title,
            Culture = culture,
            Columns = columns,
            Groups = groups.Take(Math.Max(0, n - 1)).ToList(),
            Info = info,
            Places = new Dictionary<string, int>(),
            GroupHeadings = false,
            Totals = (int level, object[] row) => SummaryLines(level, row)
        };
        ListExportSheet listExportSheet = sheet;
        // The full row list is materialized, so Lines is exact. Only the first limit rows are
        // handed on, and the result is truncated when more exist.
        return new Data(listExportSheet, value.Take(limit).ToAsyncEnumerable(), count, value.Count, value.Count > limit);

        // Total lines for the summary sheet follow the same key scheme as the detail totals. The
        // currency and count cells are filled only when those columns exist.
        IEnumerable<ListExportTotal> SummaryLines(int level, object[]? row)
        {
            object[] keys = (row != null) ? row[..(level + 1)] : Array.Empty<object>();
            string label = Label(level, row, sheet, groups);
            int index = 0;
            foreach (var (currency, values) in totals.Lines(level + 1, keys))
            {
                ListExportTotalCell?[] cells = new ListExportTotalCell?[columns.Count];
                // The test > 0 is the same as "column exists": the columns list always holds at
                // least one group or label column first, so a real index is never 0.
                if (currencyAt > 0 && currency != null)
                {
                    cells[currencyAt] = new ListExportTotalCell(currency, false);
                }
                // index advances only when a count column exists. In that case only the first
                // currency line gets the count.
                if (countAt > 0 && index++ == 0)
                {
                    cells[countAt] = new ListExportTotalCell((decimal)totals.CountOf(level + 1, keys), true);
                }
                for (int i = 0; i < counted.Count; i++)
                {
                    cells[first + i] = Cell(counted[i], values);
                }
                yield return new ListExportTotal(level, label, cells);
            }
        }
    }

    /// <summary>
    /// Orders the leaf groups by each group value in turn, using the null-currency entry so each
    /// group appears once. The direction for each group comes from a matching sort entry.
    /// </summary>
    private static IEnumerable<GroupTotal> Ordered(Plan plan, ReportTotals totals, int n)
    {
        List<ListSort> sort = plan.Definition.Sort;
        IEnumerable<GroupTotal> all = totals.Of(n).Where((GroupTotal t) => t.Currency == null);
        IOrderedEnumerable<GroupTotal>? ordered = null;
        for (int i = 0; i < n; i++)
        {
            int place = i;
            string path = plan.Groups[i].Item1.Path;
            // Just before the last group key, a sort entry on an aggregated column inserts
            // ordering by that aggregate's value on the group's first line. With two groups, the
            // order is group 0, then the aggregate, then group 1 as the tiebreaker.
            if (i == n - 1)
            {
                (bool Descending, Counted? By) tuple = sort.Select((ListSort s) => (s.Descending, totals.Counted.FirstOrDefault((Counted c) => Same(plan.Columns[c.Column].Item2.Path, s.Path))))
                    .FirstOrDefault(((bool, Counted?) s) => s.Item2 != null);
                Counted? by = tuple.By;
                if (by != null)
                {
                    ordered = Then(ordered, all, (GroupTotal t) => totals.Lines(n, t.Groups).First().Values.GetValueOrDefault(by.Place), tuple.Descending);
                }
            }
            ordered = Then(ordered, all, (GroupTotal t) => t.Groups[place], sort.FirstOrDefault((ListSort s) => Same(s.Path, path))?.Descending ?? false);
        }
        // With no groups, nothing is ordered and the totals are returned as they are.
        return ordered ?? all;
    }

    /// <summary>
    /// Appends one sort key, putting nulls last in both directions and comparing the other values
    /// with the Values comparer.
    /// </summary>
    private static IOrderedEnumerable<GroupTotal> Then(IOrderedEnumerable<GroupTotal>? ordered, IEnumerable<GroupTotal> all, Func<GroupTotal, object?> value, bool descending)
    {
        IOrderedEnumerable<GroupTotal> orderedEnumerable = ((ordered != null) ? ordered.ThenBy((GroupTotal t) => value(t) == null) : all.OrderBy((GroupTotal t) => value(t) == null));
        if (!descending)
        {
            return orderedEnumerable.ThenBy(value, Values.Instance);
        }
        return orderedEnumerable.ThenByDescending(value, Values.Instance);
    }

    /// <summary>
    /// Immutable result of planning, shared by every step. Columns pair each report column with its
    /// resolved path, and Groups pair each group path with its period.
    /// </summary>
    private sealed record Plan(ListDefinitionModel List, ListReportDefinition Definition, IReadOnlyList<string> Removed, IReadOnlyList<(ListReportColumn, ResolvedListPath)> Columns, IReadOnlyList<(ResolvedListPath, ListGroupPeriod)> Groups, ListRuleSet Rules, ListFilter? Filter, IReadOnlySet<string> Permissions);

    /// <summary>
    /// Lines is the row count of the sheet, while Count is the list row count shown in the info
    /// block. They differ for summaries.
    /// </summary>
    private sealed record Data(ListExportSheet Sheet, IAsyncEnumerable<object[]> Rows, long Count, long Lines, bool Truncated);

    /// <summary>
    /// Place is the position of this aggregate among all aggregates of the report, and Currency is
    /// the currency path it is computed with, or null.
    /// </summary>
    private sealed record Counted(int Column, ListAggregate Aggregate, int Place, string? Currency);

    /// <summary>
    /// One row of a totals query: a level, the group values, an optional currency code, the row
    /// count and the aggregate values keyed by Place.
    /// </summary>
    private sealed record GroupTotal(int Level, object?[] Groups, string? Currency, long Count, Dictionary<int, object?> Values);

    /// <summary>
    /// Index over all totals rows. Several entries can share a key, one per currency query, and the
    /// null-currency entry holds the counts.
    /// </summary>
    private sealed class ReportTotals
    {
        private readonly ILookup<string, GroupTotal> _groups;

        public IReadOnlyList<Counted> Counted { get; }

        public bool ManyCurrencies { get; }

        public ReportTotals(IReadOnlyList<Counted> counted, IEnumerable<GroupTotal> totals)
        {
            _groups = totals.ToLookup((GroupTotal t) => KeyOf(t.Level, t.Groups));
            Counted = counted;
            // True only when at least two distinct non-null currency codes occur anywhere in the
            // totals.
            ManyCurrencies = totals.Where((GroupTotal t) => t.Currency != null).Select((GroupTotal t) => t.Currency).Distinct().Skip(1)
                .Any();
        }

        public IEnumerable<GroupTotal> Of(int level)
        {
            return from t in _groups.SelectMany((IGrouping<string, GroupTotal> g) => g)
                where t.Level == level
                select t;
        }

        /// <summary>
        /// Returns 0 when the group has no null-currency entry.
        /// </summary>
        public long CountOf(int level, object?[] groups)
        {
            return _groups[KeyOf(level, groups)].FirstOrDefault((GroupTotal t) => t.Currency == null)?.Count ?? 0;
        }

        /// <summary>
        /// Yields one line per currency code in ordinal order. The first line is merged with the
        /// null-currency values (counts and plain aggregates), and later lines carry only their own
        /// currency's values. With no currency entries it yields one line holding only the plain
        /// values.
        /// </summary>
        public IEnumerable<(string? Currency, Dictionary<int, object?> Values)> Lines(int level, object?[] groups)
        {
            List<GroupTotal> all = _groups[KeyOf(level, groups)].ToList();
            Dictionary<int, object?> plain = all.FirstOrDefault((GroupTotal p) => p.Currency == null)?.Values ?? new Dictionary<int, object?>();
            List<IGrouping<string?, GroupTotal>> currencies = all.Where((GroupTotal p) => p.Currency != null)
                .GroupBy((GroupTotal p) => p.Currency)
                .OrderBy((IGrouping<string?, GroupTotal> g) => g.Key, StringComparer.Ordinal)
                .ToList();
            if (currencies.Count == 0)
            {
                yield return (Currency: null, Values: plain);
                yield break;
            }
            for (int i = 0; i < currencies.Count; i++)
            {
                // Copying plain into the first line keeps counts and non-currency aggregates from
                // being repeated on later currency lines.
                Dictionary<int, object?> dictionary = ((i != 0) ? new Dictionary<int, object?>() : new Dictionary<int, object?>(plain));
                foreach (var item in currencies[i].SelectMany((GroupTotal p) => p.Values))
                {
                    var (key, value) = item;
                    dictionary[key] = value;
                }
                yield return (Currency: currencies[i].Key, Values: dictionary);
            }
        }

        private static string KeyOf(int level, object?[] groups)
        {
            return level.ToString(CultureInfo.InvariantCulture) + string.Concat((from g in groups.Take(level)
                select "\u001f" + ((g == null) ? "\0" : (g is decimal num) ? num.ToString("G29", CultureInfo.InvariantCulture) : Convert.ToString(g, CultureInfo.InvariantCulture))).ToArray());
        }
    }

    /// <summary>
    /// Compares strings with the current culture and same-typed comparables directly. Otherwise
    /// only nullness counts: null ranks after non-null, and non-null values of different types
    /// compare as equal.
    /// </summary>
    private sealed class Values : IComparer<object?>
    {
        public static readonly Values Instance = new Values();

        public int Compare(object? x, object? y)
        {
            if (x is string x2 && y is string y2)
            {
                return CultureInfo.CurrentCulture.CompareInfo.Compare(x2, y2);
            }
            if (x is IComparable comparable && y != null && comparable.GetType() == y.GetType())
            {
                return comparable.CompareTo(y);
            }
            return (x == null).CompareTo(y == null);
        }
    }

    /// <summary>
    /// A print engine that keeps the table it receives and returns no bytes. The preview uses it to
    /// read the laid-out rows.
    /// </summary>
    private sealed class Recorder : ITablePrintEngine
    {
        public PrintTable? Table { get; private set; }

        public Task<byte[]> RenderAsync(PrintTable table, PrintContext context, CancellationToken cancellationToken)
        {
            Table = table;
            return Task.FromResult(Array.Empty<byte>());
        }
    }
}
