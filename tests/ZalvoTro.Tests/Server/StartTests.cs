using System.Net;
using System.Text.Json.Nodes;

namespace ZalvoTro.Tests.Server;

[Collection("Server")]
public sealed class StartTests
{
    [Fact]
    public async Task TheServerStartsBehindTheLicenceCheck_AndAnswersAbout()
    {
        await using var server = new ServerFactory();
        var about = JsonNode.Parse(await server.Client().GetStringAsync("/about"))!;
        Assert.Equal("ZalvoTro", (string?)about["product"]);
    }
}
