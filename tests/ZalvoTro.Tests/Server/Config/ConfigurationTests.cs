/*
 * Drives the config REST API end to end through a test server. It covers endpoints being created,
 * renamed, copied onto, pinned and deleted, then groups, settings, fixed routes and presets, then
 * releasing talk by kill-all or by a single crosspoint. Each step checks the status code, then
 * reads /api/v0/server or /api/v0/state to confirm what was stored. Put returns the status as a
 * number, and Endpoint and Crosspoint pick one endpoint or one open crosspoint out of those views.
 */
using System.Net;
using System.Text.Json.Nodes;

using ZalvoTro.Tests.Server.Live;

namespace ZalvoTro.Tests.Server.ConfigApi;

[Collection("Server")]
public sealed class ConfigurationTests
{
    private static JsonNode Endpoint(JsonNode view, string id) =>
        view["endpoints"]!.AsArray().Single(e => (string?)e!["id"] == id)!;

    private static bool Crosspoint(JsonNode state, string source, string listener) =>
        state["crosspoints"]!.AsArray().Any(c => (string?)c!["sourceId"] == source && (string?)c["listenerId"] == listener);

    [Fact]
    public async Task Endpoints_AreCreated_GivenKeys_CopiedFrom_Renamed_GivenAPin_AndDeleted()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        Assert.Equal(204, await client.Put("/api/v0/endpoints/a", """{"name":"A","kind":"Role"}"""));
        Assert.Equal(204, await client.Put("/api/v0/endpoints/b", """{"name":"B","kind":"Role","profile":"Speakerphone"}"""));
        Assert.Equal(204, await client.Put("/api/v0/endpoints/news", """{"name":"News","kind":"Feed"}"""));
        var createOnly = new HttpRequestMessage(HttpMethod.Put, "/api/v0/endpoints/a") { Content = Http.Json("""{"name":"A2","kind":"Role"}""") };
        createOnly.Headers.TryAddWithoutValidation("If-None-Match", "*");
        // If-None-Match: * asks for creation only, so a PUT on an id that already exists is
        // refused with 409.
        Assert.Equal(HttpStatusCode.Conflict, (await client.SendAsync(createOnly)).StatusCode);
        // An unknown kind is rejected with 400.
        Assert.Equal(400, await client.Put("/api/v0/endpoints/c", """{"name":"C","kind":"Robot"}"""));

        Assert.Equal(204, await client.Put("/api/v0/endpoints/a/keys", """[{"index":0,"mode":"Talk","target":{"kind":"Endpoint","id":"b"}}]"""));
        Assert.Equal(404, await client.Put("/api/v0/endpoints/nobody/keys", "[]"));
        // A copied key that targeted the copy points back at the original.
        var copied = JsonNode.Parse(await (await client.PutAsync("/api/v0/endpoints/b/copy-keys-from/a", null)).Content.ReadAsStringAsync())!;
        Assert.Equal("a", (string?)copied[0]!["target"]!["id"]);
        Assert.Equal(404, (int)(await client.PutAsync("/api/v0/endpoints/b/copy-keys-from/nobody", null)).StatusCode);

        // Renaming changes the id from b to c, and renaming onto an id already in use, news, is a
        // 409.
        Assert.Equal(204, await client.Put("/api/v0/endpoints/b/name", """{"newId":"c"}"""));
        Assert.Equal(409, await client.Put("/api/v0/endpoints/c/name", """{"newId":"news"}"""));
        Assert.Equal(204, await client.Put("/api/v0/server/roles/a/pin", """{"pin":"1234"}"""));
        // A two-digit pin is rejected, and an unknown role gets 404.
        Assert.Equal(400, await client.Put("/api/v0/server/roles/a/pin", """{"pin":"12"}"""));
        Assert.Equal(404, await client.Put("/api/v0/server/roles/nobody/pin", """{"pin":"1234"}"""));
        var view = await client.GetJson("/api/v0/server");
        // The list reads a, c, news. c kept b's Speakerphone profile, and a's key that aimed at b
        // now aims at c, so the rename updated references to b.
        Assert.Equal(["a", "c", "news"], view["endpoints"]!.AsArray().Select(e => (string?)e!["id"]));
        Assert.Equal("Speakerphone", (string?)Endpoint(view, "c")["profile"]);
        Assert.Equal("c", (string?)Endpoint(view, "a")["keys"]![0]!["target"]!["id"]);
        Assert.True((bool)Endpoint(view, "a")["hasPin"]!);
        // The view reports whether a pin is set but does not include pinHash.
        Assert.Null(Endpoint(view, "a")["pinHash"]);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v0/endpoints/c")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/v0/endpoints/c")).StatusCode);
        // Deleting twice gives 204 and then 404. a's only key aimed at c, so deleting c leaves a
        // with no keys.
        Assert.Empty(Endpoint(await client.GetJson("/api/v0/server"), "a")["keys"]!.AsArray());
    }

    [Fact]
    public async Task Groups_Settings_AndFixedRoutes_AreSaved()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        Assert.Equal(204, await client.Put("/api/v0/endpoints/a", """{"name":"A","kind":"Role"}"""));
        Assert.Equal(204, await client.Put("/api/v0/endpoints/b", """{"name":"B","kind":"Role"}"""));

        Assert.Equal(204, await client.Put("/api/v0/groups/crew", """{"name":"Crew","members":[{"endpointId":"a"},{"endpointId":"b","listensByDefault":false}]}"""));
        // A group naming an unknown endpoint, settings with a wrong value type and a fixed route
        // from an unknown source are each rejected with 400.
        Assert.Equal(400, await client.Put("/api/v0/groups/bad", """{"name":"Bad","members":[{"endpointId":"nobody"}]}"""));
        Assert.Equal(204, await client.Put("/api/v0/settings", """{"latchThresholdMs":450,"callSeconds":20}"""));
        Assert.Equal(400, await client.Put("/api/v0/settings", """{"latchThresholdMs":"slow"}"""));
        Assert.Equal(204, await client.Put("/api/v0/routes/fixed", """[{"sourceId":"a","listenerId":"b","gain":0.5}]"""));
        Assert.Equal(400, await client.Put("/api/v0/routes/fixed", """[{"sourceId":"nobody","listenerId":"b"}]"""));

        var view = await client.GetJson("/api/v0/server");
        var crew = view["groups"]!.AsArray().Single()!;
        Assert.Equal(["a", "b"], crew["members"]!.AsArray().Select(m => (string?)m!["endpointId"]));
        // Members keep their order, and b's listensByDefault of false was stored, while a left it
        // out.
        Assert.False((bool)crew["members"]![1]!["listensByDefault"]!);
        Assert.Equal(450, (int)view["settings"]!["latchThresholdMs"]!);
        Assert.Equal(20, (int)view["settings"]!["callSeconds"]!);
        // The a → b crosspoint is open with no key pressed, so it comes from the fixed route.
        Assert.True(Crosspoint(await client.GetJson("/api/v0/state"), "a", "b"));

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v0/groups/crew")).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/v0/groups/crew")).StatusCode);
        Assert.Empty((await client.GetJson("/api/v0/server"))["groups"]!.AsArray());
    }

    [Fact]
    public async Task Presets_AreListed_Saved_Loaded_AndDeleted()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        Assert.Equal(204, await client.Put("/api/v0/endpoints/a", """{"name":"A","kind":"Role"}"""));
        // The preset name goes in the query string, where %20 is the space in "Show 1". The
        // configuration is saved while it still contains a, and a is deleted afterwards.
        Assert.Equal(204, (int)(await client.PutAsync("/api/v0/presets/current?name=Show%201", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v0/endpoints/a")).StatusCode);
        Assert.Equal("Show 1", (string?)(await client.GetJson("/api/v0/presets"))[0]!["name"]);

        Assert.Equal(204, (int)(await client.PutAsync("/api/v0/presets/load?name=Show%201", null)).StatusCode);
        // Loading restores a, which was deleted after the save, together with its name A; an
        // unknown preset name is a 404.
        Assert.Equal("A", (string?)Endpoint(await client.GetJson("/api/v0/server"), "a")["name"]);
        Assert.Equal(404, (int)(await client.PutAsync("/api/v0/presets/load?name=Other", null)).StatusCode);

        Assert.Equal(HttpStatusCode.NoContent, (await client.DeleteAsync("/api/v0/presets?name=Show%201")).StatusCode);
        Assert.Empty((await client.GetJson("/api/v0/presets")).AsArray());
        // Deleting the preset empties the list, and a second delete finds nothing.
        Assert.Equal(HttpStatusCode.NotFound, (await client.DeleteAsync("/api/v0/presets?name=Show%201")).StatusCode);
    }

    [Fact]
    public async Task KillAll_AndOneCrosspoint_ReleaseATalk_AndTheEventLogTellsIt()
    {
        await using var server = new ServerFactory();
        var client = server.Client();
        Assert.Equal(204, await client.Put("/api/v0/endpoints/b", """{"name":"B","kind":"Role"}"""));
        Assert.Equal(204, await client.Put("/api/v0/endpoints/a", """{"name":"A","kind":"Role","keys":[{"index":0,"mode":"Talk","target":{"kind":"Endpoint","id":"b"}}]}"""));
        // The panel sends key messages as endpoint a.
        await using var panel = (await Signal.Hello(server, "a")).Signal;

        // A key held down talks until it is let go, or killed.
        async Task Talk()
        {
            // A down with no up keeps key 0 held. The client then polls /api/v0/state for the a →
            // b crosspoint, so each kill starts only once routing shows the talk.
            await panel.Send(new { type = "key", index = 0, action = "down" });
            await client.Until("/api/v0/state", state => Crosspoint(state, "a", "b"));
        }

        await Talk();
        var killed = JsonNode.Parse(await (await client.PostAsync("/api/v0/talk/kill-all", null)).Content.ReadAsStringAsync())!;
        Assert.Equal(1, (int)killed["killed"]!);
        Assert.False(Crosspoint(await client.GetJson("/api/v0/state"), "a", "b"));

        await Talk();
        // The last two path segments name source a and listener b. The reply lists the key that
        // held the crosspoint as "A's key 1": the endpoint's name, with key index 0 counted from
        // 1.
        var kill = await client.PostAsync("/api/v0/roles/a/kill/a/b", null);
        Assert.Equal(HttpStatusCode.OK, kill.StatusCode);
        Assert.Equal("A's key 1", (string?)JsonNode.Parse(await kill.Content.ReadAsStringAsync())!["deadLegs"]![0]);
        Assert.False(Crosspoint(await client.GetJson("/api/v0/state"), "a", "b"));
        // Nothing is open any more, so a second kill is a 409, and an unknown source is a 404.
        Assert.Equal(HttpStatusCode.Conflict, (await client.PostAsync("/api/v0/roles/a/kill/a/b", null)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await client.PostAsync("/api/v0/roles/a/kill/nobody/b", null)).StatusCode);

        // Filtering the event log with q=Config finds both releases, each credited to Config.
        var events = (await client.GetJson("/api/v0/events?q=Config")).AsArray().Select(e => (string?)e!["text"]).ToList();
        Assert.Contains("All talk released by Config (1 key(s))", events);
        Assert.Contains("A → B closed by Config: A's key 1", events);
    }
}
