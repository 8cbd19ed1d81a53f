namespace ZalvoTro.Server.Signaling;

/// <summary>错误消息。</summary>
public record ErrorMessage(
    string Code,
    string Message,
    int? AttemptsLeft = null,
    int? RetryAfterSeconds = null) : SignalingMessage;
