using System.Globalization;
using System.IO;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Updater;

/// <summary>
/// Installing, running and removing the update <b>agent</b> as a resident service.
/// On Windows this goes through <c>sc.exe</c>, and on Linux through a systemd unit that runs
/// <c>tfc-update agent run</c>.
/// </summary>
public sealed class AgentService(UpdateOptions options, ICommandRunner commands) {
  /// <summary>The name of the systemd unit.</summary>
  public const string DefaultUnit = "prilenix-agent";
  /// <summary>The user under which the update agent is executed (under Linux).</summary>
  public const int ApplicationUser = 1654;

  private readonly UpdateOptions _options = options;
  private readonly ICommandRunner _commands = commands;

  private string Root { get; } = Path.GetFullPath(options.Root);
  private string Program => Path.Combine(SelfUpdate.FolderOf(Root), SelfUpdate.ProgramName);

  /// <summary>
  /// The service unit of this installation. An installation names its own unit through
  /// <c>COMPOSE_PROJECT_NAME</c> in its <c>.env</c>. Otherwise <see cref="DefaultUnit"/> is used.
  /// </summary>
  private string Unit => UnitOf(Root);

  /// <inheritdoc cref="Unit"/>
  public static string UnitOf(string root) {
    var env = Path.Combine(root, ".env");
    var project = File.Exists(env) ? EnvFile.Read(env).GetValueOrDefault("COMPOSE_PROJECT_NAME") : null;
    // An empty name, or the default project name, both give DefaultUnit. For example,
    // COMPOSE_PROJECT_NAME=shop gives "shop-agent".
    return project is { Length: > 0 } and not "prilenix" ? project + "-agent" : DefaultUnit;
  }

  private string WindowsName => (_options.Service is { Length: > 0 } s ? s : "PrileNix") + "-Agent";

  /// <summary>Running the agent as a background service (<c>agent run</c>).</summary>
  /// <returns><c>3</c> if the agent asked to be restarted, otherwise <c>0</c>.</returns>
  public static async Task<int> RunAsync(UpdateOptions options, byte[]? publicKey) {
    var builder = Host.CreateApplicationBuilder();
    builder.Services.AddWindowsService(service => service.ServiceName = (options.Service ?? "PrileNix") + "-Agent");
    builder.Services.AddSingleton(new Agent(options, publicKey));
    builder.Services.AddHostedService<Worker>();
    // The default shutdown timeout would stop the agent in the middle of an update; give it time to finish.
    builder.Services.Configure<HostOptions>(a => a.ShutdownTimeout = TimeSpan.FromMinutes(30));
    using var host = builder.Build();

    await host.RunAsync();
    // Worker sets Restart just before it exits the process.
    return Worker.Restart ? 3 : 0;
  }

  /// <summary>Installing the agent as a resident service (only with <c>update agent install</c>).</summary>
  public async Task InstallAsync(Action<string> log, CancellationToken cancellationToken) {
    // The service would point at this program, so it must exist before anything is registered.
    if (!File.Exists(Program)) throw new InvalidOperationException(Program + " is missing – the updater belongs to the installation package.");

    var exchange = new UpdateExchange(Path.Combine(Root, "agent"));
    foreach (var folder in new[] { exchange.Inbox, exchange.Outbox, exchange.Work }) Directory.CreateDirectory(folder);

    if (OperatingSystem.IsWindows()) await InstallWindowsAsync(exchange, cancellationToken);
    else await InstallLinuxAsync(exchange, cancellationToken);

    log("The update agent works.");
  }

  private async Task InstallLinuxAsync(UpdateExchange exchange, CancellationToken cancellationToken) {
    // This check lets the platform analyzer know that the Unix-only calls below never run on
    // Windows.
    if (OperatingSystem.IsWindows()) return;

    // Only the update agent may use the inbox and the work folder. Others may read the outbox.
    File.SetUnixFileMode(exchange.Folder, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    File.SetUnixFileMode(exchange.Inbox, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    File.SetUnixFileMode(exchange.Outbox, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute | UnixFileMode.GroupRead | UnixFileMode.GroupExecute | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
    File.SetUnixFileMode(exchange.Work, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

    // The inbox goes to the application user so that it can drop requests there. With mode 700
    // only that user and root can enter it.
    await _commands.RunAsync("chown", ["-R", string.Create(CultureInfo.InvariantCulture, $"{ApplicationUser}:{ApplicationUser}"), exchange.Inbox], cancellationToken: cancellationToken);

    // The check comes after the folder setup, so a manual run still finds prepared folders.
    if (!Directory.Exists("/run/systemd/system"))
      throw new InvalidOperationException("There is no systemd here – run the agent by your own means: tfc-update agent run --root " + Root);

    await File.WriteAllTextAsync("/etc/systemd/system/" + Unit + ".service", UnitFile(Program, Root), cancellationToken);
    // systemd must reread its units before it can enable a new or changed file.
    await _commands.RunAsync("systemctl", ["daemon-reload"], cancellationToken: cancellationToken);
    await _commands.RunAsync("systemctl", ["enable", Unit], cancellationToken: cancellationToken);
    // Restart rather than start, so that a reinstall picks up the new unit and program.
    await _commands.RunAsync("systemctl", ["restart", Unit], cancellationToken: cancellationToken);
  }

  /// <summary>
  /// The Linux service unit. With <c>KillMode=mixed</c>, SIGTERM goes to the main process. The rest
  /// get SIGKILL only after <c>TimeoutStopSec</c>.
  /// </summary>
  public static string UnitFile(string program, string root) => (
    $"""
    [Unit]
    Description=PrileNix update agent ({root})
    After=docker.service network-online.target
    Wants=docker.service network-online.target

    [Service]
    Type=simple
    ExecStart="{program}" agent run --root "{root}"
    WorkingDirectory={root}
    Environment=HOME=/root
    Restart=always
    RestartSec=5
    KillMode=mixed
    TimeoutStopSec=1800

    [Install]
    WantedBy=multi-user.target
    """
  ).ReplaceLineEndings("\n") + "\n";

  private async Task InstallWindowsAsync(UpdateExchange exchange, CancellationToken cancellationToken) {
    // Only SYSTEM and the administrators may write these folders. Anyone else who could write them
    // could make the updater run a program of their own.
    foreach (var folder in new[] { exchange.Folder, SelfUpdate.FolderOf(Root) }) {
      // Removing inherited entries matters as much as the grants. Otherwise rights that come from
      // the parent folder would still apply beside the ones for SYSTEM and the administrators.
      // (OI)(CI) carries them down to files and subfolders.
      await _commands.RunAsync("icacls", [folder, "/inheritance:r", "/grant:r", "*S-1-5-18:(OI)(CI)F", "*S-1-5-32-544:(OI)(CI)F"], cancellationToken: cancellationToken);
    }

    // An existing service is removed first, because sc.exe create fails on a name already in use.
    // A reinstall then also takes a new binPath.
    await RemoveWindowsAsync(cancellationToken);
    var binPath = $"\"{Program}\" agent run --root \"{Root}\" --service \"{_options.Service ?? "PrileNix"}\" --environment {_options.Environment}" + (_options.Url is { } url ? " --url " + url : "");
    // sc.exe takes each option name with its '=' as one argument and the value as the next.
    await _commands.RunAsync("sc.exe", ["create", WindowsName, "binPath=", binPath, "start=", "delayed-auto", "DisplayName=", "PrileNix updates"], cancellationToken: cancellationToken);

    // Restart on failure. The failure count is reset after a day.
    await _commands.RunAsync("sc.exe", ["failure", WindowsName, "reset=", "86400", "actions=", "restart/5000/restart/10000/restart/60000"], cancellationToken: cancellationToken);
    // With this flag the failure actions also apply when the service stops on its own with an
    // error exit code, not only when it crashes. This covers the agent's exit with code 3.
    await _commands.RunAsync("sc.exe", ["failureflag", WindowsName, "1"], cancellationToken: cancellationToken);

    await new ServiceControl(WindowsName, _commands).StartAsync(cancellationToken);
  }

  /// <summary>Stopping and deleting an existing service.</summary>
  private async Task RemoveWindowsAsync(CancellationToken cancellationToken) {
    var state = await _commands.RunAsync("sc.exe", ["query", WindowsName], new CommandOptions(AllowFailure: true), cancellationToken);
    // Query output holds either word only when the service exists. The exit code is ignored
    // because the query fails when there is none.
    if (state.Contains("STATE", StringComparison.OrdinalIgnoreCase) || state.Contains("STAN", StringComparison.OrdinalIgnoreCase)) {
      // The service is stopped before the delete. A running service would only be marked for
      // deletion.
      await new ServiceControl(WindowsName, _commands).StopAsync(cancellationToken);
      await _commands.RunAsync("sc.exe", ["delete", WindowsName], cancellationToken: cancellationToken);
    }
  }

  /// <summary>Removing the agent (<c>update agent remove</c>).</summary>
  public async Task RemoveAsync(Action<string> log, CancellationToken cancellationToken) {
    if (OperatingSystem.IsWindows()) await RemoveWindowsAsync(cancellationToken);
    else {
      // Exit codes are ignored so that removing a unit that is not there still succeeds.
      await _commands.RunAsync("systemctl", ["disable", "--now", Unit], new CommandOptions(AllowFailure: true), cancellationToken);
      File.Delete("/etc/systemd/system/" + Unit + ".service");
      await _commands.RunAsync("systemctl", ["daemon-reload"], new CommandOptions(AllowFailure: true), cancellationToken);
    }
    log("The update agent was removed.");
  }

  /// <summary>The resident form of the agent.</summary>
  private sealed class Worker(Agent agent) : BackgroundService {
    /// <summary>
    /// Static, because RunAsync reads it after the host, which owns this instance, has stopped.
    /// </summary>
    public static bool Restart { get; private set; }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
      // Give control back to the host first so that it can finish starting.
      await Task.Yield();

      await agent.RunAsync(stoppingToken);

      // The agent finished without being stopped. Exit with the restart code so that the service is started again.
      if (!stoppingToken.IsCancellationRequested) {
        Restart = true;
        // Code 3 makes the service come back. On Linux Restart=always handles it, and on Windows
        // the failure actions do.
        Environment.Exit(3);
      }
    }
  }
}
