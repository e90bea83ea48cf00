/*
 * Checks the check-account operation against a separate WhiteList process. The test starts that
 * process on a free loopback port with one TaxId:account pair and builds its own host, whose
 * Finance:WhiteListUrl points at the process. It then asks about the paired account and another
 * one for a customer with that tax id. The class is outside the finance collection, so it gets its
 * own host and disposes the host first and the process after it.
 */
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using PrileNix.Api.Tests;
using PrileNix.Finance.Contracts;
using static PrileNix.Finance.Tests.FinanceHost;

namespace PrileNix.Finance.Tests;

/// <summary>The check-account job asking the VAT white list — its stand-in (stubs/WhiteList) — through Finance:WhiteListUrl.</summary>
public sealed class WhiteListTests
{
    private const string TaxId = "1234563218";
    private const string OtherAccount = "27114020040000300201355387";

    [Fact]
    public async Task An_account_given_for_the_customers_tax_id_is_on_the_white_list_and_another_is_not()
    {
        // The pair is the customer's tax id and the account from the first setup.
        using var whiteList = new WhiteListStandIn($"{TaxId}:{BankAccount}");
        using var host = new WhiteListHost(whiteList.Url);
        var admin = await host.AdminAsync();
        // The customer carries the tax id the process knows.
        var customer = await host.CustomerAsync(admin, TaxId);

        var onList = await PostAsync<CheckAccountRequest, AccountCheckDto>(admin, "/api/finance/cash/operations/check-account",
            new CheckAccountRequest { CustomerId = customer, Account = BankAccount, Amount = 20000m });
        // A listed account is reported as checked, on the list, with a request id and a check
        // time; ToString shows the whole answer on failure.
        Assert.True(onList is { Checked: true, OnWhiteList: true, RequestId.Length: > 0, CheckedAt: not null }, onList.ToString());

        var notOnList = await PostAsync<CheckAccountRequest, AccountCheckDto>(admin, "/api/finance/cash/operations/check-account",
            new CheckAccountRequest { CustomerId = customer, Account = OtherAccount, Amount = 20000m });
        // The other account is checked but reported as not on the list.
        Assert.True(notOnList is { Checked: true, OnWhiteList: false, RequestId.Length: > 0 }, notOnList.ToString());
    }

    private sealed class WhiteListHost(string url) : FinanceHost([], new Dictionary<string, string?> { ["Finance:WhiteListUrl"] = url });

    /// <summary>The stand-in as its own process on a free loopback port, knowing the NIP:ACCOUNT pairs given.</summary>
    private sealed class WhiteListStandIn : IDisposable
    {
        private readonly Process _process;
        private readonly StringBuilder _output = new();

        public WhiteListStandIn(params string[] pairs)
        {
            // Binding port 0 lets the system pick a free port; the listener is closed before the
            // process takes that port.
            int port;
            using (var listener = new TcpListener(System.Net.IPAddress.Loopback, 0))
            {
                listener.Start();
                port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            }
            Url = $"http://127.0.0.1:{port}";
            var dll = Repo.Output("stubs/WhiteList", "WhiteList.StandIn.dll");
            // Each pair becomes a configuration argument, --Accounts:0=…, --Accounts:1=… and so
            // on; the process output is kept for the error message.
            _process = Processes.Start(dll, ["--urls", Url, .. pairs.Select((p, i) => $"--Accounts:{i}={p}")],
                Path.GetDirectoryName(dll)!, null, _output);
            // Polls every 100 ms for up to 30 seconds until a TCP connect succeeds, and throws
            // with the collected output if the process exits or time runs out.
            for (var until = DateTime.UtcNow.AddSeconds(30); !Listening(port); Thread.Sleep(100))
                if (_process.HasExited || DateTime.UtcNow > until)
                    throw new InvalidOperationException($"The WhiteList stand-in did not start: {_output}");
        }

        public string Url { get; }

        /// <summary>
        /// Any SocketException on connect counts as not yet listening.
        /// </summary>
        private static bool Listening(int port)
        {
            try { using var client = new TcpClient(); client.Connect(System.Net.IPAddress.Loopback, port); return true; }
            catch (SocketException) { return false; }
        }

        public void Dispose()
        {
            // Kills the whole process tree only if it is still running, then waits for it to exit
            // before releasing it.
            if (!_process.HasExited) _process.Kill(entireProcessTree: true);
            _process.WaitForExit();
            _process.Dispose();
        }
    }
}
