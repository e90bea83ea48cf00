/*
 * Plugs into server setup by registering the QuestPdf print and table-print engines, plus
 * localization resources from this plugin's assembly.
 */
using PrileNix.Contracts.Localization;
using PrileNix.Contracts.Server;

namespace PrileNix.Printing.QuestPdf;

public sealed class QuestPdfPlugin : IServerPlugin
{
    public void ConfigureServices(PluginServiceContext context)
    {
        context.Services.AddPrintEngine<QuestPdfEngine>();
        context.Services.AddTablePrintEngine<QuestPdfTableEngine>();
        // The assembly is taken from this plugin's own type.
        context.Services.AddLocalizationResources(typeof(QuestPdfPlugin).Assembly);
    }
}
