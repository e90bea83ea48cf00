using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrileNix.Finance.Tests;
using PrileNix.Fiscal.Contracts;

namespace PrileNix.Fiscal.Tests;

/// <summary>
/// The Finance tests' host with the plugin <c>fiscal</c> as well and <c>Fiscal:SimulatorPort</c> on a free
/// port, so the plugin's own POSNET simulator listens on 127.0.0.1 for the printers the tests register.
/// </summary>
public sealed class FiscalHost() : FinanceHost(["fiscal"], new Dictionary<string, string?> { ["Fiscal:SimulatorPort"] = FreePort.ToString() })
{
    private static readonly int FreePort = Free();

    private Guid? _printer;

    public int SimulatorPort => FreePort;

    /// <summary>The shop point's printer at the simulator, with a drawer and 23% on letter A; registered once.</summary>
    public async Task<Guid> PrinterAsync(HttpClient admin) => _printer ??= await PostAsync(admin, "/api/fiscal/printers", new SaveFiscalPrinterRequest
    {
        PointOfSaleId = PointOfSaleId, Code = "SIM", Name = "Symulator", Host = "127.0.0.1", Port = SimulatorPort,
        HasDrawer = true, IsDefault = true, VatLetters = new() { ["23"] = 0 },
    });

    /// <summary>The simulator the plugin's PosnetSimulatorHost started (an internal type of the plugin, so read by reflection).</summary>
    public object Simulator => Host.Services.GetServices<IHostedService>().Single(s => s.GetType().Name == "PosnetSimulatorHost") is var started
        ? started.GetType().GetField("_simulator", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(started)!
        : throw new InvalidOperationException();

    /// <summary>The simulator's switch that swallows the answer to a finished receipt.</summary>
    public bool DropAnswerToEnd
    {
        set => Simulator.GetType().GetProperty("DropAnswerToEnd")!.SetValue(Simulator, value);
    }

    /// <summary>A numeric or list property of the simulator (Cash, DailyReports, DrawerOpened, Receipts.Count).</summary>
    public long Read(string property) => Simulator.GetType().GetProperty(property)!.GetValue(Simulator) switch
    {
        System.Collections.ICollection list => list.Count,
        var value => Convert.ToInt64(value),
    };

    private static int Free()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }
}

[CollectionDefinition(Name)]
public sealed class FiscalCollection : ICollectionFixture<FiscalHost>
{
    public const string Name = "fiscal";
}
