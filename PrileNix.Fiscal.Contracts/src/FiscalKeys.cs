/*
 * Constant keys and defaults for fiscal settings, the daily report job and the Posnet connection.
 */
namespace PrileNix.Fiscal.Contracts;

public static class FiscalKeys
{
	public const string Settings = "fiscal";
	public const string ReceiptForConsumerInvoice = "receipt_for_consumer_invoice";
	public const string AutomaticDailyReport = "automatic_daily_report";
	public const string FormQr = "form_qr";
	public const string FormQrTemplate = "form_qr_template";
	public const string DefaultQrTemplate = "{numer}";
	public const string DailyReportJob = "fiscal.daily-report";
	public const string Posnet = "posnet";
	/// <summary>
	/// Being const, this value is compiled into calling assemblies, so changing it needs those
	/// callers rebuilt.
	/// </summary>
	public const int DefaultPosnetPort = 6666;
}
