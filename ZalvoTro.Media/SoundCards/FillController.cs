namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// Moves one card's rate multiplier to hold the buffer where it was measured,
/// and then stays there.
///
/// The correction is limited to <see cref="MaxCorrection"/> either way, and the buffer
/// length it reacts to is averaged over several seconds, so the setting moves slowly.
/// </summary>
public sealed class FillController
{
    public double TargetSeconds => _targetSeconds;

    public FillController(double targetSeconds) => _targetSeconds = targetSeconds;

    public double Correction { get; private set; }

    /// <summary>
    /// The averaged buffer length. While the first seconds are still being watched, the
    /// average so far, or NaN before anything has been watched.
    /// </summary>
    public double AverageFill => double.IsNaN(_average) ? (_watchedTime > 0 ? _watchedFill / _watchedTime : double.NaN) : _average;

    /// <summary>
    /// Also forgets the held length, so the next Update calls measure it again over a fresh
    /// two-second watch.
    /// </summary>
    public void Reset()
    {
        _hold = double.NaN;
        _watchedFill = 0;
        _watchedTime = 0;
        _average = double.NaN;
        _integral = 0;
        Correction = 0;
    }

    /// <param name="fillSeconds">Buffer length right now.</param>
    /// <param name="elapsedSeconds">Seconds since the last call.</param>
    public double Update(double fillSeconds, double elapsedSeconds)
    {
        if (double.IsNaN(_hold))
        {
            // How much buffer a card is given when it starts sets where it sits, and any
            // correction is built against that, so it has to be built up the same way it
            // will be held: the average of a first couple of seconds.
            _watchedFill += fillSeconds * elapsedSeconds;
            _watchedTime += elapsedSeconds;
            if (_watchedTime >= WatchSeconds)
                _hold = _average = _watchedFill / _watchedTime;
            // Correction stays at zero through the whole watch, because nothing sets it until a
            // hold exists.
            return Correction;
        }

        // Filtered, so that short swings of the buffer do not move the rate.
        var alpha = Math.Min(1, elapsedSeconds / AverageSeconds);
        _average += (fillSeconds - _average) * alpha;

        var error = _average - _hold;
        // The integral is clamped by itself so that it cannot pile up far beyond what the output
        // can ever use and then take long to unwind.
        _integral = Math.Clamp(_integral + Integral * error * elapsedSeconds, -MaxCorrection, MaxCorrection);
        // Positive when the buffer sits above the held length. An error of 0.01 s gives 0.0005
        // from the proportional term alone.
        Correction = Math.Clamp(Proportional * error + _integral, -MaxCorrection, MaxCorrection);
        return Correction;
    }

    // Proportional and integral terms, both limited to MaxCorrection. Every card runs off
    // its own crystal, so the rate that levels a buffer differs from card to card; the
    // integral term finds it, so the buffer settles at the held length instead of a rate's
    // distance from it.
    public const double MaxCorrection = 0.001;
    private const double Proportional = 0.05;
    private const double Integral = 0.0025;
    private const double AverageSeconds = 5;
    private const double WatchSeconds = 2;

    private readonly double _targetSeconds;
    private double _watchedFill, _watchedTime;
    private double _integral;
    private double _hold = double.NaN;
    private double _average = double.NaN;
}
