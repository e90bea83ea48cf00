using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.AspNetCore.Components;
using PrileNix.Contracts.Client;

namespace PrileNix.Client.Services;

/// <summary>
/// Baut Hub-Verbindungen relativ zur gelandeten Seite. Das Zugriffstoken liefert der
/// <see cref="AuthService"/> bei jedem Verbindungsaufbau.
///
/// <para>
/// Die Abhängigkeit ist <see cref="IRealtimeConnections"/> (Vertrag 16.5): jedes
/// Plugin-Client-Asset fährt seinen eigenen Hub auf dem Hauptpfad.
/// </para>
/// </summary>
public sealed class RealtimeConnections(NavigationManager navigation, AuthService auth) : IRealtimeConnections
{
    /// <summary>
    /// Each call returns a new connection that has not been started. The token provider runs on
    /// every connect and reconnect attempt, so a reconnect uses the token that is current at that
    /// moment.
    /// </summary>
    public HubConnection Create(string path) => new HubConnectionBuilder()
        .WithUrl(navigation.ToAbsoluteUri(path), options => options.AccessTokenProvider = () => auth.GetAccessTokenAsync())
        .WithAutomaticReconnect(new RetryPolicy())
        .Build();

    /// <summary>
    /// Die Vorgabe von SignalR ist [0, 2, 10, 30]s. Hier gilt [0, 2, 5, 10, 30]s; danach wird
    /// weiter alle 30 s versucht, ohne aufzugeben.
    /// </summary>
    private sealed class RetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// The retry count is capped at the last index. Attempts 0 to 3 wait 0, 2, 5 and 10 s, and
        /// every later attempt waits 30 s. A null is never returned, so reconnecting never gives
        /// up.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext) =>
            RetryDelays[Math.Min(retryContext.PreviousRetryCount, RetryDelays.Length - 1)];
    }

    private static readonly TimeSpan[] RetryDelays =
    [
        TimeSpan.Zero,
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10),
        TimeSpan.FromSeconds(30),
    ];
}
