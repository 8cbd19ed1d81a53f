namespace ZalvoTro.Server;

/// <summary>What a request got wrong: the HTTP status to answer with, and the message to show.</summary>
public sealed record ApiError(int Status, string Message)
{
    /// <summary>A plain message is a bad request.</summary>
    public static implicit operator ApiError(string message) => new(StatusCodes.Status400BadRequest, message);

    /// <summary>
    /// An implicit string conversion gives a 400; use this for a missing item instead.
    /// </summary>
    public static ApiError NotFound(string message) => new(StatusCodes.Status404NotFound, message);

    /// <summary>
    /// Used when the request is well formed but the server's state forbids it, such as a test that
    /// is already running.
    /// </summary>
    public static ApiError Conflict(string message) => new(StatusCodes.Status409Conflict, message);
}

/// <summary>Carries an <see cref="ApiError"/> out of a configuration change, which is then rolled back.</summary>
public sealed class ApiErrorException(ApiError error) : Exception(error.Message)
{
    /// <summary>
    /// Kept whole, so the handler can answer with its status as well as its message.
    /// </summary>
    public ApiError Error { get; } = error;
}

/// <summary>How a panel's hello was taken.</summary>
public enum RegisterResult
{
    Ok,
    UnknownEndpoint,
    WireEndpoint,
    PlayerEndpoint,
    NoInternetUse,
    FeedWithoutPin,
    PinRequiredOnInternet,
    PinLocked,
    PinRequired,
    PinInvalid,
    AlreadyConnected,
}
