using PrileNix.Contracts.Server;
using PrileNix.Domain;
using PrileNix.Sales.Contracts;

namespace PrileNix.Sales.Server.Application;

/// <summary>
/// Whether the Sales payment module is in effect, i.e. whether no payment
/// plugin is available. When a plugin provides payments, this is false
/// and the module behaves exactly as if it did not exist.
///
/// This is a presence check, never a setting - the available plugins are the
/// single source of truth.
/// </summary>
public sealed class SalesPaymentMode
{
    private readonly IEnumerable<ISalesPaymentSupport> support;
    private readonly IPluginAvailability? availability;

    public SalesPaymentMode(IEnumerable<ISalesPaymentSupport> support, IPluginAvailability? availability = null)
    {
        this.support = support;
        this.availability = availability;
    }

    /// <summary>
    /// Enabled is computed afresh on every read. With no availability service, every registered
    /// support counts as available, so any registration turns payments off here. With none
    /// registered, Enabled is true.
    /// </summary>
    public bool Enabled => !support.Any(s => availability?.IsAvailable(s) ?? true);

    /// <summary>
    /// Guard for the payment surface itself. When false the module does not
    /// exist, and a direct call into it is rejected rather than silently
    /// succeeding.
    /// </summary>
    public void EnsureEnabled()
    {
        if (!Enabled) throw new DomainException("payments_by_finance");
    }
}
