using Microsoft.Extensions.Logging;

namespace ZalvoTro.Media;

/// <summary>
/// One report per key per interval, with a count of what was swallowed in between,
/// so an error repeating in a tight loop cannot flood the log.
/// </summary>
public sealed class RateLimitedLog
{
    private readonly TimeSpan _interval;
    private readonly Func<DateTime> _now;
    private readonly Dictionary<string, (DateTime At, int Suppressed)> _seen = [];

    public RateLimitedLog(TimeSpan interval, Func<DateTime>? now = null)
    {
        _interval = interval;
        _now = now ?? (static () => DateTime.UtcNow);
    }

    /// <summary>True when the caller should emit; <paramref name="suppressed"/> is how many earlier occurrences were folded into this one.</summary>
    public bool ShouldLog(string key, out int suppressed)
    {
        // The lock makes lookup and update one step, so two threads cannot both report the same
        // key within one interval.
        lock (_seen)
        {
            var now = _now();
            if (_seen.TryGetValue(key, out var last) && now - last.At < _interval)
            {
                // At is kept, so the window runs from the last report, not the last occurrence; a
                // steady stream still gets one report per interval.
                _seen[key] = (last.At, last.Suppressed + 1);
                suppressed = 0;

                return false;
            }

            suppressed = last.Suppressed;
            _seen[key] = (now, 0);

            return true;
        }
    }

    public void Error(ILogger logger, string key, Exception ex, string message)
    {
        if (ShouldLog(key, out var suppressed))
        {
            logger.LogError(ex, "{Message}{Suppressed}", message, suppressed > 0 ? $" ({suppressed} more like it since the last report)" : "");
        }
    }
}
