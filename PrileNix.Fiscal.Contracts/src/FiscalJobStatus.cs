/*
 * Lists fiscal job states with fixed numbers; Pending is zero, the enum's default.
 */
namespace PrileNix.Fiscal.Contracts;

public enum FiscalJobStatus
{
	Pending = 0,
	Printing = 1,
	Printed = 2,
	Failed = 3
}
