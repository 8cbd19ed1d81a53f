/*
 * Feeds the input processor 1 kHz sine frames at 48 kHz and measures the output. Gain, the noise
 * gate and speech detection are each checked, with the gate and auto gain passed as null where a
 * test does not need them.
 */
using ZalvoTro.Media;

namespace ZalvoTro.Tests.Media;

public class InputProcessorTests
{
    /// <summary>
    /// The sample index runs on across frames, so consecutive frames join without a phase jump.
    /// </summary>
    private static float[] Tone(float amplitude, int frame) => Enumerable.Range(0, Mixer.FrameSamples)
        .Select(i => amplitude * MathF.Sin(2 * MathF.PI * 1000 * (frame * Mixer.FrameSamples + i) / 48_000f)).ToArray();

    private static float Rms(float[] frame) => MathF.Sqrt(frame.Sum(s => s * s) / frame.Length);

    [Fact]
    public void Applies_its_gain()
    {
        var processor = new InputProcessor();
        processor.Set(gainDb: 6f, gateThresholdDb: null, speechThresholdDb: -50f, autoGain: null);
        float[] frame = [];
        for (int i = 0; i < 10; i++) processor.Process(frame = Tone(0.1f, i));

        // A sine's RMS is its amplitude over √2, about 0.0707 here, and +6 dB multiplies it by
        // about 2.0. The last of the ten frames should therefore measure about 0.141.
        Assert.Equal(0.1f / MathF.Sqrt(2) * NoiseGate.DbToLinear(6f), Rms(frame), 0.003f);
    }

    [Fact]
    public void The_gate_closes_on_silence()
    {
        var processor = new InputProcessor();
        processor.Set(0f, gateThresholdDb: -40f, speechThresholdDb: -50f, autoGain: null);
        processor.Process(Tone(0.1f, 0));
        float[] frame = [];
        // An amplitude of 0.001 is about −60 dB, below the −40 dB gate, so after 29 such frames
        // the last frame is pure silence.
        for (int i = 1; i < 30; i++) processor.Process(frame = Tone(0.001f, i));

        Assert.All(frame, s => Assert.Equal(0f, s));
    }

    [Fact]
    public void Tells_speech_from_silence()
    {
        var processor = new InputProcessor();
        processor.Set(0f, null, speechThresholdDb: -50f, autoGain: null);

        Assert.False(processor.Process(new float[Mixer.FrameSamples]));
        Assert.Equal(TimeSpan.MaxValue, processor.TimeSinceSpeech);
        Assert.True(processor.Process(Tone(0.1f, 0)));
        Assert.InRange(processor.TimeSinceSpeech, TimeSpan.Zero, TimeSpan.FromSeconds(1));
    }
}
