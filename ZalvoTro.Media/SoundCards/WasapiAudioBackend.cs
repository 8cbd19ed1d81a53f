/*
 * Opens Windows audio endpoints through NAudio in shared, event-driven mode, at each device's own
 * mix rate and channel count but as 32-bit float, and lists active endpoints with a format cached
 * per device id until any device notification clears it. Open builds and initializes the client,
 * then hands device and client to a private Stream, which runs one background thread per stream.
 * That thread waits on the client's event and either passes captured interleaved samples to the
 * capture callback or has the render callback add into a cleared device buffer. Errors while
 * running reach Failed as text from Explain, unless the stream is being disposed. Without an
 * enumerator, Problem is set, the list is empty and opening throws.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// Windows audio over WASAPI, by way of NAudio.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class WasapiAudioBackend : IAudioDeviceBackend
{
    // 20 ms of buffer per device, in 100 ns units.
    private const long BufferDuration = 200_000L;
    private readonly ILogger _logger;
    private readonly MMDeviceEnumerator? _enumerator;
    private readonly MMDeviceNotificationClient? _notifications;
    /// <summary>
    /// Filled lazily by ListDevices and emptied by OnChanged; Open reads the format from the client
    /// itself and never uses this.
    /// </summary>
    private readonly ConcurrentDictionary<string, (int Channels, int Rate)> _formats = new();  // per device, for the list

    [DllImport("avrt.dll", EntryPoint = "AvSetMmThreadCharacteristics", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern nint AvSetMmThreadCharacteristics(string taskName, ref uint taskIndex);

    [DllImport("avrt.dll", EntryPoint = "AvRevertMmThreadCharacteristics", SetLastError = true)]
    private static extern bool AvRevertMmThreadCharacteristics(nint handle);

    public WasapiAudioBackend(ILogger logger)
    {
        _logger = logger;
        // If the enumerator is made but the notification client fails, listing and opening still
        // work, but DevicesChanged is never raised and the format cache is never cleared.
        try
        {
            _enumerator = new MMDeviceEnumerator();
            // Handlers are not posted to a synchronization context, so DevicesChanged subscribers
            // are called on whatever thread delivers the notification.
            _notifications = _enumerator.CreateNotificationClient(useSynchronizationContext: false);
            _notifications.DeviceAdded += (_, _) => OnChanged();
            _notifications.DeviceRemoved += (_, _) => OnChanged();
            _notifications.DeviceStateChanged += (_, _) => OnChanged();
            _notifications.PropertyValueChanged += (_, _) => OnChanged();
        }
        catch (Exception ex)
        {
            Problem = "Windows audio is not available (" + ex.Message + ")";
            _logger.LogWarning(ex, "Sound cards: Windows audio is not available.");
        }
    }

    public event Action? DevicesChanged;
    public string? Problem { get; }

    private void OnChanged()
    {
        // Cleared before raising, so a listener that calls ListDevices from DevicesChanged probes
        // the formats again and sees a rate changed in the sound panel.
        _formats.Clear();
        DevicesChanged?.Invoke();
    }

    public IReadOnlyList<AudioDeviceInfo> ListDevices()
    {
        if (_enumerator is null)
        {
            return Array.Empty<AudioDeviceInfo>();
        }
        var devices = new List<AudioDeviceInfo>();
        // Disabled and unplugged endpoints are left out; each MMDevice is disposed after its entry
        // is built, whether or not the probe worked.
        foreach (MMDevice device in _enumerator.EnumerateAudioEndPoints(DataFlow.All, DeviceState.Active))
        {
            using (device)
            {
                try
                {
                    (int channels, int rate) = _formats.GetOrAdd(device.ID, _ =>
                    {
                        using AudioClient probe = device.CreateAudioClient();   // only to read the format
                        return (probe.MixFormat.Channels, probe.MixFormat.SampleRate);
                    });
                    devices.Add(new AudioDeviceInfo(device.ID, device.FriendlyName,
                        device.DataFlow == DataFlow.Capture ? AudioDirection.Input : AudioDirection.Output, channels, rate));
                }
                catch (Exception ex)
                {
                    // An endpoint mid-removal can answer that its format is not there any more.
                    _logger.LogDebug(ex, "Sound cards: '{Id}' left out of the list.", device.ID);
                }
            }
        }
        // Sorted by friendly name, ignoring case, so inputs and outputs are interleaved by name
        // rather than grouped by direction.
        return devices.OrderBy(static d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public IAudioStream OpenCapture(string deviceId, CaptureCallback onAudio) =>
        Open(deviceId, onAudio, null);

    public IAudioStream OpenRender(string deviceId, RenderCallback fill) => Open(deviceId, null, fill);

    /// <summary>
    /// Exactly one callback is non-null, and the Stream decides capture or render by which one is
    /// set. On success the Stream owns device and client; on failure both are disposed here.
    /// </summary>
    private Stream Open(string deviceId, CaptureCallback? capture, RenderCallback? render)
    {
        if (_enumerator is null)
        {
            throw new AudioDeviceException(Problem ?? "Windows audio is not available");
        }
        MMDevice device;
        try
        {
            device = _enumerator.GetDevice(deviceId);
        }
        catch (Exception)
        {
            // Any lookup failure, such as an unknown id or a vanished endpoint, gives this one
            // message.
            throw new AudioDeviceException("the device is not there");
        }
        // Starts as the id, so a failure while reading the friendly name still names something in
        // the message.
        string name = deviceId;
        AudioClient? client = null;
        try
        {
            name = device.FriendlyName;
            client = device.CreateAudioClient();
            WaveFormat source = client.MixFormat;
            // Same rate and channel count as the engine's mix format; a 44.1 kHz stereo mix gives
            // a 44100 Hz two-channel float stream, and that rate becomes the Stream's SampleRate.
            var format = new WaveFormatExtensible(source.SampleRate, 32, source.Channels, 0);  // 32-bit float

            if (client.SupportsAudioClient2)
            {
                // Raw streaming, past the system's effect processing, where the driver allows it.
                try
                {
                    client.SetClientProperties(AudioStreamCategory.Other, AudioClientStreamOptions.Raw);
                }
                catch (Exception)
                {
                    // Refused: the ordinary path is used.
                }
            }
            // Event-driven shared mode: the handle set in the Stream constructor is signalled
            // whenever buffer space or captured data is ready; AutoConvertPcm with
            // SrcDefaultQuality lets Windows convert if the float format differs from the
            // engine's.
            client.Initialize(AudioClientShareMode.Shared,
                AudioClientStreamFlags.EventCallback | AudioClientStreamFlags.AutoConvertPcm | AudioClientStreamFlags.SrcDefaultQuality,
                BufferDuration, 0, format, Guid.Empty);
            return new Stream(this, name, device, client, format.Channels, format.SampleRate, capture, render);
        }
        catch (Exception ex)
        {
            client?.Dispose();
            device.Dispose();
            throw new AudioDeviceException(Explain(name, ex));
        }
    }

    /// <summary>
    /// The HRESULT is compared as unsigned; codes not listed fall back to the exception's own
    /// message.
    /// </summary>
    internal static string Explain(string name, Exception ex) => (uint)ex.HResult switch
    {
        0x80070005 => $"Windows does not let the server use '{name}' (Settings, Privacy, Microphone: let desktop apps access your microphone)",
        0x8889000A => $"'{name}' is used exclusively by another program",
        0x88890004 => $"'{name}' was removed or changed",
        0x88890008 => $"'{name}' does not take 32-bit float audio",
        0x88890010 => "the Windows audio service is not running",
        _ => $"'{name}' could not be opened ({ex.Message})"
    };

    public void Dispose()
    {
        _notifications?.Dispose();
        _enumerator?.Dispose();
    }

    private sealed class Stream : IAudioStream
    {
        private readonly WasapiAudioBackend _owner;
        private readonly string _name;
        private readonly MMDevice _device;
        private readonly AudioClient _client;
        private readonly CaptureCallback? _capture;  // exactly one of these is set
        private readonly RenderCallback? _render;
        private readonly Thread _thread;
        private volatile bool _stopping;
        private readonly AutoResetEvent _ready = new(false);

        public Stream(WasapiAudioBackend owner, string name, MMDevice device, AudioClient client,
            int channels, int rate, CaptureCallback? capture, RenderCallback? render)
        {
            _owner = owner;
            _name = name;
            _device = device;
            _client = client;
            Channels = channels;
            SampleRate = rate;
            _capture = capture;
            _render = render;
            // The event handle must be given to the client before Start; the thread is started
            // last so every field is assigned before Run reads them.
            _client.SetEventHandle(_ready.SafeWaitHandle.DangerousGetHandle());
            _thread = new Thread(Run) { IsBackground = true, Name = "zalvotro-wasapi-" + (capture is null ? "out" : "in") };
            _thread.Start();
        }

        public int Channels { get; }

        public int SampleRate { get; }

        public event Action<string>? Failed;

        private void Run()
        {
            // Registers the thread with the multimedia class scheduler as a pro audio task.
            uint taskIndex = 0;
            // Returns zero when registration fails; the thread then runs at normal priority and
            // nothing is reverted.
            nint task = AvSetMmThreadCharacteristics("Pro Audio", ref taskIndex);
            try
            {
                if (_render is not null)
                {
                    RenderLoop();
                }
                else
                {
                    CaptureLoop();
                }
            }
            catch (Exception ex) when (!_stopping)
            {
                // Reached only while not stopping; errors raised after Dispose set the flag fall
                // to the next catch, so a requested stop never raises Failed.
                _owner._logger.LogWarning(ex, "Sound cards: '{Name}' stopped.", _name);
                Failed?.Invoke(Explain(_name, ex));
            }
            catch (Exception)
            {
                // Stopping: the device may be going with it.
            }
            finally
            {
                try
                {
                    // Runs on every exit, including a failure, so the device stops pulling or
                    // pushing audio.
                    _client.Stop();
                }
                catch (Exception)
                {
                    // Already gone.
                }
                if (task != nint.Zero)
                {
                    AvRevertMmThreadCharacteristics(task);
                }
            }
        }

        private void CaptureLoop()
        {
            AudioCaptureClient reader = _client.AudioCaptureClient;
            // Four bytes per float sample, so a stereo frame is 8 bytes.
            int bytesPerFrame = Channels * 4;
            float[] scratch = Array.Empty<float>();
            _client.Start();
            while (!_stopping)
            {
                // The 100 ms timeout keeps the stop flag checked even if the device stops
                // signalling.
                _ready.WaitOne(100);
                // Drains every packet queued since the last wake-up before waiting again.
                while (!_stopping && reader.GetNextPacketSize() > 0)
                {
                    using CaptureBufferLease lease = reader.GetBufferLease(bytesPerFrame);
                    int samples = lease.FrameCount * Channels;
                    // A silent packet's bytes are not read; scratch only grows and is never
                    // written, so it is all zeros.
                    if ((lease.Flags & AudioClientBufferFlags.Silent) != 0)
                    {
                        // Silence costs no copy: zeros it is.
                        if (scratch.Length < samples)
                        {
                            scratch = new float[samples];
                        }
                        _capture!(scratch.AsSpan(0, samples), Channels);
                    }
                    else
                    {
                        // The span points into the leased device buffer, which is released when
                        // the lease is disposed at the end of this iteration; the callback must
                        // not keep it.
                        _capture!(MemoryMarshal.Cast<byte, float>(lease.Buffer).Slice(0, samples), Channels);
                    }
                }
            }
        }

        private void RenderLoop()
        {
            AudioRenderClient writer = _client.AudioRenderClient;
            int bytesPerFrame = Channels * 4;
            // In frames, not bytes or samples.
            int size = _client.BufferSize;
            // The whole device buffer starts out silent.
            using (var silence = writer.GetBufferLease(size, bytesPerFrame))
            {
                // Fills the whole buffer with zeros before Start, so the first period played is
                // silence rather than leftover memory.
                silence.Buffer.Clear();
            }
            _client.Start();
            while (!_stopping)
            {
                _ready.WaitOne(100);
                // Frames the device can take now; with a 960-frame buffer and 480 queued, 480
                // frames, which is 960 floats in stereo.
                int free = size - _client.CurrentPadding;
                if (free <= 0)
                {
                    continue;
                }
                if (_stopping)
                {
                    break;    // Dispose joins this thread: no buffer is waited for once it is asked to
                }
                using RenderBufferLease lease = writer.GetBufferLease(free, bytesPerFrame);
                // Cleared first because render callbacks add into the buffer, as OutputTap.Render
                // does with +=, so several taps can mix into one output.
                lease.Buffer.Clear();
                _render!(MemoryMarshal.Cast<byte, float>(lease.Buffer).Slice(0, free * Channels), Channels);
            }
        }

        public void Dispose()
        {
            // Set before signalling, so the woken thread sees the flag and leaves its loop before
            // Join waits up to a second.
            _stopping = true;
            _ready.Set();
            _thread.Join(1000);
            _client.Dispose();
            _device.Dispose();
            _ready.Dispose();
        }
    }
}
