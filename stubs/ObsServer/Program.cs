/*
 * A plain stand-in for OBS for local runs and tests: a small obs-websocket protocol v5 server. It is
 * not OBS. It listens on 127.0.0.1 only, sends Hello (with a password challenge when a password is
 * set), checks Identify, and answers the record requests the recorder sends. "Recording" runs ffmpeg
 * on a test pattern and a tone, paced in real time, into an .mkv file in the record directory, and
 * RecordStateChanged events go to identified clients subscribed to Outputs events.
 * Usage: dotnet run --project stubs/ObsServer -- [--config c.json] [--port N] [--password P]
 *        [--directory D] [--ffmpeg PATH]    (--port and --password override the config file)
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

// Each accepted loopback connection is served on its own task, which upgrades it to a WebSocket,
// sends Hello, checks Identify and then answers requests by type until the client closes or breaks
// the protocol. Recording state is shared by every connection and by ffmpeg's Exited handler, and
// a recording is started, stopped or ended through StartRecordAsync, StopRecordAsync or
// EndedAsync, each of which reports RecordStateChanged through BroadcastAsync. Each client's
// Sending semaphore keeps replies and broadcasts on one socket from overlapping. Once SIGINT or
// SIGTERM cancels the accept loop, a running recording is stopped before the process exits.
const int OutputsEvents = 1 << 6;
const int AllEvents = 0x7FF;
const string WebSocketVersion = "5.3.0"; // the first obs-websocket release with SetRecordDirectory
string[] requests = { "GetVersion", "GetRecordStatus", "GetRecordDirectory", "SetRecordDirectory", "StartRecord", "StopRecord" };

var options = new Dictionary<string, string>();
for (int i = 0; i < args.Length; i += 2)
{
    if (args[i] is not ("--config" or "--port" or "--password" or "--directory" or "--ffmpeg") || i + 1 >= args.Length)
    {
        Console.Error.WriteLine("Usage: ObsServer [--config c.json] [--port N] [--password P] [--directory D] [--ffmpeg PATH]");
        return 2;
    }
    options[args[i]] = args[i + 1];
}
int port = 4455;
string password = "";
if (options.TryGetValue("--config", out var configPath))
{
    using var config = JsonDocument.Parse(File.ReadAllText(configPath), new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
    foreach (var property in config.RootElement.EnumerateObject())
        if (property.NameEquals("ObsPort")) port = property.Value.GetInt32();
        else if (property.NameEquals("ObsPassword")) password = property.Value.GetString() ?? "";
}
if (options.TryGetValue("--port", out var portText)) port = int.Parse(portText);
if (options.TryGetValue("--password", out var passwordText)) password = passwordText;
string directory = Path.GetFullPath(options.GetValueOrDefault("--directory") ?? Environment.CurrentDirectory);
string ffmpegPath = options.GetValueOrDefault("--ffmpeg") ?? "ffmpeg";

var gate = new object();                   // guards directory and recording
var transition = new SemaphoreSlim(1, 1);  // one StartRecord or StopRecord at a time
Recording? recording = null;
var clients = new List<Client>();

using var shutdown = new CancellationTokenSource();
using var onInterrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; shutdown.Cancel(); });
using var onTerminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; shutdown.Cancel(); });
var listener = new TcpListener(IPAddress.Loopback, port);
listener.Start();
Console.WriteLine($"OBS stand-in listening on ws://127.0.0.1:{port}");
Console.Out.Flush();
try
{
    while (true)
    {
        var connection = await listener.AcceptTcpClientAsync(shutdown.Token);
        _ = Task.Run(() => ServeAsync(connection));
    }
}
catch (OperationCanceledException) { }
listener.Stop();
await StopRecordAsync(); // finalizes the file when a recording is still running
return 0;

async Task ServeAsync(TcpClient connection)
{
    Client? client = null;
    try
    {
        using var socket = await HandshakeAsync(connection.GetStream());
        if (socket is null) return;
        client = new Client(socket);
        lock (clients) clients.Add(client);
        await TalkAsync(client);
    }
    catch (Exception e) when (e is IOException or WebSocketException or ObjectDisposedException) { }
    catch (Exception e) { Console.Error.WriteLine("Connection failed: " + e); }
    finally
    {
        if (client is not null) lock (clients) clients.Remove(client);
        connection.Dispose();
    }
}

// Reads the HTTP upgrade request and answers it by hand (RFC 6455 section 4.2).
async Task<WebSocket?> HandshakeAsync(NetworkStream stream)
{
    var head = new List<byte>();
    var one = new byte[1];
    while (!(head.Count >= 4 && head[^4] == '\r' && head[^3] == '\n' && head[^2] == '\r' && head[^1] == '\n'))
    {
        if (head.Count > 16384 || await stream.ReadAsync(one) == 0) return null;
        head.Add(one[0]);
    }
    var lines = Encoding.ASCII.GetString(head.ToArray()).Split("\r\n");
    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    foreach (var pair in lines.Skip(1).Select(line => line.Split(':', 2)).Where(pair => pair.Length == 2))
        headers[pair[0].Trim()] = headers.TryGetValue(pair[0].Trim(), out var earlier) ? earlier + "," + pair[1].Trim() : pair[1].Trim();
    if (!lines[0].StartsWith("GET ") || !headers.TryGetValue("Sec-WebSocket-Key", out var key) ||
        !string.Equals(headers.GetValueOrDefault("Upgrade"), "websocket", StringComparison.OrdinalIgnoreCase))
    {
        await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nConnection: close\r\nContent-Length: 0\r\n\r\n"));
        return null;
    }
    string accept = Convert.ToBase64String(SHA1.HashData(Encoding.ASCII.GetBytes(key + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
    // Only obswebsocket.json is ever chosen from the offered subprotocols; real obs-websocket also
    // speaks obswebsocket.msgpack, which this stub never selects.
    string? protocol = headers.GetValueOrDefault("Sec-WebSocket-Protocol")?.Split(',').Select(p => p.Trim()).FirstOrDefault(p => p == "obswebsocket.json");
    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\n" +
        $"Sec-WebSocket-Accept: {accept}\r\n" + (protocol is null ? "" : $"Sec-WebSocket-Protocol: {protocol}\r\n") + "\r\n"));
    return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, SubProtocol = protocol, KeepAliveInterval = TimeSpan.FromSeconds(30) });
}

async Task TalkAsync(Client client)
{
    string salt = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    string challenge = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    var hello = new JsonObject { ["obsWebSocketVersion"] = WebSocketVersion, ["rpcVersion"] = 1 };
    if (password != "") hello["authentication"] = new JsonObject { ["challenge"] = challenge, ["salt"] = salt };
    await SendAsync(client, 0, hello);
    while (await ReceiveAsync(client.Socket) is { } text)
    {
        (int Code, string Reason)? close;
        try { close = await DispatchAsync(client, JsonNode.Parse(text) as JsonObject, salt, challenge); }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        { close = (4002, "The message could not be decoded: " + e.Message); }
        if (close is { } reason) { await CloseAsync(client, reason.Code, reason.Reason); return; }
    }
    if (client.Socket.State == WebSocketState.CloseReceived)
        await client.Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
}

// Handles one message; returns the close code and reason when the session must end.
async Task<(int, string)?> DispatchAsync(Client client, JsonObject? message, string salt, string challenge)
{
    if (message?["d"] is not JsonObject d) return (4003, "The message has no `d` object.");
    int op = message["op"]?.GetValue<int>() ?? -1;
    if (op == 1)
    {
        if (client.Identified) return (4008, "The session is already identified.");
        if (d["rpcVersion"]?.GetValue<int>() != 1) return (4010, "Only rpcVersion 1 is supported.");
        if (password != "" && d["authentication"]?.GetValue<string>() != Hash(Hash(password + salt) + challenge))
            return (4009, "Authentication failed.");
        client.Events = d["eventSubscriptions"]?.GetValue<int>() ?? AllEvents;
        client.Identified = true;
        await SendAsync(client, 2, new JsonObject { ["negotiatedRpcVersion"] = 1 });
        return null;
    }
    if (!client.Identified) return (4007, "The session has not been identified.");
    // Real obs-websocket also accepts Reidentify (op 3) and RequestBatch (op 8) after Identify;
    // this stub closes the session with 4006 on those as on any op other than 6.
    if (op != 6) return (4006, $"Unknown op code {op}.");
    if (d["requestType"]?.GetValue<string>() is not { } type || d["requestId"] is not { } id)
        return (4003, "The request needs `requestType` and `requestId`.");
    Result result;
    try { result = await HandleAsync(type, d["requestData"] as JsonObject); }
    catch (Exception e) { result = new(702, e.Message); }
    var status = new JsonObject { ["result"] = result.Code == 100, ["code"] = result.Code };
    if (result.Comment is not null) status["comment"] = result.Comment;
    var response = new JsonObject { ["requestType"] = type, ["requestId"] = id.DeepClone(), ["requestStatus"] = status };
    if (result.Data is not null) response["responseData"] = result.Data;
    await SendAsync(client, 7, response);
    return null;
}

async Task<Result> HandleAsync(string type, JsonObject? data)
{
    switch (type)
    {
        case "GetVersion":
            // obsVersion is a fixed word, availableRequests names only the six requests handled
            // here, and supportedImageFormats is empty, whereas OBS reports its real version, its
            // whole request list and its screenshot formats.
            return new(100, null, new JsonObject
            {
                ["obsVersion"] = "stand-in", ["obsWebSocketVersion"] = WebSocketVersion, ["rpcVersion"] = 1,
                ["availableRequests"] = new JsonArray(requests.Select(name => (JsonNode?)name).ToArray()),
                ["supportedImageFormats"] = new JsonArray(),
                ["platform"] = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "linux",
                ["platformDescription"] = RuntimeInformation.OSDescription,
            });
        case "GetRecordStatus":
            lock (gate)
            {
                var elapsed = recording?.Clock.Elapsed ?? TimeSpan.Zero;
                var file = recording is null ? null : new FileInfo(recording.OutputPath);
                // outputPaused is always false because this stub has no PauseRecord, which OBS
                // supports.
                return new(100, null, new JsonObject
                {
                    ["outputActive"] = recording is not null, ["outputPaused"] = false,
                    ["outputTimecode"] = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}.{elapsed.Milliseconds:000}",
                    ["outputDuration"] = (long)elapsed.TotalMilliseconds, ["outputBytes"] = file is { Exists: true } ? file.Length : 0,
                });
            }
        case "GetRecordDirectory":
            lock (gate) return new(100, null, new JsonObject { ["recordDirectory"] = directory });
        case "SetRecordDirectory":
            if (data?["recordDirectory"] is not JsonValue value || !value.TryGetValue(out string? path) || path == "")
                return new(300, "The request needs a non-empty string `recordDirectory`.");
            lock (gate)
            {
                if (recording is not null) return new(500, "Recording is active");
                directory = path;
            }
            return new(100);
        case "StartRecord":
            return await StartRecordAsync();
        case "StopRecord":
            return await StopRecordAsync();
        default:
            return new(204, $"Your request type `{type}` is not valid.");
    }
}

async Task<Result> StartRecordAsync()
{
    await transition.WaitAsync();
    try
    {
        string folder;
        lock (gate)
        {
            if (recording is not null) return new(500, "Recording is already active");
            folder = directory;
        }
        Directory.CreateDirectory(folder);
        string name = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
        string path = Path.Combine(folder, name + ".mkv");
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, $"{name} ({n}).mkv");
        // No -nostdin: StopRecord asks ffmpeg to finish by writing "q" to its standard input. -re paces
        // the test sources in real time; flushing and 1 s clusters make the file grow as it records.
        var start = new ProcessStartInfo(ffmpegPath) { RedirectStandardInput = true };
        foreach (var argument in new[] { "-y", "-loglevel", "error", "-re", "-f", "lavfi", "-i", "testsrc2=size=640x360:rate=30",
                     "-re", "-f", "lavfi", "-i", "sine=frequency=440:sample_rate=48000", "-c:v", "libx264", "-preset", "ultrafast",
                     "-pix_fmt", "yuv420p", "-c:a", "aac", "-flush_packets", "1", "-cluster_time_limit", "1000", "-f", "matroska", path })
            start.ArgumentList.Add(argument);
        var process = new Process { StartInfo = start, EnableRaisingEvents = true };
        var started = new Recording(process, path);
        process.Exited += (_, _) => _ = EndedAsync(started);
        await BroadcastAsync(true, "OBS_WEBSOCKET_OUTPUT_STARTING", null);
        lock (gate) recording = started;
        try { process.Start(); }
        catch (Exception e)
        {
            lock (gate) recording = null;
            await BroadcastAsync(false, "OBS_WEBSOCKET_OUTPUT_STOPPED", null);
            return new(702, $"Cannot start {ffmpegPath}: {e.Message}");
        }
        // The media begins once ffmpeg has flushed the file header; the duration counts from there.
        while (!process.HasExited && new FileInfo(path) is not { Exists: true, Length: > 0 }) await Task.Delay(10);
        if (process.HasExited) return new(702, $"ffmpeg exited with code {process.ExitCode} before recording began.");
        lock (gate) started.Clock.Start();
        await BroadcastAsync(true, "OBS_WEBSOCKET_OUTPUT_STARTED", path);
        return new(100);
    }
    finally { transition.Release(); }
}

async Task<Result> StopRecordAsync()
{
    await transition.WaitAsync();
    try
    {
        Recording? stopping;
        lock (gate)
        {
            stopping = recording;
            if (stopping is not null) stopping.Stopping = true;
        }
        if (stopping is null) return new(501, "Recording is not active");
        await BroadcastAsync(false, "OBS_WEBSOCKET_OUTPUT_STOPPING", null);
        try { await stopping.Process.StandardInput.WriteAsync("q"); await stopping.Process.StandardInput.FlushAsync(); }
        catch (IOException) { } // ffmpeg already left, for example on the same Ctrl+C
        using (var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
            try { await stopping.Process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { stopping.Process.Kill(); await stopping.Process.WaitForExitAsync(); }
        lock (gate) recording = null;
        await BroadcastAsync(false, "OBS_WEBSOCKET_OUTPUT_STOPPED", stopping.OutputPath);
        return new(100, null, new JsonObject { ["outputPath"] = stopping.OutputPath });
    }
    finally { transition.Release(); }
}

// ffmpeg ended without StopRecord (it failed or was killed): the recording is over.
async Task EndedAsync(Recording ended)
{
    lock (gate)
    {
        if (recording != ended || ended.Stopping) return;
        recording = null;
    }
    Console.Error.WriteLine($"ffmpeg exited with code {ended.Process.ExitCode} while recording {ended.OutputPath}");
    await BroadcastAsync(false, "OBS_WEBSOCKET_OUTPUT_STOPPED", ended.OutputPath);
}

async Task BroadcastAsync(bool active, string state, string? path)
{
    Client[] targets;
    lock (clients) targets = clients.Where(c => c.Identified && (c.Events & OutputsEvents) != 0).ToArray();
    foreach (var client in targets)
        try
        {
            await SendAsync(client, 5, new JsonObject
            {
                ["eventType"] = "RecordStateChanged", ["eventIntent"] = OutputsEvents,
                ["eventData"] = new JsonObject { ["outputActive"] = active, ["outputState"] = state, ["outputPath"] = path },
            });
        }
        catch { } // that client has gone; its own connection task cleans up
}

async Task SendAsync(Client client, int op, JsonObject d)
{
    var bytes = Encoding.UTF8.GetBytes(new JsonObject { ["op"] = op, ["d"] = d }.ToJsonString());
    await client.Sending.WaitAsync();
    try { await client.Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
    finally { client.Sending.Release(); }
}

async Task CloseAsync(Client client, int code, string reason)
{
    await client.Sending.WaitAsync();
    try
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        await client.Socket.CloseAsync((WebSocketCloseStatus)code, reason, timeout.Token);
    }
    catch (OperationCanceledException) { }
    finally { client.Sending.Release(); }
}

// Returns the next whole text message, or null once the client closes.
static async Task<string?> ReceiveAsync(WebSocket socket)
{
    var buffer = new byte[16384];
    using var message = new MemoryStream();
    while (true)
    {
        var part = await socket.ReceiveAsync(buffer, CancellationToken.None);
        if (part.MessageType == WebSocketMessageType.Close) return null;
        message.Write(buffer, 0, part.Count);
        if (part.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
    }
}

static string Hash(string text) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(text)));

sealed record Result(int Code, string? Comment = null, JsonObject? Data = null);

sealed class Recording(Process process, string outputPath)
{
    public Process Process { get; } = process;
    public string OutputPath { get; } = outputPath;
    public Stopwatch Clock { get; } = new();
    public bool Stopping;
}

sealed class Client(WebSocket socket)
{
    public WebSocket Socket { get; } = socket;
    public SemaphoreSlim Sending { get; } = new(1, 1);
    public volatile bool Identified;
    public volatile int Events;
}
