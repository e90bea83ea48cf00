namespace PrileNix.Infrastructure.Lists.Export;

/// <summary>Renders one sheet to a stream.</summary>
internal interface IListExportWriter
{
    /// <summary>
    /// Writes the whole list to <paramref name="output"/> and returns the number of data rows.
    /// </summary>
    /// <param name="rows">Values in column order.</param>
    /// <param name="written">Reports the serialized size as it grows.</param>
    Task<long> WriteAsync(
        ListExportSheet sheet,
        IAsyncEnumerable<object?[]> rows,
        Stream output,
        Action<long> written,
        CancellationToken cancellationToken);
}
