/*
 * Lists the fiscal job kinds, each with a fixed numeric value.
 */
namespace PrileNix.Fiscal.Contracts;

public enum FiscalJobKind
{
	Receipt = 0,
	DailyReport = 1,
	CashIn = 2,
	CashOut = 3,
	AdvanceReceipt = 4,
	OpenDrawer = 5,
	ReturnSlip = 6
}
