using Microsoft.Extensions.DependencyInjection;
using PrileNix.Contracts.Server;
namespace PrileNix.Ksef.Server.Application;

/// <summary>The latest issued FA(3) invoices over a short window ending
/// today. After intervals of unavailability the following day's run picks
/// up what was missed; imports of longer-ago invoices stay manual. Off by
/// default.</summary>
public sealed class KsefSaleFetchJob(
   IServiceScopeFactory scopes, IBusinessCalendar calendar) : IScheduledJob
{
   /// <summary>
   /// Returns success both when disabled and after importing, so a run with nothing new is not
   /// reported as a failure.
   /// </summary>
   public async Task<JobResult> ExecuteAsync(
      JobContext context, CancellationToken cancellationToken)
   {
      await using var scope = scopes.CreateAsyncScope();
      var settings = await scope.ServiceProvider.GetRequiredService<IPluginSettings>()
         .GetAsync("ksef", cancellationToken);
      // The flag defaults to false, so the job does nothing until it is enabled in the "ksef"
      // settings.
      if (!settings.Flag("sales_auto_fetch", false)) return JobResult.Success("off");
      // The window is Today minus import_days through Today; with the default 3 and today the 10th
      // it covers the 7th to the 10th.
      int imported = await scope.ServiceProvider
         .GetRequiredService<KsefSaleService>()
         .FetchAsync(calendar.Today.AddDays(-settings.Int("import_days", 3)),
            calendar.Today, cancellationToken);
      context.Log($"New sales invoices: {imported}.");
      return JobResult.Success($"{imported}");
   }
}
