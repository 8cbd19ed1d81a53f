/*
 * Tests SignalingJson, which maps signaling messages between JSON and records. Incoming JSON is
 * matched to a record such as HelloMessage or KeyMessage by its "type" field. Outgoing records are
 * written with their type name, camelCase property names, and null values left out.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using ZalvoTro.Server.Signaling;

namespace ZalvoTro.Tests.Server.Units;

public sealed class SignalingJsonTests
{
    [Fact]
    public void AClientMessage_ParsesToItsRecord_WithTheTypeAnywhere()
    {
        Assert.Equal(new HelloMessage("stage", "1234"),
            SignalingJson.Deserialize("""{"type":"hello","endpointId":"stage","pin":"1234"}"""));
        // Here "type" comes second, so the parser must not require it as the first property.
        Assert.Equal(new KeyMessage(3, "down", 120),
            SignalingJson.Deserialize("""{"index":3,"action":"down","type":"key","heldMs":120}"""));
    }

    [Fact]
    public void AServerMessage_SerializesWithItsType_CamelCase_WithoutNulls()
    {
        var error = JsonNode.Parse(SignalingJson.Serialize(new ErrorMessage("pin-invalid", "Wrong PIN.", AttemptsLeft: 3)))!.AsObject();
        Assert.Equal("error", (string?)error["type"]);
        Assert.Equal("pin-invalid", (string?)error["code"]);
        Assert.Equal(3, (int?)error["attemptsLeft"]);
        // retryAfterSeconds was not set in the record, so its key is left out rather than written
        // as null.
        Assert.False(error.ContainsKey("retryAfterSeconds"));

        var state = JsonNode.Parse(SignalingJson.Serialize(
            new StateMessage([new KeyStateDescriptor(0, true, false, false, null)], "Director", false, null, true)))!;
        Assert.Equal("state", (string?)state["type"]);
        Assert.True((bool)state["keys"]![0]!["talkActive"]!);
        Assert.Equal("Director", (string?)state["replyTargetName"]);
        Assert.True((bool)state["muted"]!);
    }

    [Theory]
    [InlineData("""{"type":"shout","index":1}""")]
    [InlineData("""{"index":1}""")]
    [InlineData("""{"type":"key",""")]
    public void AnUnknownOrBrokenMessage_IsRefused_WithAnExceptionTheSessionCatches(string json)
    {
        // The cases are an unknown type, a missing type and truncated JSON. Record.Exception
        // returns what was thrown, or null, in which case the assertion message reads "no
        // exception".
        var refused = Record.Exception(() => SignalingJson.Deserialize(json));
        Assert.True(refused is JsonException or NotSupportedException, refused?.GetType().Name ?? "no exception");
    }
}
