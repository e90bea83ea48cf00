using System.Net.Sockets;

namespace PrileNix.Fiscal.Server.Posnet;

/// <summary>
/// One TCP connection to a POSNET device: a command is sent and its answer read before the next.
/// Transport failures and timeouts throw <see cref="PosnetException"/> -2; an answer carrying '?'
/// throws with the device's code.
/// </summary>
public sealed class PosnetConnection : IAsyncDisposable
{
    private readonly TcpClient _client;
    private readonly NetworkStream _stream;
    private readonly TimeSpan _timeout;
    private readonly List<byte> _buffer = [];

    private PosnetConnection(TcpClient client, TimeSpan timeout)
    {
        _client = client;
        _stream = client.GetStream();
        _timeout = timeout;
    }

    public static async Task<PosnetConnection> OpenAsync(string host, int port, TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        var client = new TcpClient { NoDelay = true };
        try
        {
            await Timed(timeout, cancellationToken, ct => client.ConnectAsync(host, port, ct).AsTask());
            return new PosnetConnection(client, timeout);
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>Sends one command and returns its answer.</summary>
    public async Task<PosnetMessage> SendAsync(string command, IEnumerable<(string Name, string Value)>? parameters,
        CancellationToken cancellationToken)
    {
        var frame = PosnetProtocol.Frame(command, parameters?.ToArray() ?? []);

        var answer = await Timed(_timeout, cancellationToken, async ct =>
        {
            await _stream.WriteAsync(frame, ct);
            return await ReadFrameAsync(ct);
        });

        var message = PosnetProtocol.Parse(answer);

        if (message.Get("?") is { } error)
            throw new PosnetException(int.TryParse(error, out var code) ? code : -1, command);

        return message;
    }

    /// <summary>Bytes up to and including the next ETX.</summary>
    private async Task<byte[]> ReadFrameAsync(CancellationToken cancellationToken)
    {
        var chunk = new byte[512];
        int end;
        while ((end = _buffer.IndexOf(PosnetProtocol.Etx)) < 0)
        {
            var count = await _stream.ReadAsync(chunk, cancellationToken);
            if (count == 0) throw new PosnetException(-2, "connection closed");
            _buffer.AddRange(chunk.AsSpan(0, count));
        }

        var frame = _buffer.GetRange(0, end + 1).ToArray();
        _buffer.RemoveRange(0, end + 1);
        return frame;
    }

    /// <summary>Runs the step within the timeout; a timeout or socket failure becomes code -2, the caller's
    /// cancellation stays a cancellation.</summary>
    private static async Task<T> Timed<T>(TimeSpan timeout, CancellationToken cancellationToken,
        Func<CancellationToken, Task<T>> step)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        limit.CancelAfter(timeout);
        try
        {
            return await step(limit.Token);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new PosnetException(-2, "timeout");
        }
        catch (Exception e) when (e is SocketException or IOException or ObjectDisposedException)
        {
            throw new PosnetException(-2, e.Message);
        }
    }

    private static Task Timed(TimeSpan timeout, CancellationToken cancellationToken,
        Func<CancellationToken, Task> step) =>
        Timed(timeout, cancellationToken, async ct => { await step(ct); return true; });

    public ValueTask DisposeAsync()
    {
        _stream.Dispose();
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
