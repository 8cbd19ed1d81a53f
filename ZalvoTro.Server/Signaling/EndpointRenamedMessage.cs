namespace ZalvoTro.Server.Signaling;

/// <summary>
/// Server tells a connected client that its endpoint ID was changed.
/// The client should store the new value and re-negotiate with the server
/// under the new id.
/// </summary>
public record EndpointRenamedMessage(string EndpointId) : SignalingMessage;
