using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;

namespace Cyvobex.Core.Integration;

/// <summary>
/// The single-instance channel: the first launch owns a named pipe; a later launch
/// forwards its request (one line, e.g. <see cref="ExternalRequest.Serialize"/>) through it
/// and exits. The primary answers each connection with its process id first, so the
/// second launch can let it take the foreground, and acknowledges the line once read.
/// </summary>
public sealed class SingleInstanceChannel : IDisposable
{
    private const string Ack = "ok";
    private static readonly UTF8Encoding Utf8 = new(false);

    private readonly NamedPipeServerStream server;
    private readonly CancellationTokenSource stop = new();

    private SingleInstanceChannel(NamedPipeServerStream server) => this.server = server;

    /// <summary>What became of a forwarded request.</summary>
    public sealed record ForwardResult(bool Delivered, int ServerProcessId, string? Error);

    /// <summary>The channel of this user's launches.</summary>
    public static string DefaultBaseName() => "Cyvobex.SingleInstance." + Environment.UserName;

    /// <summary>
    /// A channel of its own for a test or debug launch keyed by <paramref name="key"/>
    /// (its data directory); a null or empty key keeps <paramref name="baseName"/>.
    /// The key is hashed: pipe names are short on some systems.
    /// </summary>
    public static string TestScopedBaseName(string baseName, string? key)
    {
        if (string.IsNullOrEmpty(key)) return baseName;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(key.ToUpperInvariant()));
        return baseName + ".test." + Convert.ToHexString(hash, 0, 8);
    }

    /// <summary>Claims the channel; null when another launch already owns it.</summary>
    public static SingleInstanceChannel? TryBecomePrimary(string name)
    {
        try
        {
            return new SingleInstanceChannel(new NamedPipeServerStream(name, PipeDirection.InOut, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.FirstPipeInstance));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Sends <paramref name="message"/> to the primary. <paramref name="onServerProcessId"/> gets the
    /// primary's process id before the line is sent (to allow it the foreground).
    /// </summary>
    public static ForwardResult TryForward(string name, string message, TimeSpan timeout, Action<int>? onServerProcessId = null)
    {
        var pid = 0;
        try
        {
            using var cancel = new CancellationTokenSource(timeout);
            using var client = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
            client.ConnectAsync(cancel.Token).GetAwaiter().GetResult();
            using var reader = new StreamReader(client, Utf8);
            using var writer = new StreamWriter(client, Utf8) { AutoFlush = true };
            if (!int.TryParse(reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult(), out pid))
                return new ForwardResult(false, 0, "no process id from the primary");
            onServerProcessId?.Invoke(pid);
            writer.WriteLineAsync(message.AsMemory(), cancel.Token).GetAwaiter().GetResult();
            var answer = reader.ReadLineAsync(cancel.Token).AsTask().GetAwaiter().GetResult();
            return answer == Ack ? new ForwardResult(true, pid, null) : new ForwardResult(false, pid, "no acknowledgement");
        }
        catch (OperationCanceledException)
        {
            return new ForwardResult(false, pid, $"timed out after {timeout.TotalSeconds:0.#} s");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or TimeoutException)
        {
            return new ForwardResult(false, pid, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>Serves forwarded requests on a pool thread until disposed: each line goes to <paramref name="onMessage"/>.</summary>
    public void StartListening(Action<string> onMessage, Action<string> onError)
        => _ = Task.Run(() => ListenAsync(onMessage, onError));

    private async Task ListenAsync(Action<string> onMessage, Action<string> onError)
    {
        var token = stop.Token;
        while (!token.IsCancellationRequested)
        {
            string? line = null;
            try
            {
                await server.WaitForConnectionAsync(token).ConfigureAwait(false);
                using (var reader = new StreamReader(server, Utf8, false, 1024, leaveOpen: true))
                using (var writer = new StreamWriter(server, Utf8, 1024, leaveOpen: true) { AutoFlush = true })
                {
                    await writer.WriteLineAsync(Environment.ProcessId.ToString(System.Globalization.CultureInfo.InvariantCulture)).ConfigureAwait(false);
                    line = await reader.ReadLineAsync(token).ConfigureAwait(false);
                    if (line is not null)
                    {
                        await writer.WriteLineAsync(Ack).ConfigureAwait(false);
                        // Disconnecting drops what the client has not read: wait for it to close its end after reading.
                        await reader.ReadLineAsync(token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (IOException e) { onError("single instance: " + e.Message); }
            try { if (server.IsConnected) server.Disconnect(); }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException) { }
            if (line is not null) onMessage(line);
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        server.Dispose();
    }
}
