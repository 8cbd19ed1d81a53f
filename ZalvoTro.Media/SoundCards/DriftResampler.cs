using System.Buffers;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// Converts a burst at the input rate into frames at the output rate,
/// stretching or squeezing by a fraction that can be nudged while it runs.
///
/// It is four-point cubic resampling in 32-bit floating point.
/// </summary>
public sealed class DriftResampler
{
    /// <summary>Multiplier applied to the rate ratio, e.g. 0.0007 for 0.07 per cent.</summary>
    public double Correction { get; set; }

    public DriftResampler(double inputRate, double outputRate) => SetRates(inputRate, outputRate);

    /// <summary>
    /// Example: 44.1 kHz in, 48 kHz out gives a step of 0.91875. The fractional position carries
    /// over into the next burst.
    /// </summary>
    public void SetRates(double inputRate, double outputRate)
    {
        // Input frames consumed per output frame.
        _nominalStep = inputRate / outputRate;
    }

    /// <summary>Most output frames a burst of this many frames can produce at the slowest rate.</summary>
    public int MaxOutput(int inputLength) => (int)Math.Ceiling((inputLength + 1) / (_nominalStep * 0.999)) + 2;

    /// <returns>Number of output frames written.</returns>
    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        // Read once per burst, so a new Correction takes effect from the next burst. A positive
        // Correction consumes input faster and yields fewer frames. MaxOutput's 0.999 covers a
        // Correction down to -0.1 per cent: 441 frames at a step of 0.91875 allow 484. This loop
        // also stops at output.Length.
        double step = _nominalStep * (1 + Correction);
        int frameCount = input.Length;

        int count = 0;
        double position = _position;
        while (position < frameCount && count < output.Length)
        {
            // Virtual index v is input[v - 3], or the history for v < 3. Since whole stays below
            // frameCount, x3 never reads past the burst's last frame, and output lags the input by
            // two frames.
            int whole = (int)position;
            float fraction = (float)(position - whole);

            float x0 = At(input, whole);
            float x1 = At(input, whole + 1);
            float x2 = At(input, whole + 2);
            float x3 = At(input, whole + 3);

            // Cubic, so that the frame boundary is not a kink.
            float a = 0.5f * (x2 - x0);
            float b = x0 - 2.5f * x1 + 2f * x2 - 0.5f * x3;
            float c = 0.5f * (x3 - x0) + 1.5f * (x1 - x2);
            // Catmull-Rom: fraction 0 gives x1 and fraction 1 gives x2.
            output[count++] = ((c * fraction + b) * fraction + a) * fraction + x1;

            position += step;
        }
        // The remainder is where the next burst starts. For example, ending at 441.3 after 441
        // frames starts the next burst at 0.3.
        _position = position - frameCount;

        // For a burst shorter than three frames this shifts the old history along, each slot read
        // before it is overwritten. An empty burst leaves the history as it was.
        for (int i = 0; i < HistorySize; i++) _history[i] = At(input, frameCount + i);
        return count;
    }

    // Indices below HistorySize are the last frames of the previous burst.
    private float At(ReadOnlySpan<float> input, int index)
        => index >= HistorySize ? input[index - HistorySize] : _history[index];

    private const int HistorySize = 3;

    private double _nominalStep = 1;
    private double _position;
    private readonly float[] _history = new float[HistorySize];
}
