using System.Globalization;
using Microsoft.Extensions.Configuration;
using PrileNix.Infrastructure.Installation;

namespace PrileNix.Updater;

/// <summary>Where backups are made, and how many of them are kept.</summary>
public static class BackupFolders {
  /// <summary>
  /// A configured count below 1, or one that is not a whole number, is ignored and the next source
  /// applies.
  /// </summary>
  public const string DailyKey = "System:BackupDaily";
  public const string WeeklyKey = "System:BackupWeekly";
  /// <summary>
  /// Used only when neither the command line nor the configuration gives a valid count. For
  /// example, BackupDaily=0 still keeps 7 daily copies.
  /// </summary>
  public const int DefaultDaily = 7;
  public const int DefaultWeekly = 4;

  /// <summary>
  /// The folder where backups are made. A folder named on the command line (<paramref name="named"/>)
  /// wins. Next comes <c>System:BackupPath</c> from the configuration of a file deployment. Otherwise
  /// it is <c>backups</c> under the installation.
  /// </summary>
  public static string Of(IDeployment deployment, string? named)
    => named ?? (deployment is FilesDeployment && deployment.Configuration["System:BackupPath"] is { Length: > 0 } folder
      ? folder
      : Path.Combine(deployment.Root, "backups"));

  /// <summary>
  /// How many copies are kept. The command line wins, then the configuration, and then
  /// <see cref="DefaultDaily"/> daily and <see cref="DefaultWeekly"/> weekly copies.
  /// </summary>
  public static (int Daily, int Weekly) Rotation(IDeployment deployment, int? daily, int? weekly)
    => (daily ?? Number(deployment.Configuration, DailyKey) ?? DefaultDaily,
        weekly ?? Number(deployment.Configuration, WeeklyKey) ?? DefaultWeekly);

  /// <summary>A positive whole number from the configuration, or <c>null</c>.</summary>
  private static int? Number(IConfiguration configuration, string key)
    => int.TryParse(configuration[key], NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) && value >= 1 ? value : null;
}
