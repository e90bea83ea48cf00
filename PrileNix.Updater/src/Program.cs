/*
 * Parses the tfc-update command line into a verb string and an options table and builds one
 * UpdateOptions from the shared options. It then dispatches by the verbs to the agent, updater,
 * trial or Windows setup code. Ctrl+C cancels a single token that most commands receive, and any
 * exception a command throws inside the switch becomes a line on standard error and exit code 1.
 */
using System.Globalization;
using PrileNix.Licensing;

namespace PrileNix.Updater;

/// <summary>
/// The command line of tfc-update: one or two verbs, then <c>--name value</c> options (an option
/// without a value counts as <c>true</c>). Exit codes: 0 done, 1 failed, 2 refused or wrong
/// command, 3 the agent asks to be started again.
/// </summary>
public static class Program
{
    private const string Usage = """
        tfc-update version
        tfc-update agent run --root R [--service S] [--environment E] [--url U]
        tfc-update agent install|remove --root R [--service S] [--environment E] [--url U]
        tfc-update update --root R [--package FILE] [--service S] [--environment E] [--url U]
                          [--backups DIR] [--keep N] [--force-channel] [--health-seconds N]
                          (without --package the package of the running trial is installed)
        tfc-update rollback --root R [--backup DIR]
        tfc-update backup --root R [--daily N] [--weekly N]
        tfc-update trial start --root R --package FILE [--databases a,b] [--port N] [--days 1-90]
                               [--replace true] [--min-memory MB]
        tfc-update trial status|remove --root R   (remove --expired: only a trial past its end)
        tfc-update setup --answers FILE          (Windows)
        tfc-update setup remove --root R [--delete-data true]   (Windows)
        """;

    public static async Task<int> Main(string[] args)
    {
        using var stop = new CancellationTokenSource();
        // Setting Cancel to true stops the process from ending at once, so the running command can
        // see the cancelled token and stop by itself. The agent run and trial status commands are
        // not given the token.
        Console.CancelKeyPress += (_, e) =>
        {
            e.Cancel = true;
            stop.Cancel();
        };

        // The verbs are all leading arguments up to the first one that starts with --, joined by
        // single spaces; for example, trial start --root R gives trial start.
        var verbs = string.Join(' ', args.TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)));
        var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Each --name takes the next argument as its value unless that argument also starts with
        // --, in which case the value is true. For --replace --days 7, --replace is true and
        // --days is 7. Names keep their dashes, match in any case, and a repeated name keeps its
        // last value.
        for (var i = args.TakeWhile(a => !a.StartsWith("--", StringComparison.Ordinal)).Count(); i < args.Length; i++)
            options[args[i]] = i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal) ? args[++i] : "true";

        string? Option(string name) => options.GetValueOrDefault(name);
        // A value that is not a whole number makes int.Parse throw a FormatException.
        int? Number(string name) => Option(name) is { } value ? int.Parse(value, CultureInfo.InvariantCulture) : null;
        // A flag is false only when the option is absent or its value is false in any case;
        // --replace alone or --replace yes counts as true.
        bool Flag(string name) => Option(name) is { } value && !string.Equals(value, "false", StringComparison.OrdinalIgnoreCase);

        var package = Option("--package");
        // This is built before the switch for every command, version included. --keep falls back
        // to 3 and --health-seconds to 180, and FromTrial is set only when no --package was given.
        var update = new UpdateOptions(
            package ?? "",
            Option("--root") ?? Directory.GetCurrentDirectory(),
            Option("--environment") ?? "Production",
            Option("--service"),
            Option("--url"),
            Option("--backups"),
            Number("--keep") ?? 3,
            Flag("--force-channel"),
            Number("--health-seconds") ?? 180)
        {
            FromTrial = package is null,
        };
        var key = PublisherKey.Bytes;
        var commands = new CommandRunner();

        try
        {
            switch (verbs)
            {
                case "version":
                    Console.WriteLine(Agent.Version);
                    return 0;
                case "agent run":
                    return await AgentService.RunAsync(update, key);
                case "agent install":
                    await new AgentService(update, commands).InstallAsync(Console.WriteLine, stop.Token);
                    return 0;
                case "agent remove":
                    await new AgentService(update, commands).RemoveAsync(Console.WriteLine, stop.Token);
                    return 0;
                case "update":
                    return await new Updater(update, key, commands).RunAsync(stop.Token);
                case "rollback":
                    return await new Updater(update, key, commands).RollBackByHandAsync(Option("--backup"), stop.Token);
                case "backup":
                    return await new Updater(update, key, commands).BackupAsync(Number("--daily"), Number("--weekly"), stop.Token);
                // The guard means: a package is given, and --days is either absent or between 1
                // and 90. With --days 0 or without --package, the command falls through to the
                // usage text and exit 2.
                case "trial start" when package is not null && Number("--days") is null or (>= 1 and <= 90):
                    return await new Trial(update, key, commands).StartAsync(new TrialOptions(
                        package,
                        Option("--databases")?.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                        Number("--port"),
                        Number("--days") ?? 30,
                        Flag("--replace"),
                        Number("--min-memory") ?? 1024), stop.Token);
                case "trial status":
                    return new Trial(update, key, commands).Status();
                case "trial remove":
                    return await new Trial(update, key, commands).RemoveAsync(stop.Token, Flag("--expired"));
                // setup without --answers also falls through to the usage text and exit 2.
                case "setup" when Option("--answers") is { } answers:
                    return await new WindowsSetup(WindowsSetup.ReadAnswers(answers), commands, Console.WriteLine).RunAsync(stop.Token);
                case "setup remove":
                    return await WindowsSetup.RemoveAsync(update.Root, Flag("--delete-data"), commands, Console.WriteLine, stop.Token);
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
        }
        catch (SignatureException exception)
        {
            // The same words the agent uses: the package is refused, nothing was changed.
            Console.Error.WriteLine($"✗ The package is not a valid signed release ({exception.Reason}).");
            return 1;
        }
        catch (Exception exception)
        {
            Console.Error.WriteLine("✗ " + exception.Message);
            return 1;
        }
    }
}
