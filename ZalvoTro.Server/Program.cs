using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Channels;
using Microsoft.AspNetCore.Routing;
using ZalvoTro.Core;
using ZalvoTro.Media;
using ZalvoTro.Server;
using ZalvoTro.Server.Acceptance;
using ZalvoTro.Media.SoundCards;
using ZalvoTro.Server.Control;
using ZalvoTro.Server.Install;
using ZalvoTro.Server.Licensing;
using ZalvoTro.Server.Players;
using ZalvoTro.Server.Signaling;
using ZalvoTro.Server.Wires;

args = ServerRestart.WaitForPrevious(args);
if (Array.IndexOf(args, InstallStep.Argument) is var step and >= 0)
    return InstallStep.Run(AppContext.BaseDirectory, args.ElementAtOrDefault(step + 1) ?? "");
var settingsPath = Path.Combine(ZalvoTroServerOptions.FolderHere, "appsettings.json");
var options = ZalvoTroServerOptions.From(new ConfigurationBuilder()
    .AddJsonFile(settingsPath, optional: true).AddEnvironmentVariables().AddCommandLine(args).Build());
var configFolder = Path.GetDirectoryName(Path.Combine(ZalvoTroServerOptions.FolderHere, options.ConfigPath))!;
// Everything under an installation lives in its folder, not next to wherever
// it happens to be started from.
var logFolder = Path.Combine(ZalvoTroServerOptions.FolderHere, "logs");
if (options.ManageCertificate)
    ServerCertificate.Ensure(Path.Combine(ZalvoTroServerOptions.FolderHere, options.CertificatePath), options.CertificatePassword,
        ServerCertificate.CurrentNames(options.CertificateNames), DateTimeOffset.Now);
// --certificate overrides the configured file (integration tests need one per
// instance).
var certPath = args.SkipWhile(a => a != "--certificate").Skip(1).FirstOrDefault()
    ?? (options.CertificatePath is null ? null : ResolvePath(options.CertificatePath, ZalvoTroServerOptions.FolderHere));
// One PKI for every server (CA, server cert, ca chain); no cert chosen keeps
// the own-certificate-per-instance behavior.
var publicCertificate = certPath is null && options.PublicCert
    ? new PublicCertificate(ZalvoTroServerOptions.FolderHere, ResolvePath(options.PublicCertDirectory, AppContext.BaseDirectory))
    : null;
// A full server cert's name is the public host; fallbacks and CA certs have no
// DNS names, so those keep the address shown on Config's Server page.
var publicHostName = !string.IsNullOrWhiteSpace(options.PublicHostName)
    ? Uri.TryCreate(options.PublicHostName, UriKind.Absolute, out var pu) ? pu.Host : options.PublicHostName.Trim()
    : publicCertificate is null
        ? null
        : publicCertificate.IsFullServerCertificate() ? PublicAddress.ConfiguredHostName(options.PublicAddress) : null;

ZalvoTro.Media.Media.Init();
var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = Path.Combine(AppContext.BaseDirectory, "web")
});
builder.Logging.ClearProviders();
builder.Services.AddLogging(l => l.AddSimpleConsole().AddProvider(new FileLoggerProvider(logFolder)));

var aboutInfo = AboutInfo.Read(ZalvoTroServerOptions.FolderHere);

builder.WebHost.ConfigureKestrel(kestrel =>
{
    kestrel.ListenAnyIP(options.HttpPort);
    kestrel.ListenAnyIP(options.HttpsPort, listen =>
    {
        if (certPath is null && publicCertificate is null)
            listen.UseHttps();
        else
        {
            // With a certificate configured: the public server certificate for a
            // request to the public host name, otherwise the own one, and the
            // public one when there is no own certificate.
            var ownCertificate = certPath is null
                ? null
                : System.Security.Cryptography.X509Certificates.X509CertificateLoader.LoadPkcs12FromFile(
                    certPath, options.CertificatePassword);
            listen.UseHttps(https => https.ServerCertificateSelector = (_, serverName) =>
                (publicCertificate is not null && string.Equals(serverName, publicHostName, StringComparison.OrdinalIgnoreCase)
                    ? publicCertificate.Get(DateTime.Now) : null)
                ?? ownCertificate
                ?? publicCertificate?.Get(DateTime.Now));
        }
    });
});
builder.Services.AddSingleton<ZalvoTro.Core.IConfigRepository>(_ =>
    new JsonConfigRepository(Path.Combine(ZalvoTroServerOptions.FolderHere, options.ConfigPath)));
// Presets live beside the configuration (so they never travel with it).
builder.Services.AddSingleton<IPresetStore>(_ => new JsonPresetStore(Path.Combine(configFolder, "presets")));
builder.Services.AddSingleton<EventLog>(_ => new EventLog(logFolder, 5000));
builder.Services.AddSingleton(_ => new ApiTokenStore(Path.Combine(configFolder, "api-tokens.json")));
builder.Services.AddSingleton<MixerEngine>();
builder.Services.AddSingleton<ZalvoTroSystem>();
builder.Services.AddSingleton(options);
builder.Services.AddSingleton(options.Media);
builder.Services.AddSingleton(aboutInfo);

// License checking (offline forever validly signed license; a license server,
// if ZalvoTro:LicenseUrl is set, can say no while the server is running).
builder.Services.AddSingleton(services => new LicenseRefresh(
    new LicenseCheck(Path.Combine(ZalvoTroServerOptions.FolderHere, "license.json"),
        installation => LicenseCheck.FetchAsync(options.LicenseUrl, installation,
            LicenseStartup.FetchTimeout),
        // The license server's key. It is not a secret: keys verify, they
        // cannot issue.
        """
        -----BEGIN PUBLIC KEY-----
        MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEkS5ti9FAgeFV+9/o6V/qM9bBfaHp
        oDIWkHMrB1Nw38pH+Zpso4SRErCKVhTYeVDrtAJVuHH/2nBpohiR8TZ4Pw==
        -----END PUBLIC KEY-----
        """),
    () => LicenseStartup.This(options, aboutInfo),
    TimeSpan.FromMinutes(Math.Clamp(options.LicenseCheckMinutes, 1, 1440)),
    services.GetRequiredService<ZalvoTroSystem>(),
    services.GetRequiredService<ILogger<LicenseRefresh>>(),
    LicenseStartup.Run(options, ZalvoTroServerOptions.FolderHere, settingsPath, required: true, aboutInfo,
        services.GetRequiredService<ILogger<LicenseRefresh>>())));
builder.Services.AddSingleton(services => services.GetRequiredService<LicenseRefresh>().License!);
if (!string.IsNullOrWhiteSpace(options.LicenseUrl))
    builder.Services.AddHostedService(services => services.GetRequiredService<LicenseRefresh>());
builder.Services.AddHostedService<OscControlService>();

// System.Text.Json converts enums by number: names instead, and camelCase.
builder.Services.ConfigureHttpJsonOptions(json =>
{
    json.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
    json.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
});
// Validated first: a request whose JSON does not fit the type is answered
// as 400, not executed with empty values.
builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);

// Automatic updates: checked in the background, the state shown on Config.
builder.Services.AddSingleton<UpdateCheck>();
builder.Services.AddHostedService(services => services.GetRequiredService<UpdateCheck>());

var app = builder.Build();
// Every startup formats its own E2E report (away from the updates folder, so
// the updater never copies it).
Readiness.WriteStartupReport(Path.Combine(logFolder, "startup"), systemReady: true);

var caPublicPath = publicCertificate?.CaPublicPath()
    ?? (certPath is null ? null : Path.Combine(Path.GetDirectoryName(certPath)!, ServerCertificate.CaPublicFileName));
var about = aboutInfo.ToJson();
var license = app.Services.GetRequiredService<LicenseRefresh>().License;
if (license is null)
    return 1;
var system = app.Services.GetRequiredService<ZalvoTroSystem>();
(system.MaxEndpoints, system.InternetLicensed, system.PlayersLicensed, system.LicenseGraceUntil)
    = (license.Endpoints, license.Internet, license.Player, license.GraceUntil);
var configThrottle = new FailedLoginThrottle();
var mixer = app.Services.GetRequiredService<MixerEngine>();
mixer.Start();
var wires = options.Media.SoundCards
    ? new WireHost(new AudioDeviceHub(OperatingSystem.IsWindows() ? new WasapiAudioBackend(app.Logger) : new SimulatedAudioBackend(), app.Logger),
        system, app.Logger)
    : null;
if (wires is not null)
    system.UseWires(wires, wires.Diagnostics);
system.UseClips(new ClipStore(Path.Combine(configFolder, "clips")));
using var stopSignal = StopSignal.Listen(AppContext.BaseDirectory, () =>
{
    app.Logger.LogInformation("Stopping: the updater asked for it.");
    app.Lifetime.StopApplication();
});
var publicAddress = new PublicAddress(options.PublicAddress);
var firewall = $"TCP {options.HttpPort}, {options.HttpsPort}; UDP {options.Media.RtpPortStart}-{options.Media.RtpPortEnd}"
    + (options.OscPort > 0 ? $", {options.OscPort}" : "");
var serverControl = new ServerControl(options, settingsPath, args, ZalvoTroServerOptions.FolderHere, certPath!,
    publicCertificate, publicAddress, app.Services.GetRequiredService<UpdateCheck>(), firewall, license);
var acceptance = new AcceptanceTest(mixer, system, Path.Combine(logFolder, "acceptance"), aboutInfo.Version, app.Logger);
var apiTokens = new ApiTokenStore(Path.Combine(configFolder, "api-tokens.json"));
var tokenThrottle = new FailedLoginThrottle();

app.Use(async (context, next) =>
{
    if (StartPage.Applies(context.Request.IsHttps,
        context.Request.Host.Host, context.Request.Path.Value ?? "/"))
    {
        context.Response.ContentType = "text/html; charset=utf-8";
        context.Response.Headers.CacheControl = "no-cache";
        await context.Response.SendFileAsync(app.Environment.WebRootFileProvider.GetFileInfo("start/index.html"));
        return;
    }
    await next();
});
app.UseWebSockets();
// Fonts never change; everything else is revalidated.
app.UseStaticFiles(new StaticFileOptions
{
    OnPrepareResponse = context =>
        context.Context.Response.Headers.CacheControl =
            context.File.Name.EndsWith(".woff2", StringComparison.OrdinalIgnoreCase)
                ? "public, max-age=31536000, immutable"
                : "no-cache"
});
app.Use(async (context, next) =>
{
    try { await next(); }
    catch (BadHttpRequestException error) when (!context.Response.HasStarted)
    {
        context.Response.StatusCode = error.StatusCode;
        await context.Response.WriteAsJsonAsync(new { error = error.Message });
    }
});

// The CA certificate itself (DER), straight from public-certificate:
// https://host/ca.crt.
app.MapGet("/ca.crt", (HttpContext context) =>
{
    if (caPublicPath is null || !File.Exists(caPublicPath))
        return Results.NotFound();
    context.Response.Headers.ContentDisposition =
        "inline; filename=\"ZalvoTro-CA.crt\"";
    return Results.Bytes(File.ReadAllBytes(caPublicPath), "application/x-x509-ca-cert");
});
app.MapGet("/about", () => Results.Json(about));
// Outside clients and apps read the public config: no password, 403 unless
// internet use is licensed (LAN clients always pass).
IResult? PublicDenied(HttpContext context)
{
    if (license.Internet || !NetworkOrigin.IsFromInternet(context, null))
        return null;
    return Results.Json(
        new { error = "The license of this installation does not include internet use: ZalvoTro can only be used on the local network." },
        statusCode: 403);
}

app.MapGet("/public", (HttpContext context) =>
    PublicDenied(context) ?? Results.Json(system.GetPublicEndpoints()));
app.MapGet("/public-feeds", (HttpContext context) =>
    PublicDenied(context) ?? Results.Json(system.GetPublicFeeds()));

// Config from the internet needs a strong password, and wrong passwords from
// one address lock that address out for a while.
bool Authorized(HttpContext context, bool allowQuery = false)
{
    if (!string.IsNullOrEmpty(options.ServerPassword)
        && !PasswordMatches(context.Request.Headers["x-config-key"].ToString())
        && !(allowQuery && PasswordMatches(context.Request.Query["key"].ToString())))
        return false;
    return true;
}

bool PasswordMatches(string presented) => presented.Length > 0
    && CryptographicOperations.FixedTimeEquals(
        System.Text.Encoding.UTF8.GetBytes(presented),
        System.Text.Encoding.UTF8.GetBytes(options.ServerPassword!));

IResult? ConfigDenied(HttpContext context, bool allowQuery = false)
{
    if (!NetworkOrigin.IsFromInternet(context, publicHostName))
        return Authorized(context, allowQuery) ? null : WrongPassword();

    var ip = context.Connection.RemoteIpAddress ?? System.Net.IPAddress.None;
    if (!options.IsStrongServerPassword)
        return Results.Json(new { error =
            "Config is only available from the internet with a strong password (at least 12 characters; change it on the LAN on Config's Server page)." }, statusCode: 403);
    if (configThrottle.IsLocked(ip, DateTime.UtcNow))
        return Results.Json(new { error =
            "Too many wrong passwords from this address; try again in 15 minutes." }, statusCode: 429);
    if (Authorized(context, allowQuery)) { configThrottle.Succeed(ip); return null; }
    configThrottle.Fail(ip, DateTime.UtcNow);
    return WrongPassword();
}

static IResult WrongPassword() =>
    Results.Json(new { error = "The Config password is missing or wrong." }, statusCode: 401);

// No error is 204; an error is its message with its status.
static IResult ToResult(ApiError? error) =>
    error is null
        ? Results.NoContent()
        : Results.Json(new { error = error.Message }, statusCode: error.Status);

// A request with If-None-Match: * forces the change.
static bool ForceRequested(HttpContext context) =>
    context.Request.Headers.IfNoneMatch.ToString().Trim() == "*";

// A bare /role redirects to the role app's folder.
app.MapGet("/role", () => Results.Redirect("/role/", permanent: false));

// Any other request under /api/ is answered as JSON, every time, rather
// than falling through to a file. A client that asked for a path wrongly
// should hear about it, not be served HTML as though it had worked.
app.Map("/api/{**rest}", (string rest) => ToResult(ApiError.NotFound("No such API path: /api/" + rest)));

// The sounds the released versions of ZalvoTro shipped with.
app.MapGet("/ringtones/{name}.wav", (string name) =>
{
    var wav = ZalvoTro.Media.ReleaseTones.Wav(name);
    return wav is null ? Results.NotFound() : Results.File(wav, "audio/wav");
});

// Everything under the config API needs the Config password.
var api = app.MapGroup("/api/v0").AddEndpointFilter(async (context, next) =>
    ConfigDenied(context.HttpContext) ?? await next(context));

api.MapGet("/events", (long? after, string? q, int? limit) =>
    Results.Json(system.Events.Query(after ?? 0, q, Math.Clamp(limit ?? 500, 1, 5000))));

api.MapGet("/server", () => Results.Json(system.GetServerView()));
api.MapPut("/server/roles/{id}/pin", (string id, PinRequest request) =>
    ToResult(system.SetPin(id, request.Pin)));

api.MapGet("/mixer/offline", () => Results.Json(mixer.GetDiagnostics()));

// Audio clips: add copies an uploaded file (up to 300 MB) through a temporary
// file, and a clip's bytes come back as WAV.
api.MapPost("/roles/{id}/clips/{name}", async (string id, string name, HttpContext context) =>
{
    var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
    if (limit is not null && !limit.IsReadOnly)
        limit.MaxRequestBodySize = 300_000_000L;
    var fileName = Path.GetFileName(name ?? "");
    if (fileName.Length == 0)
        return Results.Json(new { error = "The upload needs its file name." }, statusCode: 400);
    var upload = Path.Combine(Path.GetTempPath(),
        $"zalvotro-upload-{Guid.NewGuid():N}{Path.GetExtension(fileName)}");
    try
    {
        await using (var file = File.Create(upload))
            await context.Request.Body.CopyToAsync(file, context.RequestAborted);
        var (clip, error) = system.AddClip(id, upload, fileName);
        return error is not null ? ToResult(error) : Results.Json(clip!);
    }
    finally
    {
        File.Delete(upload);
    }
});
api.MapGet("/roles/{id}/clips/{clip}", (string id, string clip) =>
    system.ClipPath(id, clip) is { } path
        ? Results.File(path, "audio/wav")
        : Results.NotFound());

// The sound cards on this host, as the mixer knows them.
api.MapGet("/system/devices", () => Results.Json(new
{
    devices = (wires?.ListDevices() ?? Array.Empty<ZalvoTro.Media.SoundCards.AudioDeviceInfo>())
        .Select(d => new
        {
            id = d.Id,
            name = d.Name,
            direction = d.Direction == ZalvoTro.Media.SoundCards.AudioDirection.Input ? "input" : "output",
            channels = d.Channels,
            sampleRate = d.SampleRate
        }),
    problem = wires is null ? "Sound cards are off on this server (ZalvoTro:Media:SoundCards)." : wires.Problem
}));

// Automatic updates: their state for Config's Server page.
api.MapGet("/system/update", () =>
    Results.Json(app.Services.GetRequiredService<UpdateCheck>().State()));

// The server's own settings, for Config's Server page.
api.MapGet("/server/system", () => Results.Json(serverControl.State()));
api.MapPut("/server/system", (ServerSettings settings) =>
    serverControl.Save(settings) is { } error
        ? Results.Json(new { error }, statusCode: 400)
        : Results.Json(new { restartNeeded = serverControl.RestartNeeded() }));

// The Config password.
api.MapPost("/server/password", (PasswordRequest request) =>
    serverControl.SetPassword(request.Password ?? "") is { } error
        ? Results.Json(new { error }, statusCode: 400)
        : Results.NoContent());
// Bring a PKI backup back: in base64, under the certificate's password; the
// web process keeps the certificate it loaded at start, so "restart" follows.
api.MapPost("/server/ca/import", (CaImportRequest request) =>
{
    byte[] bytes;
    try { bytes = Convert.FromBase64String(request.Pfx ?? ""); }
    catch (FormatException)
    {
        return Results.Json(new { error = "The file did not arrive (not base64)." }, statusCode: 400);
    }
    return serverControl.ImportCa(bytes, request.Password ?? "") is { } error
        ? Results.Json(new { error }, statusCode: 400)
        : Results.Json(new { restartNeeded = serverControl.RestartNeeded() });
});
api.MapPost("/server/restart", () =>
{
    // Answered first, then the process leaves.
    Task.Delay(300).ContinueWith(_ => ServerRestart.Start(args, app.Lifetime));
    return Results.Accepted();
});

api.MapGet("/state", () => Results.Json(system.GetLiveState()));
api.MapPost("/roles/{id}/kill/{sourceId}/{listenerId}", (string sourceId, string listenerId) =>
{
    var (error, deadLegs, sourceRuntimeId) = system.KillCrosspoint(sourceId, listenerId, "Config");
    return error is null
        ? Results.Json(new { deadLegs, sourceRuntimeId })
        : Results.Json(new { error }, statusCode: error == "Unknown role." ? 404 : 409);
});
api.MapPut("/endpoints/{id}", (string id, EndpointConfig endpoint, HttpContext context) =>
{
    endpoint.Id = id;
    return ToResult(system.UpsertEndpoint(endpoint, ForceRequested(context)));
});
api.MapDelete("/endpoints/{id}", (string id) => ToResult(system.DeleteEndpoint(id)));
api.MapPut("/endpoints/{id}/name", (string id, RenameRequest request) =>
    ToResult(system.RenameEndpoint(id, request.NewId?.Trim() ?? "")));
api.MapPut("/endpoints/{id}/keys", (string id, List<KeyConfig> keys) =>
    ToResult(system.SetKeys(id, keys)));
// All functions from a source to this one (matching the numbers).
api.MapPut("/endpoints/{id}/copy-keys-from/{from}", (string id, string from) =>
{
    var (keys, error) = system.CopyKeys(from, id);
    return keys is null ? ToResult(error) : Results.Json(keys);
});
api.MapPut("/groups/{id}", (string id, GroupConfig group, HttpContext context) =>
{
    group.Id = id;
    return ToResult(system.UpsertGroup(group, ForceRequested(context)));
});
api.MapDelete("/groups/{id}", (string id) => ToResult(system.DeleteGroup(id)));
api.MapPut("/settings", (SystemSettings settings) => ToResult(system.UpdateSettings(settings)));
api.MapGet("/presets", () => Results.Json(system.ListPresets()));
api.MapPut("/presets/current", (string name) => ToResult(system.SavePreset(name)));
api.MapPut("/presets/load", (string name) => ToResult(system.LoadPreset(name)));
api.MapDelete("/presets", (string name) => ToResult(system.DeletePreset(name)));
api.MapPut("/routes/fixed", (List<FixedRoute> routes) => ToResult(system.SetFixedRoutes(routes)));
api.MapPost("/talk/kill-all", () => Results.Json(new { killed = system.KillAllTalk("Config") }));
// The echo test: a browser's offer in, the echo's address out.
api.MapPost("/test/echo/start", async (EchoRequest request) =>
{
    var (url, error) = await acceptance.StartEchoAsync(request.Sdp);
    return url is not null ? Results.Json(new { url }) : ToResult(error);
});
api.MapDelete("/test/echo", () => { acceptance.StopEcho(); return Results.NoContent(); });
// The acceptance test: its state, start and stop, and its reports.
api.MapGet("/test/acceptance", () => Results.Json(acceptance.State()));
api.MapPost("/test/acceptance", (TestRequest request, HttpContext context) =>
{
    var peer = context.Connection.RemoteIpAddress;
    var peerIp = (peer?.IsIPv4MappedToIPv6 == true ? peer.MapToIPv4() : peer)?.ToString() ?? "unknown";
    var error = acceptance.Start(request.Latency, peerIp);
    return error is null ? Results.Accepted() : ToResult(error);
});
api.MapDelete("/test/acceptance", () => { acceptance.Stop(); return Results.NoContent(); });
api.MapGet("/test/acceptance/list", () => Results.Json(acceptance.List()));
api.MapGet("/test/acceptance/{id}", (string id) => acceptance.Get(id) is { } report
    ? Results.Json(report)
    : ToResult(ApiError.NotFound($"Unknown report '{id}'.")));
api.MapDelete("/test/acceptance/{id}", (string id) =>
    acceptance.Delete(id) ? Results.NoContent() : ToResult(ApiError.NotFound($"Unknown report '{id}'.")));

// Remote control: personal API tokens, created here, shown once. Listing,
// creating and revoking go with the password; the control API needs a token.
api.MapGet("/api-control/tokens", () => Results.Json(apiTokens.List()));
api.MapPost("/api-control/tokens", (TokenRequest request) =>
{
    var name = request.Name?.Trim() ?? "";
    if (name.Length is 0 or > 64)
        return ToResult("Give the token a name (at most 64 characters).");
    var (token, plain) = apiTokens.Create(name, DateTimeOffset.Now);
    system.Events.Record("config", $"API token '{token.Name}' created");
    return Results.Json(new { id = token.Id, name = token.Name, created = token.Created, token = plain }, statusCode: 201);
});
api.MapDelete("/api-control/tokens/{id}", (string id) =>
{
    // The name before the revoke, for the log (the list loses it on purpose).
    var name = apiTokens.List().FirstOrDefault(t => t.Id == id)?.Name;
    if (!apiTokens.Revoke(id))
        return ToResult(ApiError.NotFound($"Unknown token '{id}'."));
    system.Events.Record("config", $"API token '{name}' revoked");
    return Results.NoContent();
});

// The control subtree: its own group so that its own filter checks the token.
IResult? ControlDenied(HttpContext context)
{
    if (!license.Control) return Results.Json(new { error =
        "The license of this installation does not include external control." }, statusCode: 403);
    var presented = ControlToken(context);
    if (presented is null) return Results.Json(new { error =
        "The control API needs an API token (Config: Server, API tokens)." }, statusCode: 401);
    var outside = NetworkOrigin.IsFromInternet(context, publicHostName);
    var ip = context.Connection.RemoteIpAddress ?? System.Net.IPAddress.None;
    if (outside && tokenThrottle.IsLocked(ip, DateTime.UtcNow))
        return Results.Json(new { error =
            "Too many wrong tokens from this address; try again in 15 minutes." }, statusCode: 429);
    var token = apiTokens.Verify(presented, DateTimeOffset.Now);
    if (token is not null) { context.Items["tokenName"] = token.Name; return null; }
    if (outside) tokenThrottle.Fail(ip, DateTime.UtcNow);
    return Results.Json(new { error = "The API token is not valid (revoked or mistyped)." }, statusCode: 401);
}

static string? ControlToken(HttpContext context)
{
    var auth = context.Request.Headers.Authorization.ToString();
    if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        return auth["Bearer ".Length..].Trim();
    var query = context.Request.Query["token"].ToString();
    return query.Length > 0 ? query : null;
}

var control = app.MapGroup("/api-control/v0").AddEndpointFilter(async (context, next) =>
    ControlDenied(context.HttpContext) ?? await next(context));
// Commands answer 204, or the error.
control.MapPost("/roles/{id}/keys/{index}/toggle", (string id, int index, string action) =>
    ToResult(ControlCommands.KeyAction(system, id, index, action)));
control.MapPut("/roles/{id}/mute", (string id, string mode) =>
    ToResult(ControlCommands.Mute(system, id, mode)));
control.MapPut("/roles/{id}/on-air", (string id, string mode) =>
    ToResult(ControlCommands.OnAir(system, id, mode)));
control.MapGet("/roles/{id}", (string id) =>
    system.GetControlState(id) is { } state ? Results.Json(state) : ToResult(ApiError.NotFound($"Unknown role '{id}'.")));
control.MapPut("/presets/load", (string name) => ToResult(system.LoadPreset(name)));
control.MapPost("/talk/kill-all", (HttpContext context) =>
    Results.Json(new { killed = system.KillAllTalk(context.Items["tokenName"] is string name
        ? $"Remote control ({name})" : "Remote control") }));

// Status stream: a snapshot every 500 ms as a text message, until the client
// leaves.
app.Map("/state", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        return;
    }
    if (IsForeignOrigin(context))
    {
        context.Response.StatusCode = 403;
        return;
    }
    if (ConfigDenied(context, allowQuery: true) is { } denial)
    {
        await denial.ExecuteAsync(context);
        return;
    }
    using var socket = await context.WebSockets.AcceptWebSocketAsync();
    var jsonOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() }
    };
    using var done = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
    var receiving = Task.Run(async () =>
    {
        var buffer = new byte[256];
        try
        {
            while (socket.State == WebSocketState.Open)
            {
                var received = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), done.Token);
                if (received.MessageType == WebSocketMessageType.Close)
                {
                    await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    return;
                }
            }
        }
        catch (Exception error) when (error is OperationCanceledException or WebSocketException)
        {
        }
        finally
        {
            done.Cancel();
        }
    });
    try
    {
        while (socket.State == WebSocketState.Open && !done.IsCancellationRequested)
        {
            var snapshot = JsonSerializer.SerializeToUtf8Bytes<object>(system.GetLiveState(), jsonOptions);
            await socket.SendAsync(new ArraySegment<byte>(snapshot), WebSocketMessageType.Text, true, done.Token);
            await Task.Delay(500, done.Token);
        }
    }
    catch (OperationCanceledException) { }
    catch (WebSocketException) { }
    done.Cancel();
    await receiving;
});

// Real-time signaling.
app.Map("/signal", async (HttpContext context) =>
{
    if (!context.WebSockets.IsWebSocketRequest)
    {
        context.Response.StatusCode = 400;
        await context.Response.WriteAsync("WebSocket connection expected.");
        return;
    }
    // Browsers connect across origins: an attacker's page would get
    // the server's local network as a generic account.
    if (IsForeignOrigin(context))
    {
        context.Response.StatusCode = 403;
        await context.Response.WriteAsync("Connections from other sites are refused.");
        return;
    }
    var socket = await context.WebSockets.AcceptWebSocketAsync();
    try
    {
        var remote = context.Connection.RemoteIpAddress;
        var remoteIp = (remote?.IsIPv4MappedToIPv6 == true ? remote.MapToIPv4() : remote)?.ToString() ?? "unknown";
        var session = new SignalingSession(socket, system, app.Logger,
            NetworkOrigin.IsFromInternet(context, publicHostName) ? remoteIp : null,
            () => publicAddress.Get(DateTime.Now), remoteIp);
        using var ending = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted, app.Lifetime.ApplicationStopping);
        await session.RunAsync(ending.Token);
    }
    finally { socket.Dispose(); }
});

// Browser guard for the WebSockets: a page on another site must not get
// the server's local network through them.
static bool IsForeignOrigin(HttpContext context)
{
    var origin = context.Request.Headers.Origin.ToString();
    if (origin.Length == 0) return false;
    return !(Uri.TryCreate(origin, UriKind.Absolute, out var uri)
        && string.Equals(uri.Authority, context.Request.Host.Value, StringComparison.OrdinalIgnoreCase));
}

static string? ResolvePath(string relativePath, string contentRoot)
{
    if (Path.IsPathRooted(relativePath)) return Path.Exists(relativePath) ? relativePath : null;
    // The host may run from an updates\ sibling; the files live with the
    // original instance, further up.
    for (var dir = new DirectoryInfo(contentRoot); dir is not null; dir = dir.Parent)
    {
        var candidate = Path.Combine(dir.FullName, relativePath);
        if (Path.Exists(candidate)) return candidate;
    }
    return null;
}
app.Run();
return 0;

public partial class Program;
