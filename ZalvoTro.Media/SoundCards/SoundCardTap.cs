using System.Diagnostics;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// One use of a sound card: a player downlink feeds an output, or an input is read.
/// One card can back any number of taps.
/// </summary>
public abstract class SoundCardTap
{
    /// <summary>
    /// RingSeconds is the ring size and also the longest gap since the last read that Steer still
    /// trusts. Above target plus HighWaterSeconds, the excess is skipped.
    /// </summary>
    protected const double RingSeconds = 0.5, HighWaterSeconds = 0.1;
    private volatile TapState _state;
    private volatile string? _problem;
    private volatile int _deviceRate, _deviceChannels;
    /// <summary>
    /// Read and bumped through Interlocked, so the 64-bit counters are never torn between threads.
    /// </summary>
    private long _underruns, _overruns, _lastTakeTimestamp;
    private int _lastTake;
    private long _lastUpdateTimestamp;

    protected SoundCardTap(string deviceId, string deviceName, int channel, double targetSeconds, int channels = 1)
    {
        DeviceId = deviceId;
        DeviceName = deviceName;
        Channel = channel;
        Channels = channels;
        Controller = new FillController(targetSeconds);
    }

    public abstract AudioDirection Direction { get; }

    public string DeviceId { get; }
    public string DeviceName { get; }

    /// First channel used, listed from 1 as Windows and the sound panel list channels.
    public int Channel { get; }

    /// How many channels are used: one alone, two together.
    public int Channels { get; }

    /// Last channel used.
    public int LastChannel => Channel + Channels - 1;

    /// <summary>
    /// On a two-channel card, channel 1 is L, channel 2 is R and both together are L+R. Elsewhere
    /// it shows numbers, such as "3+4", including before the first Attach.
    /// </summary>
    public string ChannelText => _deviceChannels == 2 ? (Channels == 2 ? "L+R" : Channel == 1 ? "L" : "R") : Channels == 2 ? $"{Channel}+{Channel + 1}" : $"{Channel}";

    public TapState State => _state;
    public string? Problem => _problem;

    internal void SetState(TapState state, string? problem = null)
    {
        _problem = problem;
        _state = state;    // last: readers key off the state
    }

    protected FillController Controller { get; }

    /// <summary>The device rate; 0 while the device is unplugged.</summary>
    public int DeviceRate => _deviceRate;

    internal void Attach(int deviceRate, int deviceChannels)
    {
        _deviceChannels = deviceChannels;
        _deviceRate = deviceRate;    // last: Render checks the rate first
    }

    /// <summary>
    /// Only the rate is cleared; the state is set by the caller.
    /// </summary>
    internal void Detach() => _deviceRate = 0;

    public long Underruns => Interlocked.Read(ref _underruns);
    public long Overruns => Interlocked.Read(ref _overruns);

    protected void CountUnderrun() => Interlocked.Increment(ref _underruns);
    protected void CountOverrun() => Interlocked.Increment(ref _overruns);

    /// <summary>Last steering correction, in ppm; for the log.</summary>
    public double CorrectionPpm { get; protected set; }

    /// <summary>
    /// NaN until the controller has a measurement; shown as 0.
    /// </summary>
    public double AverageFillMs => double.IsNaN(Controller.AverageFill) ? 0 : Controller.AverageFill * 1000;

    /// <summary>Records how many samples the reading side took, and when.</summary>
    protected void Took(int samples)
    {
        // The count is written before the timestamp, and Steer reads the timestamp first, so a
        // fresh timestamp always comes with its own count.
        Volatile.Write(ref _lastTake, samples);
        Volatile.Write(ref _lastTakeTimestamp, Stopwatch.GetTimestamp());
    }

    /// <summary>
    /// The rate correction the converter follows. The level is measured with the samples taken
    /// at the last read allowed for, as far as they fit in the time since; with no read in the
    /// last half second the stored correction is kept.
    /// </summary>
    protected double Steer(int count, int rate)
    {
        long now = Stopwatch.GetTimestamp();
        long took = Volatile.Read(ref _lastTakeTimestamp);
        double interval = took == 0 ? 0 : Stopwatch.GetElapsedTime(took, now).TotalSeconds;
        // With no read yet, or none in the last 0.5 s, the stored correction holds. The update
        // clock is reset so the gap is not counted as elapsed time.
        if (took == 0 || interval > RingSeconds)
        {
            _lastUpdateTimestamp = 0;
            return Controller.Correction;
        }
        // The reader's last take is spread over the time since it happened, so the level does not
        // jump with each read. Example: 3000 samples held, 960 taken 10 ms ago at 48 kHz: 480
        // count as gone, giving 2520/48000 = 52.5 ms.
        double seconds = (count - Math.Min(Volatile.Read(ref _lastTake), interval * rate)) / rate;
        // 0 on the first update after a reset, and never more than 1 s.
        double elapsed = _lastUpdateTimestamp == 0 ? 0 : Math.Min(1, Stopwatch.GetElapsedTime(_lastUpdateTimestamp, now).TotalSeconds);
        _lastUpdateTimestamp = now;
        double correction = Controller.Update(seconds, elapsed);
        CorrectionPpm = correction * 1_000_000;
        return correction;
    }
}

/// <summary>
/// Reads an input channel, converted to 48 kHz.
/// </summary>
public sealed class InputTap : SoundCardTap
{
    public InputTap(string deviceId, string deviceName, int channel, int channels = 1, double targetSeconds = 0.04) : base(deviceId, deviceName, channel, targetSeconds, channels) { }

    public override AudioDirection Direction => AudioDirection.Input;

    private bool _primed;
    /// <summary>
    /// 0.5 s of 48 kHz audio: 24000 samples.
    /// </summary>
    private readonly SpscRing _ring = new((int)(AudioConstants.SampleRate * RingSeconds));
    private readonly DriftResampler _resampler = new(AudioConstants.SampleRate, AudioConstants.SampleRate);
    private int _resamplerRate = AudioConstants.SampleRate;
    private float[] _channel = Array.Empty<float>(), _converted = Array.Empty<float>();

    /// <summary>
    /// Runs in the card's capture callback. Capture is the ring's only writer and Read its only
    /// reader.
    /// </summary>
    internal void Capture(ReadOnlySpan<float> interleaved, int channels, int deviceRate)
    {
        int first = Channel - 1;
        if (LastChannel > channels)
        {
            return;
        }
        // A trailing partial frame in the buffer is ignored. Buffers below only grow, so steady
        // bursts allocate nothing.
        int frames = interleaved.Length / channels;
        if (_channel.Length < frames)
        {
            _channel = new float[frames];
        }
        if (Channels == 2)
        {
            // Mix before the rate conversion: the conversion is linear, mixing afterwards gives the same.
            for (int i = 0; i < frames; i++)
            {
                // Averaged, so two equal channels come out at the level of one.
                _channel[i] = 0.5f * (interleaved[i * channels + first] + interleaved[i * channels + first + 1]);
            }
        }
        else
        {
            for (int i = 0; i < frames; i++)
            {
                _channel[i] = interleaved[i * channels + first];
            }
        }

        // Checked on every burst, because the rate arrives with each callback.
        if (deviceRate != _resamplerRate)
        {
            // Follows the new device rate; the steering starts over.
            _resampler.SetRates(deviceRate, AudioConstants.SampleRate);
            _resamplerRate = deviceRate;
            Controller.Reset();
        }
        int maxOutput = _resampler.MaxOutput(frames);
        if (_converted.Length < maxOutput)
        {
            _converted = new float[maxOutput];
        }
        int produced = _resampler.Process(_channel.AsSpan(0, frames), _converted);
        // A full ring drops what does not fit at the end of this burst.
        if (_ring.Write(_converted.AsSpan(0, produced)) < produced)
        {
            CountOverrun();
        }
        // Steered at 48 kHz, because the ring holds converted audio.
        _resampler.Correction = Steer(_ring.Count, AudioConstants.SampleRate);
    }

    /// <summary>Fills <paramref name="frame"/> with 48 kHz audio; false when there is not enough.</summary>
    public bool Read(float[] frame)
    {
        // At the default 0.04 s this is 1920 samples.
        int target = (int)(Controller.TargetSeconds * AudioConstants.SampleRate);
        int available = _ring.Count;
        if (!_primed)
        {
            if (available < target + frame.Length)
            {
                return false;
            }
            _primed = true;
        }
        if (available < frame.Length)
        {
            // The input was late: wait for the level to build again rather than serve fragments.
            _primed = false;
            CountUnderrun();
            return false;
        }
        // Above 1920 + 4800 samples, the ring is cut back to the target. For example, 7000
        // available skips 5080.
        if (available > target + (int)(HighWaterSeconds * AudioConstants.SampleRate))
        {
            _ring.Skip(available - target);
            CountOverrun();
        }
        _ring.Read(frame);
        Took(frame.Length);
        return true;
    }
}

/// <summary>
/// Serves a player downlink into an output.
/// </summary>
public sealed class OutputTap : SoundCardTap
{
    private bool _primed;
    private SpscRing _ring = new((int)(AudioConstants.SampleRate * RingSeconds));  // replaced when the device runs at another rate
    private readonly DriftResampler _resampler = new(AudioConstants.SampleRate, AudioConstants.SampleRate);
    private int _ringRate = AudioConstants.SampleRate;
    private float[] _converted = Array.Empty<float>();

    public OutputTap(string deviceId, string deviceName, int channel, int channels = 1, double targetSeconds = 0.04) : base(deviceId, deviceName, channel, targetSeconds, channels) { }

    public override AudioDirection Direction => AudioDirection.Output;

    /// <summary>Called by the owning output once a frame; the mix at 48 kHz.</summary>
    public void Write(ReadOnlySpan<float> mix)
    {
        int rate = DeviceRate;      // read once: a change of rate mid-frame would split the conversion badly
        if (rate == 0)
        {
            return;
        }
        if (rate != _ringRate)
        {
            // A new ring for the new rate: frames queued at the old rate are dropped, not played late.
            _resampler.SetRates(AudioConstants.SampleRate, rate);
            _ringRate = rate;
            // Sized 0.5 s at the device rate, for example 22050 samples at 44.1 kHz. Only Write
            // replaces it; Render picks up the new ring through Volatile.Read.
            Volatile.Write(ref _ring, new SpscRing((int)(rate * RingSeconds)));
            Controller.Reset();     // the drift beneath it has just restarted
        }
        int maxOut = _resampler.MaxOutput(mix.Length);
        if (_converted.Length < maxOut)
        {
            _converted = new float[maxOut];
        }
        int produced = _resampler.Process(mix, _converted);
        SpscRing ring = _ring;      // the one this buffer is converted for
        if (ring.Write(_converted.AsSpan(0, produced)) < produced)
        {
            // No room: the newest frame is cut to fit.
            CountOverrun();
        }
        // Steered at the device rate, because the ring holds converted audio.
        _resampler.Correction = Steer(ring.Count, rate);
    }

    /// <summary>Adds this downlink's frame into the interleaved device buffer. Called by the output's audio thread.</summary>
    internal void Render(Span<float> interleaved, int channels)
    {
        int first = Channel - 1;
        int rate = DeviceRate;
        if (LastChannel > channels || rate == 0)
        {
            return;
        }
        bool stereo = Channels == 2;
        SpscRing ring = Volatile.Read(ref _ring);
        int frames = interleaved.Length / channels;
        // In device samples: 0.04 s at 44.1 kHz is 1764.
        int target = (int)(Controller.TargetSeconds * rate);
        int available = ring.Count;

        if (!_primed)
        {
            if (available < target + frames)
            {
                return;    // not filled yet: this downlink stays silent
            }
            _primed = true;
        }
        if (available > target + HighWaterSeconds * rate)
        {
            // Too far behind: drop the excess and carry on, rather than inflate the delay for good.
            ring.Skip(available - target);
            CountOverrun();
        }

        // What the device takes per buffer tells the steering how fast it reads.
        Took(frames);

        // Read in pieces through a small stack buffer.
        Span<float> scratch = stackalloc float[256];
        // Pieces of up to 256 samples, so the audio thread never allocates on the heap.
        for (int done = 0; done < frames;)
        {
            int chunk = Math.Min(scratch.Length, frames - done);
            int read = ring.Read(scratch[..chunk]);
            for (int i = 0; i < read; i++)
            {
                int at = (done + i) * channels + first;
                // Added, not written, so the device buffer carries the sum of every tap on that
                // card. A stereo tap puts the same sample on both of its channels.
                interleaved[at] += scratch[i];
                if (stereo)
                {
                    interleaved[at + 1] += scratch[i];
                }
            }
            done += read;
            // The samples not yet written keep whatever the buffer held, and priming starts over.
            if (read < chunk)
            {
                // Ran dry mid-frame: the rest stays as it is until the level builds again.
                _primed = false;
                CountUnderrun();
                return;
            }
        }
    }
}
