using ZalvoTro.Server.Acceptance;

namespace ZalvoTro.Server;

// The bodies of the Config API's requests.

public sealed record PinRequest(string? Pin);

public sealed record EchoRequest(string Sdp);

public sealed record TestRequest(LatencySample? Latency);

public sealed record TokenRequest(string? Name);

public sealed record RenameRequest(string? NewId);

public sealed record PasswordRequest(string? Password);

/// <summary>A PKI backup: the PFX in base64, and its password.</summary>
public sealed record CaImportRequest(string? Pfx, string? Password);
