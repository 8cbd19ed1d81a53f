using System.Diagnostics;
using ZalvoTro.Core;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// An audio device that is not one, for automated testing.
///
/// Everything runs off one clock thread that works out how much time has gone by and makes
/// up for whole 5 ms turns the operating system took instead of running them, which is how
/// the card interrupts of a real device arrive. Under load the standard sleep reacts late
/// and often returns a millisecond or two after the time that was asked for, so without
/// that compensation this backend manufactures the very underruns it is supposed to help
/// find.
///
/// "ZalvoTro test tones" gives one sine tone per channel. The "ZalvoTro loopback" pair
/// behaves like a cabled card pair: what is written to the loopback output comes back from
/// its input, which is what an end-to-end latency measurement with two stations on one
/// machine is made of.
/// </summary>
public sealed class SimulatedAudioBackend : IAudioDeviceBackend
{
    public const string TonesId = "simulated-tones";
    public const string LoopbackInId = "simulated-loopback-in";
    public const string LoopbackOutId = "simulated-loopback-out";
    public const int Channels = 8;
    private const int Rate = 48000;
    private const int PeriodFrames = 480;
    private const float ToneAmplitude = 0.1f;

    public SimulatedAudioBackend(double skewPpm = 0)
    {
        // A skew of 100 ppm gives a ratio of 1.0001, or about 4.8 extra frames each second.
        _clockRatio = 1 + skewPpm / 1_000_000;
        _thread = new Thread(Run) { IsBackground = true, Name = "zalvotro-simulated-audio" };
        _thread.Start();
    }

    /// <summary>
    /// The device list is fixed, so there is never a change to report.
    /// </summary>
    public event Action? DevicesChanged { add { } remove { } }
    public string? Problem => null;

    public IReadOnlyList<AudioDeviceInfo> ListDevices() => new[]
    {
        new AudioDeviceInfo(TonesId, "ZalvoTro test tones", AudioDirection.Input, Channels, Rate),
        new AudioDeviceInfo(LoopbackInId, "ZalvoTro loopback", AudioDirection.Input, Channels, Rate),
        new AudioDeviceInfo(LoopbackOutId, "ZalvoTro loopback", AudioDirection.Output, Channels, Rate),
    };

    public IAudioStream OpenCapture(string deviceId, CaptureCallback onAudio)
    {
        if (deviceId != TonesId && deviceId != LoopbackInId) throw Missing(deviceId);
        return Add(new Stream(this, deviceId, onAudio, null));
    }

    public IAudioStream OpenRender(string deviceId, RenderCallback fill)
    {
        if (deviceId != LoopbackOutId) throw Missing(deviceId);
        return Add(new Stream(this, deviceId, null, fill));
    }

    private static AudioDeviceException Missing(string id)
        => new($"there is no simulated device '{id}'");

    public void Dispose()
    {
        _stopped = true;
        _thread.Join(500);
    }

    // ---------------------------------------------------------------- clock

    // Catches up in turns of at most 480 frames, as a card's interrupts come, so a late
    // wake-up is made good with several ordinary turns rather than one oversized burst,
    // and a skewed clock shows as a rate off by parts per million, as a real card's does.
    private void Run()
    {
        var watch = Stopwatch.StartNew();
        var levels = new float[PeriodFrames * Channels];
        var mix = new float[PeriodFrames * Channels];
        while (!_stopped)
        {
            Thread.Sleep(5);
            // The target comes from the stopwatch rather than from a count of sleeps, so a late
            // wake-up is caught up instead of lost.
            long wanted = (long)(watch.Elapsed.TotalSeconds * Rate * _clockRatio);
            while (_frameCount < wanted && !_stopped)
            {
                // The last turn may be shorter than 480 frames, so the frame count lands exactly
                // on the target.
                int frames = (int)Math.Min(PeriodFrames, wanted - _frameCount);
                int count = frames * Channels;
                Stream[] streams;
                // The copy lets streams be added or removed from other threads while callbacks run
                // outside the lock. A stream disposed just after the copy can still get this one
                // turn.
                lock (_lock) streams = _streams.ToArray();

                Array.Clear(mix, 0, count);
                foreach (var stream in streams)
                {
                    if (stream.Render is null) continue;
                    // Cleared for each renderer, so a callback that writes only part of the span
                    // adds silence for the rest.
                    Array.Clear(levels, 0, count);
                    stream.Render(levels.AsSpan(0, count), Channels);
                    for (int i = 0; i < count; i++) mix[i] += levels[i];
                }

                // Capture runs after every render of the same turn, so the loopback input hears
                // this turn's output with no period of added delay.
                foreach (var stream in streams)
                {
                    if (stream.Capture is null) continue;
                    if (stream.DeviceId == LoopbackInId)
                    {
                        // What the loopback output is made of, channel for channel.
                        stream.Capture(mix.AsSpan(0, count), Channels);
                        continue;
                    }
                    for (int f = 0; f < frames; f++)
                    {
                        // The phase comes from the absolute frame count, so the tones run on
                        // without a break across turns. Channel 0 plays 250 Hz and channel 7 plays
                        // 2000 Hz.
                        double time = (_frameCount + f) / (double)Rate;
                        for (int ch = 0; ch < Channels; ch++)
                            levels[f * Channels + ch] = ToneAmplitude * (float)Math.Sin(2 * Math.PI * 250 * (ch + 1) * time);
                    }
                    stream.Capture(levels.AsSpan(0, count), Channels);
                }
                _frameCount += frames;
            }
        }
    }

    // ---------------------------------------------------------------- stream

    private sealed class Stream : IAudioStream
    {
        public Stream(SimulatedAudioBackend owner, string deviceId, CaptureCallback? capture, RenderCallback? render)
        {
            _owner = owner;
            DeviceId = deviceId;
            Capture = capture;
            Render = render;
        }

        public string DeviceId { get; }
        public CaptureCallback? Capture { get; }
        public RenderCallback? Render { get; }
        public int Channels => SimulatedAudioBackend.Channels;
        public int SampleRate => Rate;

        public event Action<string>? Failed { add { } remove { } }

        /// <summary>
        /// Only leaves the clock's list; the backend and its thread keep running.
        /// </summary>
        public void Dispose() => _owner.Remove(this);

        private readonly SimulatedAudioBackend _owner;
    }

    private IAudioStream Add(Stream stream)
    {
        lock (_lock) _streams.Add(stream);
        return stream;
    }

    private void Remove(Stream stream)
    {
        lock (_lock) _streams.Remove(stream);
    }

    private volatile bool _stopped;
    private long _frameCount;
    private readonly object _lock = new();
    private readonly List<Stream> _streams = new();
    private readonly double _clockRatio;
    private readonly Thread _thread;
}
