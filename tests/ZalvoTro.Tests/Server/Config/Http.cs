using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc.Testing;

namespace ZalvoTro.Tests.Server.ConfigApi;

/// <summary>What the Config tests send and read, as a client does.</summary>
internal static class Http
{
    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    public static async Task<JsonNode> GetJson(this HttpClient client, string path) =>
        JsonNode.Parse(await client.GetStringAsync(path))!;

    public static async Task<int> Put(this HttpClient client, string path, string json) =>
        (int)(await client.PutAsync(path, Json(json))).StatusCode;

    /// <summary>Asks again until the answer holds, for what the server does in the background.</summary>
    public static async Task<JsonNode> Until(this HttpClient client, string path, Func<JsonNode, bool> holds, int seconds = 10)
    {
        for (var end = DateTime.UtcNow.AddSeconds(seconds); ; await Task.Delay(50))
        {
            var answer = await client.GetJson(path);
            if (holds(answer)) return answer;
            if (DateTime.UtcNow > end) Assert.Fail($"{path} never got there: {answer.ToJsonString()}");
        }
    }

    /// <summary>A mono 16-bit WAV file of a 440 Hz tone.</summary>
    public static byte[] Wav(int rate, double seconds)
    {
        var frames = (int)(rate * seconds);
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write("RIFF"u8); writer.Write(36 + frames * 2); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(frames * 2);
        for (var i = 0; i < frames; i++) writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        writer.Flush();
        return stream.ToArray();
    }
}

/// <summary>A role's panel on the signaling WebSocket: hello, then key presses.</summary>
internal sealed class Panel : IAsyncDisposable
{
    private readonly WebSocket _socket;

    private Panel(WebSocket socket) => _socket = socket;

    public static async Task<Panel> Connect(WebApplicationFactory<Program> server, string role)
    {
        var socket = await server.Server.CreateWebSocketClient().ConnectAsync(new Uri("ws://localhost/signal"), CancellationToken.None);
        var panel = new Panel(socket);
        await panel.Send($$"""{"type":"hello","endpointId":"{{role}}"}""");
        // The welcome, or whatever the server refuses the hello with; states may come first.
        var buffer = new byte[65536];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, timeout.Token);
            var message = Encoding.UTF8.GetString(buffer, 0, received.Count);
            Assert.DoesNotContain("\"error\"", message);
            if (message.Contains("\"welcome\"")) return panel;
        }
    }

    public Task Key(int index, string action) => Send($$"""{"type":"key","index":{{index}},"action":"{{action}}"}""");

    private Task Send(string json) =>
        _socket.SendAsync(Encoding.UTF8.GetBytes(json), WebSocketMessageType.Text, true, CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try { await _socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException) { }
        _socket.Dispose();
    }
}
