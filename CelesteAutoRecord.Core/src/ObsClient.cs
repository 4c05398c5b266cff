/*
 * Talks to OBS through obs-websocket protocol v5 (JSON over a WebSocket). ConnectAsync performs the
 * Hello / Identify / Identified handshake, answering the password challenge when OBS asks for one.
 * A background loop then reads every message: request responses (op 7) complete the matching
 * pending RequestAsync call, and RecordStateChanged events (op 5) record when OBS began stopping.
 * If the socket drops without DisposeAsync, pending requests fail and Disconnected fires once.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
namespace CelesteAutoRecord.Core;

public sealed class ObsClient : IObsClient, IObsStopClock
{
    const int OutputsEvents = 1 << 6;
    static readonly JsonSerializerOptions Json = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static readonly JsonElement Empty = JsonDocument.Parse("{}").RootElement.Clone();
    readonly ClientWebSocket socket = new();
    readonly CancellationTokenSource stop = new();
    readonly SemaphoreSlim sending = new(1, 1);
    readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement>> pending = new();
    Task? loop;
    Exception? lost;
    int state; // 0 live, 1 dropped (Disconnected raised), 2 disposed
    double stopping = double.NaN;
    public event Action<Exception>? Disconnected;
    public double? StoppingObservedAt => Volatile.Read(ref stopping) is var at && !double.IsNaN(at) ? at : null;

    /// <summary>The obs-websocket v5 answer: base64(sha256(base64(sha256(password + salt)) + challenge)).</summary>
    internal static string Authentication(string password, string salt, string challenge)
    {
        static string Hash(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
        return Hash(Hash(password + salt) + challenge);
    }

    public async Task ConnectAsync(RecorderConfig config, CancellationToken token = default)
    {
        var address = $"ws://{(config.ObsHost.Contains(':') ? $"[{config.ObsHost}]" : config.ObsHost)}:{config.ObsPort}";
        socket.Options.AddSubProtocol("obswebsocket.json");
        using var handshake = CancellationTokenSource.CreateLinkedTokenSource(token);
        handshake.CancelAfter(TimeSpan.FromSeconds(10));
        try { await socket.ConnectAsync(new Uri(address), handshake.Token); }
        catch (Exception e) when (!token.IsCancellationRequested)
        { throw new InvalidOperationException($"Cannot connect to OBS at {address}: {e.GetBaseException().Message}", e); }
        try
        {
            var hello = (await ReceiveAsync(handshake.Token) ?? throw Closed()).GetProperty("d");
            string? answer = null;
            if (hello.TryGetProperty("authentication", out var auth))
            {
                if (string.IsNullOrEmpty(config.ObsPassword))
                    throw new InvalidOperationException("OBS requires a password; set ObsPassword to the obs-websocket server password.");
                answer = Authentication(config.ObsPassword, auth.GetProperty("salt").GetString()!, auth.GetProperty("challenge").GetString()!);
            }
            await SendAsync(1, new { rpcVersion = 1, authentication = answer, eventSubscriptions = OutputsEvents }, handshake.Token);
            if ((await ReceiveAsync(handshake.Token) ?? throw Closed()).GetProperty("op").GetInt32() != 2)
                throw new InvalidOperationException("OBS did not accept the connection.");
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new TimeoutException($"OBS at {address} did not finish the handshake within 10 seconds."); }
        catch (WebSocketException e) { throw new InvalidOperationException($"OBS at {address} dropped the connection: {e.Message}", e); }
        loop = Task.Run(ReceiveLoopAsync);
    }

    Exception Closed() => new InvalidOperationException((int?)socket.CloseStatus == 4009 ? "OBS rejected the password." :
        $"OBS closed the connection ({(int?)socket.CloseStatus} {socket.CloseStatusDescription}).");

    public async Task<JsonElement> RequestAsync(string type, object? data = null, CancellationToken token = default)
    {
        if (loop is null) throw new InvalidOperationException("Not connected to OBS.");
        var id = Guid.NewGuid().ToString();
        var reply = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[id] = reply;
        try
        {
            // Checked after registering, so a drop either sees this request or is seen here.
            if (Volatile.Read(ref lost) is { } failure) throw new InvalidOperationException(failure.Message, failure);
            await SendAsync(6, new { requestType = type, requestId = id, requestData = data }, token);
            return await reply.Task.WaitAsync(TimeSpan.FromSeconds(30), token);
        }
        catch (TimeoutException) { throw new TimeoutException($"OBS did not answer {type} within 30 seconds."); }
        finally { pending.TryRemove(id, out _); }
    }

    async Task SendAsync(int op, object d, CancellationToken token)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(new { op, d }, Json);
        await sending.WaitAsync(token);
        try { await socket.SendAsync(bytes, WebSocketMessageType.Text, true, token); }
        finally { sending.Release(); }
    }

    /// <summary>Returns the next whole message, or null once OBS closes the socket.</summary>
    async Task<JsonElement?> ReceiveAsync(CancellationToken token)
    {
        var buffer = new byte[16384];
        using var message = new MemoryStream();
        while (true)
        {
            var part = await socket.ReceiveAsync(buffer, token);
            if (part.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, part.Count);
            if (part.EndOfMessage) break;
        }
        using var document = JsonDocument.Parse(message.ToArray());
        return document.RootElement.Clone();
    }

    async Task ReceiveLoopAsync()
    {
        Exception failure;
        try
        {
            while (await ReceiveAsync(stop.Token) is { } message) Dispatch(message, RecordClock.Now);
            failure = Closed();
        }
        catch (Exception e) { failure = new InvalidOperationException("Lost the connection to OBS: " + e.Message, e); }
        Volatile.Write(ref lost, failure);
        foreach (var id in pending.Keys)
            if (pending.TryRemove(id, out var reply)) reply.TrySetException(failure);
        if (Interlocked.CompareExchange(ref state, 1, 0) == 0) Disconnected?.Invoke(failure);
    }

    void Dispatch(JsonElement message, double receivedAt)
    {
        var d = message.GetProperty("d");
        int op = message.GetProperty("op").GetInt32();
        if (op == 7 && pending.TryRemove(d.GetProperty("requestId").GetString()!, out var reply))
        {
            var status = d.GetProperty("requestStatus");
            if (status.GetProperty("result").GetBoolean())
                reply.TrySetResult(d.TryGetProperty("responseData", out var data) && data.ValueKind == JsonValueKind.Object ? data : Empty);
            else
                reply.TrySetException(new InvalidOperationException($"OBS refused {d.GetProperty("requestType").GetString()}: " +
                    (status.TryGetProperty("comment", out var comment) ? comment.GetString() : $"code {status.GetProperty("code")}")));
        }
        else if (op == 5 && d.GetProperty("eventType").GetString() == "RecordStateChanged" &&
                 d.GetProperty("eventData").GetProperty("outputState").GetString() == "OBS_WEBSOCKET_OUTPUT_STOPPING")
            Volatile.Write(ref stopping, receivedAt);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref state, 2) == 2) return;
        if (socket.State == WebSocketState.Open)
            try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, new CancellationTokenSource(2000).Token); } catch { }
        stop.Cancel();
        if (loop is not null) try { await loop; } catch { }
        socket.Dispose();
    }
}
