namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Server tells a connected client to show a translated toast. Text is the
/// raw English literal; receiving clients translate it so per-client UI
/// language is preserved.
/// </summary>
public record NoticeMessage(string Text) : SignalingMessage;
