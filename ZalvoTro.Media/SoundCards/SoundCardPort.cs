using ZalvoTro.Core;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// A call member whose audio comes from one card input tap and goes to one card output tap.
/// </summary>
public sealed class SoundCardPort : IAudioPort
{
    private const int FrameSize = AudioConstants.SamplesPerFrame;

    public string EndpointId { get; }
    public InputTap? Input { get; }
    public OutputTap? Output { get; }

    public float[] InputFrame { get; }
    public bool InputActive { get; private set; }
    public bool Audible { get; private set; }
    public LevelAccumulator InputLevel => _processor.Level;
    public LevelAccumulator OutputLevel { get; }
    public TimeSpan TimeSinceSpeech => _processor.TimeSinceSpeech;

    private readonly InputProcessor _processor;

    /// <summary>
    /// Either tap may be null: the port then only sends or only receives.
    /// </summary>
    public SoundCardPort(string endpointId, InputTap? input, OutputTap? output)
    {
        EndpointId = endpointId;
        Input = input;
        Output = output;
        InputFrame = new float[FrameSize];
        OutputLevel = new LevelAccumulator();
        _processor = new InputProcessor();
    }

    /// <summary>Sets the gain, gate, speech detection and automatic gain applied to the input.</summary>
    public void SetInputProcessing(float gainDb, float? gateThresholdDb, float speechThresholdDb, AutoGainSettings? autoGain = null)
        => _processor.Set(gainDb, gateThresholdDb, speechThresholdDb, autoGain);

    public void ReadFrame()
    {
        // With too little buffered, the frame keeps its old contents and the processor does not
        // run.
        if (Input is null || !Input.Read(InputFrame))
        {
            InputActive = false;
            Audible = false;
            return;
        }
        // InputActive means a frame was read; Audible is the processor's verdict on it.
        Audible = _processor.Process(InputFrame);
        InputActive = true;
    }

    public void SendFrame(ReadOnlySpan<float> mix)
    {
        // With no output tap the mix is dropped and OutputLevel is not fed.
        if (Output is null) return;
        OutputLevel.Add(mix);
        Output.Write(mix);
    }
}
