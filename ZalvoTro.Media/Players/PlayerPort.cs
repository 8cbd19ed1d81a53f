using System.Collections.Concurrent;
using ZalvoTro.Core;

namespace ZalvoTro.Media.Players;

/// <summary>One input: any number of playback clips, mixed into a single audio source.</summary>
public sealed class PlayerPort : IAudioPort
{
    public PlayerPort(string endpointId)
    {
        EndpointId = endpointId;
        InputFrame = new float[AudioConstants.SamplesPerFrame];
        InputLevel = new LevelAccumulator();
        OutputLevel = new LevelAccumulator();
        // Until SetInputProcessing is called, every channel gets 0 dB gain, no gate, a -36 dB
        // speech threshold and no automatic gain.
        _settings = new ProcessingSettings(0f, null, -36f, null);
    }

    public string EndpointId { get; }
    public float[] InputFrame { get; }
    public bool InputActive { get; private set; }

    /// <summary>
    /// No speech detection here: the port counts as audible in any frame where at least one clip
    /// sounded.
    /// </summary>
    public bool Audible => InputActive;

    public LevelAccumulator InputLevel { get; }
    public LevelAccumulator OutputLevel { get; }
    /// <summary>
    /// Never reports speech.
    /// </summary>
    public TimeSpan TimeSinceSpeech => TimeSpan.MaxValue;

    /// <summary>Speaker processing, applied to every clip's channel.</summary>
    /// <remarks>
    /// The settings are kept so that a clip created <em>after</em> the call inherits the
    /// speaker's tuning.
    /// </remarks>
    public void SetInputProcessing(
        float gainDb, float? gateThresholdDb, float speechThresholdDb,
        AutoGainSettings? autoGain = null)
    {
        // Replaced as one record, so Apply never sees a mix of old and new values; channels that
        // already exist are then retuned one by one.
        _settings = new ProcessingSettings(gainDb, gateThresholdDb, speechThresholdDb, autoGain);
        foreach (var clip in _channels.Values)
            Apply(clip);
    }

    /// <summary>A channel's processing. Every clip's <see cref="InputProcessor"/> is built with this one.</summary>
    private void Apply(ClipChannel channel)
    {
        // Read once, so all four values come from the same record even if SetInputProcessing runs
        // meanwhile.
        var settings = _settings;
        channel.Processor.Set(settings.GainDb, settings.GateThresholdDb,
            settings.SpeechThresholdDb, settings.AutoGain);
    }

    /// <summary>The channel a clip plays on, made if it is the first request for it.</summary>
    public ClipChannel Channel(string clipId) =>
        _channels.GetOrAdd(clipId, _ =>
        {
            var channel = new ClipChannel();
            Apply(channel);
            return channel;
        });

    /// <summary>Queue a clip to play.</summary>
    /// <remarks>A clip that is already playing is played again from the beginning.</remarks>
    public void Play(string clipId, float[] samples, float gainDb)
    {
        // Made on the caller's thread, so the channel exists as soon as Play returns, before
        // ReadFrame has taken the command.
        Channel(clipId);
        // Stored as a linear factor: -6 dB gives 10^(-0.3), about 0.50; 0 dB gives 1.
        _commands.Enqueue((clipId, samples, MathF.Pow(10f, gainDb / 20f)));
    }

    /// <summary>Fade a playing clip out, and remove it when it has gone.</summary>
    public void Stop(string clipId) => _commands.Enqueue((clipId, null, 0f));

    /// <summary>
    /// _voices and _sounding are touched only here; Play and Stop reach them through the queue.
    /// </summary>
    public void ReadFrame()
    {
        while (_commands.TryDequeue(out var command))
        {
            // A clip with samples replaces any voice under that id, restarting at position 0 and
            // cancelling a fade. A stop for a clip that is not playing or is already fading does
            // nothing.
            if (command.Samples is not null)
                _voices[command.Id] = new Voice(command.Samples, command.Gain, Channel(command.Id));
            else if (_voices.TryGetValue(command.Id, out var voice) && voice.FadeLeft < 0)
                voice.FadeLeft = FadeSamples;
        }

        // Sounding last tick is silent until proven otherwise, below: a clip that ran its course has no voice left to say so.
        foreach (var channel in _sounding) channel.Active = false;
        _sounding.Clear();

        // With nothing playing, InputFrame is left as it was and InputLevel is not fed.
        if (_voices.Count == 0)
        {
            InputActive = false;
            return;
        }
        Array.Clear(InputFrame);
        // Ids are collected and removed after the loop, because a Dictionary cannot change while
        // it is enumerated; the list is allocated only in a frame where a clip ends.
        List<string>? finished = null;
        foreach (var (id, voice) in _voices)
        {
            var frame = voice.Channel.Frame;
            // Cleared first, so that when a clip ends partway through a frame, the rest of the
            // frame is zero.
            Array.Clear(frame);
            // For example, with 1000 samples left and a 960-sample frame, this is 960, then 40 in
            // the next frame.
            var count = Math.Min(frame.Length, voice.Samples.Length - voice.Position);
            for (var i = 0; i < count; i++)
            {
                var gain = voice.Gain;
                if (voice.FadeLeft >= 0)
                    gain *= Math.Max(0, voice.FadeLeft - i) / (float)FadeSamples;
                frame[i] = voice.Samples[voice.Position + i] * gain;
            }
            // Each clip gets its own processing before it joins the mix.
            voice.Channel.Processor.Process(frame);
            for (var i = 0; i < frame.Length; i++)
                InputFrame[i] += frame[i];
            // Set even in the frame where the clip ends; the loop at the top clears it on the next
            // call.
            voice.Channel.Active = true;
            _sounding.Add(voice.Channel);
            voice.Position += count;
            // Counts down by the samples just played; reaching 0 means the fade is complete.
            if (voice.FadeLeft >= 0)
                voice.FadeLeft = Math.Max(0, voice.FadeLeft - count);
            // The frame just produced is still mixed; the voice goes after this call.
            if (voice.Position >= voice.Samples.Length || voice.FadeLeft == 0)
                (finished ??= []).Add(id);
        }

        if (finished is not null)
        {
            // A clip that ran its course or has faded out stops playing.
            foreach (var id in finished) _voices.Remove(id);
        }

        InputLevel.Add(InputFrame);
        InputActive = true;
    }

    /// <summary>
    /// A player has no output; the mix sent to it is discarded.
    /// </summary>
    public void SendFrame(ReadOnlySpan<float> mix) { }

    /// <summary>What the speaker settings amount to, kept whole so any clip created after them inherits them.</summary>
    private sealed record ProcessingSettings(float GainDb, float? GateThresholdDb,
        float SpeechThresholdDb, AutoGainSettings? AutoGain);

    /// <summary>
    /// Position is an index into Samples. FadeLeft is -1 while not fading, otherwise the samples of
    /// fade that remain.
    /// </summary>
    private sealed class Voice(float[] samples, float gain, ClipChannel channel)
    {
        public float[] Samples { get; } = samples;
        public float Gain { get; } = gain;
        public ClipChannel Channel { get; } = channel;
        public int Position { get; set; }
        public int FadeLeft { get; set; } = -1;
    }

    /// <summary>
    /// One clip's input: its own frame, its own processing and its own meter.
    /// </summary>
    public sealed class ClipChannel
    {
        /// <summary>Whether the clip is sounding.</summary>
        public bool Active { get; internal set; }

        internal InputProcessor Processor { get; } = new();

        public float[] Frame { get; } = new float[AudioConstants.SamplesPerFrame];
    }

    /// <summary>Enough to fade a clip out without a click: 10 ms.</summary>
    private const int FadeSamples = 480;

    /// <summary>
    /// Samples is null for a stop; Gain is already linear.
    /// </summary>
    private readonly ConcurrentQueue<(string Id, float[]? Samples, float Gain)> _commands = new();
    private readonly Dictionary<string, Voice> _voices = [];
    private readonly List<ClipChannel> _sounding = [];
    /// <summary>
    /// Concurrent because Channel is reached both from Play's caller and from ReadFrame. Entries
    /// are never removed, so a clip id keeps its channel and meter after the clip ends.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClipChannel> _channels = new();

    /// <summary>
    /// Volatile, so Apply on any thread sees a whole record.
    /// </summary>
    private volatile ProcessingSettings _settings;
}

/// <summary>One clip's port, reading the frame of its <see cref="PlayerPort.ClipChannel"/>.</summary>
public sealed class ClipPort : IAudioPort
{
    /// <summary>
    /// Reads the buffer and flags that PlayerPort.ReadFrame writes; this port produces nothing of
    /// its own.
    /// </summary>
    public ClipPort(string sourceId, PlayerPort.ClipChannel channel)
    {
        source = channel;
        EndpointId = sourceId;
        OutputLevel = new LevelAccumulator();
    }

    public string EndpointId { get; }
    /// <summary>
    /// The channel's own buffer, not a copy. After the clip stops it keeps its last frame, with
    /// InputActive false.
    /// </summary>
    public float[] InputFrame => source.Frame;

    /// <summary>The source's activity.</summary>
    public bool InputActive => source.Active;

    public bool Audible => InputActive;

    public LevelAccumulator InputLevel => source.Processor.Level;
    public LevelAccumulator OutputLevel { get; }
    public TimeSpan TimeSinceSpeech => TimeSpan.MaxValue;

    /// <summary>
    /// Empty because PlayerPort.ReadFrame fills the frame, so that call has to come first in each
    /// tick.
    /// </summary>
    public void ReadFrame() { }

    public void SendFrame(ReadOnlySpan<float> mix) { }

    /// <summary>
    /// Ignored: clip processing is set for all clips through PlayerPort.SetInputProcessing.
    /// </summary>
    public void SetInputProcessing(float gainDb, float? gateThresholdDb, float speechThresholdDb,
        AutoGainSettings? autoGain = null) { }

    private readonly PlayerPort.ClipChannel source;
}
