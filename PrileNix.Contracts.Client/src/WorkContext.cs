/*
 * Lets any caller broadcast a change signal to subscribers of Changed.
 */
namespace PrileNix.Contracts.Client;

public sealed class WorkContext : IWorkContext
{
    public event Action? Changed;
    public void NotifyChanged() => Changed?.Invoke();
}
