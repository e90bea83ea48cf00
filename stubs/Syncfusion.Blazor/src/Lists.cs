// Stand-in for Syncfusion.Blazor (Syncfusion.Blazor.Lists): PrileNix.Ksef.Client imports this namespace (global using)
// but uses no type from it; this marker only makes the namespace exist.
namespace Syncfusion.Blazor.Lists;

internal static class NamespaceMarker;
