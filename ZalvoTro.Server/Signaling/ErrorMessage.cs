namespace ZalvoTro.Server.Signaling;

/// <summary>An error message to the client.</summary>
public record ErrorMessage(
    string Code,
    string Message,
    int? AttemptsLeft = null,
    int? RetryAfterSeconds = null) : SignalingMessage;
