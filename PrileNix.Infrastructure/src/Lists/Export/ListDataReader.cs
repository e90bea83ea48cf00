/*
 * Reads list query results over the session's shared Npgsql connection, opening it only when it is
 * closed and closing it afterward only in that case. CountAsync, ReadAsync and ReadTotalsAsync
 * each go through OpenAsync. While a SnapshotAsync handle is alive they find the connection open,
 * leave it open, and run inside its repeatable-read transaction. Disposing that handle ends the
 * transaction and then closes the connection.
 */
using System.Data;
using System.Globalization;
using Npgsql;
using PrileNix.Contracts.Server;
using PrileNix.Infrastructure.Persistence;

namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>
/// Shared streaming reader for list-shaped data. It opens no request
/// transaction and never registers hooks or outbox work.
/// </summary>
public sealed class ListDataReader
{
    /// <summary>
    /// The cast in OpenAsync requires this session's connection to be an NpgsqlConnection.
    /// </summary>
    private readonly DbSession session;
    private readonly IBusinessCalendar calendar;
    private const int CommandTimeoutSeconds = 300;

    public ListDataReader(DbSession session, IBusinessCalendar calendar)
    {
        this.session = session;
        this.calendar = calendar;
    }

    /// <summary>
    /// DateTimeOffset.DateTime drops the offset, so the result is calendar-zone wall time with Kind
    /// Unspecified; 12:00 UTC in a UTC+2 zone becomes 14:00.
    /// </summary>
    public DateTime Local(DateTimeOffset moment) =>
        TimeZoneInfo.ConvertTime(moment, calendar.Zone).DateTime;

    public async Task<long> CountAsync(
        BuiltListQuery query,
        CancellationToken cancellationToken)
    {
        await using var opened = await OpenAsync(cancellationToken);
        await using var count = ListService.Command(
            opened.Connection, query.CountSql, query.Parameters,
            CommandTimeoutSeconds);
        var value = await count.ExecuteScalarAsync(cancellationToken);
        return Convert.ToInt64(value, CultureInfo.InvariantCulture);
    }

    public async IAsyncEnumerable<object?[]> ReadAsync(
        BuiltListQuery query,
        [System.Runtime.CompilerServices.EnumeratorCancellation]
        CancellationToken cancellationToken)
    {
        await using var opened = await OpenAsync(cancellationToken);
        await using var select = ListService.Command(
            opened.Connection, query.Sql, query.Parameters,
            CommandTimeoutSeconds);
        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        while (await reader.ReadAsync(cancellationToken))
        {
            // The array width comes from query.Columns, not the reader; reader ordinal 0 is
            // skipped so that ordinal index+1 lines up with Columns[index].
            var values = new object?[query.Columns.Count];
            for (int index = 0; index < values.Length; index++)
                values[index] = reader.IsDBNull(index + 1)
                    ? null
                    : Normalize(reader.GetValue(index + 1), query.Columns[index].Field);
            yield return values;
        }
    }

    public async Task<List<object?[]>> ReadTotalsAsync(
        string sql,
        IReadOnlyList<object?> parameters,
        CancellationToken cancellationToken)
    {
        await using var opened = await OpenAsync(cancellationToken);
        await using var select = ListService.Command(
            opened.Connection, sql, parameters, CommandTimeoutSeconds);
        await using var reader = await select.ExecuteReaderAsync(cancellationToken);
        var rows = new List<object?[]>();
        while (await reader.ReadAsync(cancellationToken))
        {
            // Unlike ReadAsync, every column including ordinal 0 is kept, values are not
            // normalized, and all rows are buffered before returning.
            var values = new object?[reader.FieldCount];
            for (int index = 0; index < values.Length; index++)
                values[index] = reader.IsDBNull(index)
                    ? null : reader.GetValue(index);
            rows.Add(values);
        }
        return rows;
    }

    /// <summary>
    /// Pins an MVCC snapshot across a multistatement async stream. No
    /// cross-process snapshot export is needed because one request owns the
    /// complete logical export.
    /// </summary>
    public async Task<IAsyncDisposable> SnapshotAsync(
        CancellationToken cancellationToken)
    {
        var opened = await OpenAsync(cancellationToken);
        // When the connection was already open, no transaction is started and the returned handle
        // closes nothing on disposal.
        if (!opened.Close)
            return opened;

        // Repeatable read keeps later statements on this connection on the first query's snapshot,
        // so counts and rows agree.
        var transaction = await opened.Connection.BeginTransactionAsync(
            IsolationLevel.RepeatableRead, cancellationToken);
        return new Snapshot(opened, transaction);
    }

    /// <summary>
    /// Numbers become decimal and DateOnly becomes midnight. A UTC DateTime at midnight with Format
    /// "d" is kept as a plain date, so it does not slip to the previous day in a zone behind UTC.
    /// Guids and unmatched values become invariant strings, and null becomes an empty string.
    /// </summary>
    public object? Normalize(object? value, ListFieldModel field)
    {
        return value switch
        {
            decimal decimalValue => decimalValue,
            int or long or short or byte or uint or float or double => Convert.ToDecimal(value, CultureInfo.InvariantCulture),
            bool boolValue => boolValue,
            DateOnly dateOnly => dateOnly.ToDateTime(TimeOnly.MinValue),
            DateTimeOffset offset => Local(offset),
            DateTime dateTime when dateTime.Kind == DateTimeKind.Utc =>
                field.Format == "d" && dateTime.TimeOfDay == TimeSpan.Zero
                    ? DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified)
                    : Local(new DateTimeOffset(dateTime)),
            DateTime dateTime => DateTime.SpecifyKind(dateTime, DateTimeKind.Unspecified),
            Guid guid => guid.ToString(),
            _ => Convert.ToString(value, CultureInfo.InvariantCulture) ?? ""
        };
    }

    private async Task<OpenedConnection> OpenAsync(
        CancellationToken cancellationToken)
    {
        var connection = (NpgsqlConnection)session.Connection;
        // Records whether this call opened the connection, so only that caller closes it.
        bool close = connection.State != ConnectionState.Open;
        if (close)
            await connection.OpenAsync(cancellationToken);
        return new OpenedConnection(connection, close);
    }

    private sealed record OpenedConnection(
        NpgsqlConnection Connection,
        bool Close) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            if (Close)
                await Connection.CloseAsync();
        }
    }

    private sealed record Snapshot(
        OpenedConnection Opened,
        NpgsqlTransaction Transaction) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // The transaction is ended before its connection is closed.
            await Transaction.DisposeAsync();
            await Opened.DisposeAsync();
        }
    }
}
