using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZalvoTro.Server;
using ZalvoTro.Server.Licensing;

namespace ZalvoTro.Tests.Server;

/// <summary>The server tests change process environment variables, so they run one at a time.</summary>
[CollectionDefinition("Server", DisableParallelization = true)]
public sealed class ServerCollection;

/// <summary>
/// The real Program, started behind its licence check: the LicenseRefresh registration is
/// replaced by one whose License is the test's own (unlimited unless the test says otherwise).
/// Program reads its settings from appsettings.json, the environment and the command line, so
/// the test's settings are environment variables while it starts. Every factory has its own
/// data folder for the configuration, presets, tokens and clips.
/// </summary>
public sealed class ServerFactory : WebApplicationFactory<Program>
{
    /// <summary>The header a test sets to be seen as coming from that address.</summary>
    public const string RemoteHeader = "X-Test-Remote";

    private readonly Dictionary<string, string> _settings;

    public ServerFactory() : this([]) { }

    public ServerFactory(params (string Key, string Value)[] settings)
    {
        DataFolder = Directory.CreateTempSubdirectory("zalvotro-test-").FullName;
        // Live.Start writes its config here. Settings passed by the test are applied afterwards
        // and can override this one.
        _settings = new() { ["ConfigPath"] = Path.Combine(DataFolder, "config", "zalvotro-config.json") };
        foreach (var (key, value) in settings) _settings[key] = value;
    }

    public string DataFolder { get; }

    /// <summary>The licence the server runs with; null starts it with no licence replacement at all.</summary>
    public License? License { get; init; } = License.Unlimited;

    public ZalvoTroSystem System => Services.GetRequiredService<ZalvoTroSystem>();

    protected override IHost CreateHost(IHostBuilder builder)
    {
        // Keys become ZalvoTro__-prefixed environment variables with ":" turned into "__", e.g.
        // Media:RtpPortStart → ZalvoTro__Media__RtpPortStart. They are cleared once the host is
        // built so the next factory does not inherit them, which is why the server tests run
        // serially.
        foreach (var (key, value) in _settings) Environment.SetEnvironmentVariable("ZalvoTro__" + key.Replace(":", "__"), value);
        try { return base.CreateHost(builder); }
        finally { foreach (var key in _settings.Keys) Environment.SetEnvironmentVariable("ZalvoTro__" + key.Replace(":", "__"), null); }
    }

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureTestServices(services =>
        {
            // With a null License no registration is added, and Program's own licence refresh
            // runs.
            if (License is { } license)
                services.AddSingleton(provider => new LicenseRefresh(
                    new LicenseCheck(Path.Combine(DataFolder, "license.json"), _ => Task.FromResult(LicenseCheck.Answer.NotReached("test"))),
                    () => new Installation("", "", "", default), TimeSpan.FromDays(1),
                    provider.GetRequiredService<ZalvoTroSystem>(), provider.GetRequiredService<ILogger<LicenseRefresh>>(), license));
            // A startup filter's middleware runs ahead of Program's pipeline, so the address is
            // set before anything reads it.
            services.AddSingleton<IStartupFilter>(new RemoteAddressFilter());
        });
    }

    /// <summary>A client that sends the Config password, if one is given.</summary>
    public HttpClient Client(string? password = null, string? remote = null)
    {
        var client = CreateClient();
        if (password is not null) client.DefaultRequestHeaders.Add("x-config-key", password);
        if (remote is not null) client.DefaultRequestHeaders.Add(RemoteHeader, remote);
        return client;
    }

    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        // Files still held open make the delete fail; the folder is then left behind.
        try { Directory.Delete(DataFolder, true); } catch (IOException) { }
    }

    /// <summary>TestServer has no remote address: the test's header gives one.</summary>
    private sealed class RemoteAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use(async (context, following) =>
            {
                // A missing or unparsable header leaves the remote address as TestServer set it.
                if (IPAddress.TryParse(context.Request.Headers[RemoteHeader].ToString(), out var address))
                    context.Connection.RemoteIpAddress = address;
                await following();
            });
            next(app);
        };
    }
}
