/*
 * Runs the whole server through ServerFactory and checks start-up. With a licence in place, the
 * server answers /about and writes start-up logs. Without a licence, it serves nothing. A licence
 * refresh problem shows up in /api/v0/state. The install step writes appsettings.json from an
 * answers file. All tests share the "Server" collection, so xUnit runs them one after another; one
 * of them replaces Console input, which is process-wide.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.DependencyInjection;
using ZalvoTro.Server.Install;
using ZalvoTro.Server.Licensing;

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
        // The start-up log folder is expected under the test's base directory, and one file is
        // enough for Any(); if the folder is missing, EnumerateFiles throws, which also fails the
        // test.
        Assert.True(Directory.EnumerateFiles(Path.Combine(AppContext.BaseDirectory, "logs", "startup")).Any());
    }

    [Fact]
    public async Task WithoutALicence_ItServesNothing()
    {
        // No client ID: the licence check refuses at once; at a console it would ask, and here it is told to close.
        Console.SetIn(new StringReader(""));
        // The console reader was set just before this, so any prompt during start reads end of
        // input at once and the test cannot hang waiting.
        await using var server = new ServerFactory(("ClientId", "")) { License = null };
        // Program ended before serving: the server was never started.
        await Assert.ThrowsAsync<InvalidOperationException>(() => server.Client().GetAsync("/about"));
    }

    [Fact]
    public async Task TheLicenceRefresh_PutsItsProblemInTheLiveState()
    {
        await using var server = new ServerFactory();
        // CheckAsync is called directly rather than waiting for the refresh to run on its own; the
        // test expects the problem text to mention the missing client ID.
        await server.Services.GetRequiredService<LicenseRefresh>().CheckAsync();
        var state = JsonNode.Parse(await server.Client().GetStringAsync("/api/v0/state"))!;
        Assert.Contains("no client ID", (string?)state["licenseProblem"]);
    }

    [Fact]
    public void TheInstallStep_WritesItsSettings_AndAnEmptyResult()
    {
        var folder = Directory.CreateTempSubdirectory("zalvotro-install-").FullName;
        try
        {
            // The program files list must exist in the folder before Run; here it names a single
            // file.
            File.WriteAllText(Path.Combine(folder, InstallCleanup.ProgramFilesList), "ZalvoTro.Server.dll\n");
            var answers = Path.Combine(folder, "answers.txt");
            // Answers are key=value lines; httpPort is written too, but only HttpsPort,
            // ServerPassword and ClientId are checked below.
            File.WriteAllText(answers, "httpPort=8080\nhttpsPort=8443\nserverPassword=secret-password\nclientId=479bb1fc-d673-44d0-9256-43f20cb88220\n");

            // Run is expected to return 0, and the .result file written next to the answers file
            // is expected to be empty.
            Assert.Equal(0, InstallStep.Run(folder, answers));

            Assert.Equal("", File.ReadAllText(answers + ".result"));
            var settings = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "appsettings.json")))!["ZalvoTro"]!;
            Assert.Equal(8443, (int)settings["HttpsPort"]!);
            Assert.Equal("secret-password", (string?)settings["ServerPassword"]);
            Assert.Equal("479bb1fc-d673-44d0-9256-43f20cb88220", (string?)settings["ClientId"]);
        }
        finally { Directory.Delete(folder, true); }
    }
}
