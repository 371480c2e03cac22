using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using ModelContextProtocol;

namespace UnrealMcp.Server.Bridge;

public sealed class UnrealOptions
{
    public string Host { get; set; } = "127.0.0.1";
    public int Port { get; set; } = 9878;
    public TimeSpan DefaultTimeout { get; set; } = TimeSpan.FromSeconds(60);
    public TimeSpan ConnectTimeout { get; set; } = TimeSpan.FromSeconds(3);

    public string ProjectPath { get; set; }

    public string EnginePath { get; set; }
}

/// <summary>Surfaced to the MCP client as an isError tool result.</summary>
public sealed class UnrealException : McpException
{
    public UnrealException(string message) : base(message) { }
}

/// <summary>
/// Async TCP client for the editor plugin (line-delimited JSON).
/// One editor is one channel ("link"), the baked-in <see cref="UnrealOptions.Port"/> or
/// whatever a call names through <see cref="EditorScope"/>. Each channel has at most one live
/// TCP socket, one background reader and one pending-request table, and channels never share any
/// of those, so one editor restarting or stalling does not disturb the others. A wire failure is
/// still retried exactly once and only when it is known the request never left; past that, the
/// first in-flight command to notice a dead link kills the connection and every command waiting on
/// it fails together with the same reason instead of each noticing separately.
/// </summary>
public sealed class UnrealConnection : IAsyncDisposable
{
    /// <summary>
    /// Web defaults also make property reads case-insensitive; setting the naming policy to null
    /// keeps outgoing names exactly as the anonymous objects spell them.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        PropertyNamingPolicy = null // snake_case mixed with camelCase args: just send what we build
    };

    /// <summary>
    /// A response may arrive long after the wire finished (lightmap builds, PIE runs). This stops a
    /// typo in the timeout argument from becoming "wait forever" and pinning a connection.
    /// </summary>
    public static readonly TimeSpan MaxTimeout = TimeSpan.FromHours(2);

    private readonly ConcurrentDictionary<int, Channel> _channels = new();
    private UnrealOptions _options;
    private readonly ILogger<UnrealConnection> _log;
    private long _nextId;

    public UnrealConnection(UnrealOptions options, ILogger<UnrealConnection> log)
    {
        _options = options;
        _log = log;
    }

    public UnrealOptions Options => _options;

    /// <summary>The port the current call is aimed at. Commands run one at a time, so this ambient value is safe to read.</summary>
    public int CurrentPort => EditorScope.Current?.Port ?? _options.Port;

    /// <summary>True when the channel of the current port has a live socket to its editor.</summary>
    public bool IsConnected => _channels.TryGetValue(CurrentPort, out var c) && c.Link is { Dead: false };

    /// <summary>
    /// Waits for a command to come back within the given time. Used after any call that can make the
    /// editor unresponsive for a while (opening or restarting a project, relaunching the editor): until
    /// one ping gets through, the editor is either still starting or stuck behind a dialog, and the next
    /// tool must be told rather than left to fail.
    /// </summary>
    public async Task<bool> TryPingAsync(TimeSpan timeout, CancellationToken ct = default)
    {
        try
        {
            await CallAsync("ping", null, timeout, ct).ConfigureAwait(false);
            return true;
        }
        catch (UnrealException)
        {
            return false;
        }
    }

    /// <summary>
    /// Sends a command and returns the "result" JsonObject of a successful response.
    /// Retries once on a wire failure ONLY if known the request was never sent.
    /// </summary>
    public async Task<JsonNode> CallAsync(string cmd, object parameters = null, TimeSpan? timeout = null, CancellationToken ct = default)
    {
        // Whichever editor this call belongs to. When none is named this is the baked-in port.
        var target = EditorScope.Current;
        // One channel per port, created on first use and kept until disposal, so its locks are
        // shared by every later call to that port.
        var channel = _channels.GetOrAdd(target?.Port ?? _options.Port, p => new Channel(p));

        // The loop runs at most twice: the second NotSentException fails the first filter and is
        // turned into an UnrealException. Any other exception leaves on the first attempt.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                var link = await EnsureConnectedAsync(channel, ct).ConfigureAwait(false);
                await VerifyProjectAsync(channel, link, target, ct).ConfigureAwait(false);
                return await SendOnceAsync(channel, link, cmd, parameters, timeout, ct).ConfigureAwait(false);
            }
            catch (NotSentException) when (attempt == 0 && !ct.IsCancellationRequested) { }
            catch (NotSentException ex)
            {
                throw new UnrealException($"Could not send '{cmd}' to Unreal on port {channel.Port}: {ex.InnerException?.Message}");
            }
        }
    }

    /// <summary>The same, for the argument map every tool builds.</summary>
    public Task<JsonNode> CallAsync(string cmd, Args? parameters, TimeSpan? timeout = null, CancellationToken ct = default)
        => CallAsync(cmd, (object)parameters, timeout, ct);

    /// <summary>
    /// Reads the editor's project the first time a link is used and compares it with what the call
    /// expected. A wrong name is refused before the command runs rather than after, because the damage
    /// is in the running: a spawn, a material or a level saved into another project never comes back.
    /// </summary>
    private async Task VerifyProjectAsync(Channel channel, Link link, EditorTarget target, CancellationToken ct)
    {
        // The identity ping goes straight through SendOnceAsync, not CallAsync, so it can neither
        // recurse into verification nor be retried. A reply without "project" stores an empty
        // string, which stops the ping from repeating on this link.
        link.Project ??= (await SendOnceAsync(channel, link, "ping", null, TimeSpan.FromSeconds(10), ct)
            .ConfigureAwait(false))?["project"]?.GetValue<string>() ?? string.Empty;

        // A call naming no project is one aimed at the only editor there is, not one naming wrongly,
        // so only a named target is compared.
        var named = target?.Project;
        // Comparison ignores case, and an empty stored project never equals a named one, so a link
        // that reported no project refuses every named call.
        if (!string.IsNullOrEmpty(named) && !string.Equals(link.Project, named, StringComparison.OrdinalIgnoreCase))
        {
            throw new UnrealException(
                $"Port {channel.Port} is now project '{link.Project}', not '{named}' (an editor restarted or two projects share a port). " +
                $"Call list_editors and retry with the right editor.");
        }
    }

    private async Task<JsonNode> SendOnceAsync(Channel channel, Link link, string cmd, object parameters, TimeSpan? timeout, CancellationToken ct)
    {
        // Ids are unique across all channels and links, so a stale reply can never match a newer
        // request's entry.
        var id = Interlocked.Increment(ref _nextId);
        // RunContinuationsAsynchronously: the reader thread must never run the awaiting caller inline.
        // WaitAsync is .NET 7+ (net10 here).
        var tcs = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Registered before the write, so a reply that arrives before the writer returns still
        // finds its waiter.
        link.Pending[id] = tcs;
        try
        {
            // Params are always sent as an object, "{}" when none are given, never as null.
            var payload = JsonSerializer.SerializeToUtf8Bytes(new { id, cmd, @params = parameters ?? new { } }, Json);
            var bytes = new byte[payload.Length + 1];
            payload.CopyTo(bytes, 0);
            bytes[^1] = (byte)'\n';

            await channel.WriteLock.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // Checked under the write lock, so a link killed by another caller's failed write
                // is seen here and reported as never sent, which allows the one retry on a fresh
                // link.
                if (link.Dead)
                {
                    throw new NotSentException(new IOException("connection closed"));
                }
                // Not cancellable past this point: the command has been transmitted. Cancelling the
                // write would just end with the connection closing mid-command and an unknown outcome.
                await link.Stream.WriteAsync(bytes, CancellationToken.None).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is IOException or ObjectDisposedException or SocketException)
            {
                // Failing the write kills the whole link, so every other caller waiting on it
                // fails at once with the same reason instead of timing out.
                link.Kill(new IOException("Connection to Unreal lost", ex));
                throw new NotSentException(ex);
            }
            finally
            {
                channel.WriteLock.Release();
            }

            var limit = timeout ?? _options.DefaultTimeout;
            // A zero, negative or over-two-hour limit falls back to the default, and to 120
            // seconds if the default itself is out of range; a requested 3 hours becomes 60
            // seconds with the stock options.
            if (limit <= TimeSpan.Zero || limit > MaxTimeout)
            {
                limit = _options.DefaultTimeout > TimeSpan.Zero && _options.DefaultTimeout <= MaxTimeout
                    ? _options.DefaultTimeout
                    : TimeSpan.FromSeconds(120);
            }

            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(limit);

            JsonObject response;
            try
            {
                response = await tcs.Task.WaitAsync(timeoutCts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                throw new UnrealException(
                    $"Unreal ({link.Project ?? $"port {channel.Port}"}) did not answer '{cmd}' within {limit.TotalSeconds:0}s. " +
                    "The editor may be busy (compiling, loading a level, cooking) or showing a modal dialog.");
            }
            catch (IOException)
            {
                throw new UnrealException(
                    $"Connection to Unreal ({link.Project ?? $"port {channel.Port}"}) was lost while '{cmd}' was running; " +
                    "it may or may not have completed. Check get_editor_state before retrying.");
            }

            // Only a boolean true in "ok" counts as success; a missing field, a string "true" or a
            // non-value node is treated as an error response.
            if (response["ok"] is JsonValue ok && ok.TryGetValue<bool>(out var success) && success)
            {
                var result = response["result"];
                response.Remove("result"); // detach so the caller may reuse the node
                return result;
            }

            var error = response["error"]?.ToString() ?? "Unknown Unreal error";
            var trace = response["trace"]?.ToString();
            if (trace != null)
            {
                _log.LogWarning("Unreal error detail for {Cmd}: {Trace}", cmd, trace);
            }
            throw new UnrealException(error);
        }
        finally
        {
            // Always removed, whether the call succeeded, timed out or failed, so a late reply is
            // logged as unmatched instead of completing a finished task.
            link.Pending.TryRemove(id, out _);
        }
    }

    private async Task<Link> EnsureConnectedAsync(Channel channel, CancellationToken ct)
    {
        var link = channel.Link;
        // Fast path without the lock; the lock is re-checked below because another caller may have
        // reconnected while this one waited.
        if (link is { Dead: false })
        {
            return link;
        }

        await channel.ConnectLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            link = channel.Link;
            if (link is { Dead: false })
            {
                return link;
            }
            // The dead link is killed again so its remaining waiters fail and its socket is
            // released before it is replaced.
            link?.Kill(new IOException("Connection to Unreal closed"));

            var client = new TcpClient { NoDelay = true, ReceiveBufferSize = 1 << 20 };
            using var connectCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            connectCts.CancelAfter(_options.ConnectTimeout);
            try
            {
                await client.ConnectAsync(_options.Host, channel.Port, connectCts.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                client.Dispose();
                // Only the caller's own cancellation is rethrown as is; a connect timeout or
                // refusal becomes the user-facing message.
                if (ct.IsCancellationRequested)
                {
                    throw;
                }
                throw new UnrealException(
                    $"Cannot reach the Unreal Editor at {_options.Host}:{channel.Port} ({ex.GetType().Name}). " +
                    "Is the editor running with the 'Unreal MCP Bridge' plugin enabled? " +
                    "list_editors shows the running editors; launch_editor starts one, and " +
                    "'UnrealMcp.Status' in the editor console checks the bridge.");
            }

            link = new Link(client);
            channel.Link = link;
            // Each link gets its own reader bound to its own stream, so an old reader that is
            // still ending can only kill its own link.
            _ = Task.Run(() => ReadLoopAsync(link)); // fire-and-forget reader for this connection
            _log.LogInformation("Connected to Unreal MCP bridge at {Host}:{Port}", _options.Host, channel.Port);
            return link;
        }
        finally
        {
            channel.ConnectLock.Release();
        }
    }

    private async Task ReadLoopAsync(Link link)
    {
        var buffer = new byte[64 * 1024];
        // Grows monotonically across responses; reused rather than allocated per line (hot path).
        var line = new MemoryStream();
        Exception reason = new IOException("Connection to Unreal closed");
        try
        {
            // Not passed the caller's token: the reader lives as long as the link and stops only
            // when Kill cancels it or the stream ends.
            while (!link.ReaderCts.IsCancellationRequested)
            {
                var read = await link.Stream.ReadAsync(buffer, link.ReaderCts.Token).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }

                var lineStart = 0;
                for (var i = 0; i < read; i++)
                {
                    if (buffer[i] != (byte)'\n')
                    {
                        continue;
                    }
                    // A line split across reads is joined here with the bytes left over from the
                    // previous read before being dispatched.
                    line.Write(buffer, lineStart, i - lineStart);
                    lineStart = i + 1;
                    Dispatch(link, line.GetBuffer().AsSpan(0, (int)line.Length));
                    line.SetLength(0); // keep capacity
                }
                // Bytes after the last newline wait in the buffer for the next read; if the stream
                // closes first, they are dropped.
                line.Write(buffer, lineStart, read - lineStart);
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or OperationCanceledException or SocketException)
        {
            reason = new IOException("Connection to Unreal closed", ex);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Unreal reader crashed");
            reason = new IOException("Connection to Unreal failed", ex);
        }

        // Runs on every exit, clean end of stream included, so callers still waiting never hang
        // once the reader stops.
        link.Kill(reason);
    }

    /// <summary>
    /// Spans cannot cross an await, hence the non-async frame. A response is handed only to a caller
    /// pending on this link; an id unknown here is logged as unmatched rather than answered.
    /// </summary>
    private void Dispatch(Link link, ReadOnlySpan<byte> json)
    {
        if (json.IsEmpty)
        {
            return;
        }
        try
        {
            // Valid JSON that is not an object, such as an array or a bare value, is dropped
            // without a log entry.
            if (JsonNode.Parse(json) is not JsonObject response)
            {
                return;
            }
            if (response["id"] is JsonValue idValue && idValue.TryGetValue<long>(out var id) && link.Pending.TryGetValue(id, out var tcs))
            {
                // TrySetResult, because Kill may already have failed the same waiter with an
                // exception.
                tcs.TrySetResult(response);
            }
            else
            {
                // Logs at most the first 300 bytes; a cut through a multi-byte character is
                // decoded with a replacement character rather than throwing.
                _log.LogWarning("Unmatched message from Unreal: {Msg}", Encoding.UTF8.GetString(json[..Math.Min(json.Length, 300)]));
            }
        }
        catch (JsonException ex)
        {
            _log.LogWarning(ex, "Bad JSON from Unreal");
        }
    }

    /// <summary>Re-points the single-editor path. Live channels stay and are answered by their port, unless the host changes: then their links to the old host are closed, so the next call connects to the new one.</summary>
    public Task SwitchTargetAsync(string host, int port, CancellationToken ct = default)
    {
        var oldHost = _options.Host;
        // Mutates the shared options object, so anything else holding the same instance sees the
        // new host and port too.
        _options.Host = host;
        _options.Port = port;
        if (host != oldHost)
        {
            foreach (var channel in _channels.Values)
            {
                channel.Link?.Kill(new IOException("Unreal host changed"));
            }
        }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        // Locks are disposed while callers may still be waiting on them; those then fail with
        // ObjectDisposedException instead of being released.
        foreach (var channel in _channels.Values)
        {
            channel.Link?.Kill(new IOException("Server shutting down"));
            channel.Link = null;
            channel.ConnectLock.Dispose();
            channel.WriteLock.Dispose();
        }
        _channels.Clear();
        return ValueTask.CompletedTask;
    }

    /// <summary>
    /// A socket to one editor and everything in flight on it. A fresh one is made on every reconnect,
    /// so a kill only has to cancel this link's own reader and fail this link's own callers; another
    /// editor's link is a different object and is not reachable from here.
    /// </summary>
    private sealed class Link
    {
        public Link(TcpClient client)
        {
            Client = client;
            Stream = client.GetStream();
            Pending = new ConcurrentDictionary<long, TaskCompletionSource<JsonObject>>();
            ReaderCts = new CancellationTokenSource();
        }

        public TcpClient Client { get; }
        public NetworkStream Stream { get; }
        public ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> Pending { get; }

        /// <summary>The project this editor is. Read once, on first use, and compared with every call's expectation.</summary>
        public volatile string Project;
        public CancellationTokenSource ReaderCts { get; }
        public volatile bool Dead;

        public void Kill(Exception reason)
        {
            // Dead is set first so concurrent writers and EnsureConnectedAsync stop using this
            // link before its stream is torn down. Kill may run more than once on the same link; a
            // second call only repeats the same steps.
            Dead = true;
            ReaderCts.Cancel();
            Stream.Dispose();
            Client.Dispose();
            // Snapshot iteration over the concurrent map, so callers removing their own entries
            // during the loop do not break it.
            foreach (var (_, tcs) in Pending)
            {
                tcs.TrySetException(reason);
            }
        }
    }

    /// <summary>
    /// The fixed parts of a link: which port it is for and the two locks that keep one connection
    /// and one byte stream safe to share between callers.
    /// </summary>
    private sealed class Channel
    {
        public Channel(int port)
        {
            Port = port;
            ConnectLock = new SemaphoreSlim(1, 1);
            WriteLock = new SemaphoreSlim(1, 1);
        }

        public int Port { get; }
        public SemaphoreSlim ConnectLock { get; }

        /// <summary>Serializes line writes so concurrent callers never interleave bytes.</summary>
        public SemaphoreSlim WriteLock { get; }
        public volatile Link Link;
    }

    /// <summary>The request definitely never reached Unreal, so CallAsync may try once more.</summary>
    private sealed class NotSentException : Exception
    {
        public NotSentException(Exception inner) : base("send failed", inner) { }
    }
}
