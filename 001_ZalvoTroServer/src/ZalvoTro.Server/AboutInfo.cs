namespace ZalvoTro.Server;

/// <summary>Who this server is, for the operator page, the log and the update check.</summary>
public sealed record AboutInfo(string Product, string Version, DateOnly Released);
