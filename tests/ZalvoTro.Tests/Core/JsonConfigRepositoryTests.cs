/*
 * Checks the JSON store against a real file in a fresh temporary folder. A save followed by a load
 * keeps every value. A missing file loads an empty configuration without creating the file. A
 * damaged file yields defaults and a LoadProblem, and its bytes stay as they were.
 */
using ZalvoTro.Core;
using static ZalvoTro.Tests.Core.Build;

namespace ZalvoTro.Tests.Core;

public sealed class JsonConfigRepositoryTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own GUID-named folder, and
    /// Dispose removes that folder with everything in it.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "zalvotro-tests-" + Guid.NewGuid());
    private string File_ => Path.Combine(_dir, "config.json");

    public void Dispose()
    {
        if (Directory.Exists(_dir)) Directory.Delete(_dir, recursive: true);
    }

    [Fact]
    public void SaveThenLoad_RoundTrips_WithEnumsByName()
    {
        var config = Config(Ep("A", Key(3, KeyMode.TalkListen, TargetKind.Group, "G", gain: 0.5f)), Ep("P", EndpointKind.Player));
        config.Groups.Add(Group("G", ("A", false)));
        config.FixedRoutes.Add(new FixedRoute { SourceId = "P", GroupId = "G", Clip = "c" });
        config.Settings.LatchThresholdMs = 450;
        var repository = new JsonConfigRepository(File_);
        repository.Save(config);

        var text = File.ReadAllText(File_);
        // Enum values are written by name, so the file holds "TalkListen" and "Player" rather than
        // numbers.
        Assert.Contains("\"TalkListen\"", text);
        Assert.Contains("\"Player\"", text);
        var loaded = repository.Load();
        Assert.Null(repository.LoadProblem);
        Assert.Equal(new KeyTarget(TargetKind.Group, "G"), loaded.Endpoints[0].Keys[0].Target);
        // Serializing the loaded object with the repository's own Options must give back the exact
        // file text, which shows that nothing was lost or altered on the way through.
        Assert.Equal(text, System.Text.Json.JsonSerializer.Serialize(loaded, JsonConfigRepository.Options));
    }

    [Fact]
    public void MissingFile_LoadsAnEmptyConfiguration()
    {
        var repository = new JsonConfigRepository(File_);
        var loaded = repository.Load();
        Assert.Empty(loaded.Endpoints);
        Assert.Null(repository.LoadProblem);
        Assert.False(File.Exists(File_));
    }

    [Theory]
    [InlineData("{ \"endpoints\": [ ")]  // cut short
    [InlineData("null")]                  // parses, but holds no configuration
    public void DamagedFile_SetsLoadProblem_LoadsDefaults_AndIsLeftAlone(string damaged)
    {
        Directory.CreateDirectory(_dir);
        File.WriteAllText(File_, damaged);
        var repository = new JsonConfigRepository(File_);

        var loaded = repository.Load();
        Assert.NotNull(repository.LoadProblem);
        Assert.Empty(loaded.Endpoints);
        // A latch threshold of 300 ms, not the 450 saved elsewhere, shows that the result is a
        // default configuration.
        Assert.Equal(300, loaded.Settings.LatchThresholdMs);
        Assert.Equal(damaged, File.ReadAllText(File_));
    }
}
