using PrileNix.Fiscal.Contracts;

namespace PrileNix.Fiscal.Server.Posnet;

/// <summary>Style of one line of a fiscal form.</summary>
public enum FiscalFormStyle
{
    /// <summary>Plain text.</summary>
    Normal,

    /// <summary>Bold text.</summary>
    Bold,

    /// <summary>Centered text.</summary>
    Center,

    /// <summary>Separator line.</summary>
    Separator,

    /// <summary>Empty line.</summary>
    Blank
}

/// <summary>
/// Operations of a fiscal printer driver.
/// </summary>
public interface IFiscalDriver
{
    /// <summary>Driver name.</summary>
    string Name { get; }

    /// <summary>Reads the printer status.</summary>
    Task<FiscalPrinterStatusDto> StatusAsync(FiscalEndpoint printer, CancellationToken cancellationToken);

    /// <summary>Reads the receipt counter.</summary>
    /// <param name="printer">Printer.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<long> ReceiptCounterAsync(FiscalEndpoint printer, CancellationToken cancellationToken);

    /// <summary>Prints a fiscal receipt.</summary>
    /// <param name="printer">Printer.</param>
    /// <param name="receipt">Receipt.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<FiscalPrintResult> PrintReceiptAsync(FiscalEndpoint printer, FiscalReceipt receipt,
        CancellationToken cancellationToken);

    /// <summary>Prints the daily report.</summary>
    /// <param name="printer">Printer.</param>
    /// <param name="day">Day.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task DailyReportAsync(FiscalEndpoint printer, DateOnly day, CancellationToken cancellationToken);

    /// <summary>Puts cash into or takes cash out of the till.</summary>
    /// <param name="printer">Printer.</param>
    /// <param name="amount">Amount.</param>
    /// <param name="cashIn">True for cash in, false for cash out.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task CashAsync(FiscalEndpoint printer, decimal amount, bool cashIn, CancellationToken cancellationToken);

    /// <summary>Opens the cash drawer.</summary>
    /// <param name="printer">Printer.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task OpenDrawerAsync(FiscalEndpoint printer, CancellationToken cancellationToken);

    /// <summary>
    /// Prints a non-fiscal form.
    /// </summary>
    /// <param name="printer">Printer.</param>
    /// <param name="form">Form.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<string> PrintFormAsync(FiscalEndpoint printer, FiscalForm form, CancellationToken cancellationToken);

    /// <summary>
    /// Reads the unique number of the printer.
    /// </summary>
    /// <param name="printer">Printer.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<string> UniqueNumberAsync(FiscalEndpoint printer, CancellationToken cancellationToken);

    /// <summary>Reads the fiscal mode of the printer; null when unknown.</summary>
    Task<bool?> FiscalModeAsync(FiscalEndpoint printer, CancellationToken cancellationToken);

    /// <summary>Reads the printer information.</summary>
    /// <param name="printer">Printer.</param>
    /// <param name="now">Now.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    Task<FiscalPrinterInfoDto> InfoAsync(FiscalEndpoint printer, DateTimeOffset now,
        CancellationToken cancellationToken);
}
