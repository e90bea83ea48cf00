/*
 * Section layout record whose column setting is an optional string that defaults to null.
 */
namespace PrileNix.Contracts.Forms;

public sealed record SectionLayout(
    string? Columns = null);
