using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Npgsql;
using PrileNix.Contracts.Api;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrileNix.Api.Tests;

/// <summary>Where the repository and the build outputs of its other projects are.</summary>
public static class Repo
{
    public static string Root { get; } = FindRoot();

    /// <summary>Build configuration of this test run (bin/&lt;Configuration&gt;/net10.0).</summary>
    public static string Configuration { get; } = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd('/', '\\')).Parent!.Name;

    public static string Output(string project, string assembly) =>
        Path.Combine(Root, project, "bin", Configuration, "net10.0", assembly);

    private static string FindRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "PrileNix.slnx")))
                return dir.FullName;
        throw new InvalidOperationException("The repository root (PrileNix.slnx) was not found.");
    }
}

/// <summary>
/// A system and a company database of their own on the test PostgreSQL (tools/postgres.sh), with an
/// empty plugin folder and a folder for files and logs, so a run never meets a developer's start.
/// Dropped again on dispose.
/// </summary>
public sealed class ScratchInstallation : IDisposable
{
    private const string Server = "Host=127.0.0.1;Port=5439;Username=prilenix;Password=prilenix";

    public string Company { get; } = $"pnx_api_{Guid.NewGuid():N}"[..20];
    public string System => Company + "_sys";
    public string Folder { get; } = Directory.CreateTempSubdirectory("pnx_api_").FullName;

    /// <summary>The host's settings for this installation (the keys of its appsettings.json).</summary>
    public Dictionary<string, string?> Settings() => new()
    {
        ["ConnectionStrings:Default"] = $"{Server};Database={Company}",
        ["System:Database"] = System,
        ["Plugins:Path"] = Directory.CreateDirectory(Path.Combine(Folder, "plugins")).FullName,
        ["Files:Root"] = Path.Combine(Folder, "files"),
        ["Serilog:WriteTo:1:Args:path"] = Path.Combine(Folder, "logs", "prilenix-.log"),
    };

    public void Dispose()
    {
        using var connection = new NpgsqlConnection($"{Server};Database=postgres;Pooling=false");
        connection.Open();
        foreach (var name in new[] { Company, System })
        {
            using var command = new NpgsqlCommand($"DROP DATABASE IF EXISTS \"{name}\" WITH (FORCE)", connection);
            command.ExecuteNonQuery();
        }
        try { Directory.Delete(Folder, recursive: true); } catch (IOException) { }
    }
}

/// <summary>The host PrileNix.Api in-process, with the settings given (read before its services are built).</summary>
public sealed class HostFactory(IReadOnlyDictionary<string, string?> settings) : WebApplicationFactory<Program>
{
    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        foreach (var (key, value) in settings)
            builder.UseSetting(key, value);
    }

    /// <summary>A client signed in through <c>POST /api/auth/login</c>.</summary>
    public async Task<HttpClient> SignInAsync(string userName, string password)
    {
        var client = CreateClient();
        var response = await client.PostAsJsonAsync("/api/auth/login", new LoginRequest(userName, password), ApiJson.Options);
        response.EnsureSuccessStatusCode();
        var login = await response.Content.ReadFromJsonAsync<LoginResponse>(ApiJson.Options);
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", login!.AccessToken);
        return client;
    }
}

/// <summary>A program of the repository run with <c>dotnet</c> as its own process.</summary>
public static class Processes
{
    public static Process Start(string dll, IEnumerable<string> args, string workingDirectory,
        IReadOnlyDictionary<string, string?>? settings, StringBuilder output)
    {
        if (!File.Exists(dll)) throw new FileNotFoundException("Build it first.", dll);
        var start = new ProcessStartInfo("dotnet")
        {
            WorkingDirectory = workingDirectory,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        };
        start.ArgumentList.Add(dll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // Settings reach the program as environment variables (Section__Key).
        foreach (var (key, value) in settings ?? new Dictionary<string, string?>())
            start.Environment[key.Replace(":", "__")] = value;
        var process = new Process { StartInfo = start };
        process.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        return process;
    }
}

/// <summary>A stand-in server of stubs/ (Nbp, Publisher) on a free loopback port.</summary>
public sealed class StandIn : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new();

    public StandIn(string name)
    {
        var port = FreePort();
        Url = $"http://127.0.0.1:{port}";
        var dll = Repo.Output($"stubs/{name}", $"{name}.StandIn.dll");
        _process = Processes.Start(dll, ["--urls", Url], Path.GetDirectoryName(dll)!, null, _output);
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!Listening(port))
        {
            if (_process.HasExited || DateTime.UtcNow > until)
                throw new InvalidOperationException($"The {name} stand-in did not start: {_output}");
            Thread.Sleep(100);
        }
    }

    public string Url { get; }

    private static int FreePort()
    {
        using var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        return ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static bool Listening(int port)
    {
        try
        {
            using var client = new TcpClient();
            client.Connect(System.Net.IPAddress.Loopback, port);
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(entireProcessTree: true);
        _process.WaitForExit();
        _process.Dispose();
    }
}

/// <summary>
/// One host for the tests of this assembly, as a developer starts it (Development, the seeded
/// administrator), migrating its scratch databases at start and pointed at the NBP and publisher
/// stand-ins.
/// </summary>
public sealed class HostFixture : IDisposable
{
    public const string SetupCode = "PNXTEST2345";

    public StandIn Nbp { get; } = new("Nbp");
    public StandIn Publisher { get; } = new("Publisher");
    public ScratchInstallation Installation { get; } = new();
    public HostFactory Host { get; }

    public HostFixture()
    {
        var settings = Installation.Settings();
        settings["Database:AutoMigrate"] = "true";
        settings["Nbp:BaseUrl"] = Nbp.Url;
        settings["Publisher:Server"] = Publisher.Url;
        settings["System:SetupCode"] = SetupCode;
        Host = new HostFactory(settings);
    }

    public Task<HttpClient> AdminAsync() => Host.SignInAsync("admin", "Admin-12345");

    public void Dispose()
    {
        Host.Dispose();
        Installation.Dispose();
        Publisher.Dispose();
        Nbp.Dispose();
    }
}

[CollectionDefinition(Name)]
public sealed class HostCollection : ICollectionFixture<HostFixture>
{
    public const string Name = "host";
}
