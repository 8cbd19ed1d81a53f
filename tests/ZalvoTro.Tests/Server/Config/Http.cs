/*
 * Client-side helpers shared by the Config tests: JSON request bodies and reads, a PUT that yields
 * only the status code, polling of a GET until a condition holds, and a generated WAV tone for
 * clip uploads.
 */
using System.Text;
using System.Text.Json.Nodes;

namespace ZalvoTro.Tests.Server.ConfigApi;

/// <summary>What the Config tests send and read, as a client does.</summary>
internal static class Http
{
    public static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    public static async Task<JsonNode> GetJson(this HttpClient client, string path) =>
        JsonNode.Parse(await client.GetStringAsync(path))!;

    /// <summary>
    /// Returns the status as a plain int, so tests compare it directly with 204 or 400.
    /// </summary>
    public static async Task<int> Put(this HttpClient client, string path, string json) =>
        (int)(await client.PutAsync(path, Json(json))).StatusCode;

    /// <summary>Asks again until the answer holds, for what the server does in the background.</summary>
    public static async Task<JsonNode> Until(this HttpClient client, string path, Func<JsonNode, bool> holds, int seconds = 10)
    {
        // Each pass fetches, tests, then checks the deadline, so there is always one more try
        // after the time runs out; Assert.Fail throws and ends the loop, and the 50 ms delay only
        // runs between tries.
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
        // Standard PCM header: the RIFF size is 36 plus the data bytes, one channel of 16-bit
        // samples, so two bytes per frame; Wav(44100, 5) gives 220500 frames and 441000 data
        // bytes.
        writer.Write("RIFF"u8); writer.Write(36 + frames * 2); writer.Write("WAVEfmt "u8); writer.Write(16);
        writer.Write((short)1); writer.Write((short)1); writer.Write(rate); writer.Write(rate * 2);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data"u8); writer.Write(frames * 2);
        for (var i = 0; i < frames; i++) writer.Write((short)(8000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        writer.Flush();
        return stream.ToArray();
    }
}
