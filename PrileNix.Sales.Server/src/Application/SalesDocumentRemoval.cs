using PrileNix.Contracts.Server;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// How a sales document is removed, from the "documents.removal" setting of the sales module: cancelled
/// (kept with a cancellation mark) unless the setting says otherwise.
/// </summary>
public sealed class SalesDocumentRemoval(IPluginSettings settings)
{
    public async Task<DocumentRemovalMode> ModeAsync(CancellationToken cancellationToken)
        => Enum.TryParse<DocumentRemovalMode>((await settings.GetAsync("sales", cancellationToken)).Text("documents.removal"),
            out var mode) ? mode : DocumentRemovalMode.Cancel;
}
