/*
 * One line of text for a fiscal printer form, with Normal style unless another is given.
 */
namespace PrileNix.Fiscal.Server.Posnet;

public sealed record FiscalFormLine(string Text, FiscalFormStyle Style = FiscalFormStyle.Normal);
