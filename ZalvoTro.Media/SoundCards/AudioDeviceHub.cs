using ZalvoTro.Core;
using Microsoft.Extensions.Logging;

namespace ZalvoTro.Media.SoundCards;

/// <summary>
/// Keeps the sound card taps tied to the cards actually present.
///
/// Taps only say which card and which channel they want. The hub opens each distinct card
/// once, keeps it open while anything uses it, closes it when nothing does any more, and
/// reopens it when the operating system brings it back. All of that happens on one timer
/// thread, not in any callback.
/// </summary>
public sealed class AudioDeviceHub : IDisposable
{
    public event Action? Changed;
    public string? Problem => _backend.Problem;

    /// <summary>
    /// Asks the backend directly rather than returning the list from the last Sync.
    /// </summary>
    public IReadOnlyList<AudioDeviceInfo> ListDevicesNow() => _backend.ListDevices();

    private readonly IAudioDeviceBackend _backend;
    private readonly ILogger _logger;
    private readonly List<SoundCardTap> _taps = new();
    private readonly Dictionary<(AudioDirection, string), OpenDevice> _open = new();

    private volatile IReadOnlyList<AudioDeviceInfo> _devices = Array.Empty<AudioDeviceInfo>();

    public AudioDeviceHub(IAudioDeviceBackend backend, ILogger logger)
    {
        _backend = backend;
        _logger = logger;
        // Only passes the news on; the hub acts on it in the next Sync.
        _backend.DevicesChanged += () => Changed?.Invoke();
    }

    /// <summary>
    /// _taps is a plain list that Sync reads, so Add and Remove belong on the same thread as Sync.
    /// Nothing opens until the next Sync.
    /// </summary>
    public void Add(SoundCardTap tap) => _taps.Add(tap);

    public void Remove(SoundCardTap tap)
    {
        _taps.Remove(tap);
        // The card is closed by the next Sync, once no tap wants it.
        tap.Detach();
    }

    /// <summary>
    /// One pass: reconcile the device list, then bring every card and every tap into line
    /// with what is there. Runs on the timer thread only.
    /// </summary>
    public void Sync()
    {
        IReadOnlyList<AudioDeviceInfo> present;
        try
        {
            present = _backend.ListDevices();
        }
        catch (Exception e)
        {
            // An unreadable list counts as no devices: every tap becomes DeviceMissing and every
            // open card is closed below.
            _logger.LogWarning(e, "Sound cards: the device list could not be read.");
            present = Array.Empty<AudioDeviceInfo>();
        }
        _devices = present;

        // Which card each tap wants, with the taps grouped by card.
        var wanted = new Dictionary<(AudioDirection, string), (AudioDeviceInfo Info, List<SoundCardTap> Taps)>();
        foreach (var tap in _taps)
        {
            var info = Find(present, tap);
            if (info is null)
            {
                tap.Detach();
                tap.SetState(TapState.DeviceMissing, _backend.Problem ?? $"the {(tap.Direction == AudioDirection.Input ? "input" : "output")} device '{tap.DeviceName}' is not there");
                continue;
            }
            // Keyed by direction as well as id, so an input and an output sharing an id are opened
            // separately.
            var key = (info.Direction, info.Id);
            if (!wanted.TryGetValue(key, out var entry))
                wanted[key] = entry = (info, new List<SoundCardTap>());
            entry.Taps.Add(tap);
        }

        // Cards open for a tap that left, or whose format changed, go first.
        foreach (var (key, device) in _open.ToList())
        {
            // A card is kept only while it is still wanted, has not failed, and has the same
            // channel count and rate. Otherwise it is closed here and reopened in the loop below,
            // so a failed card is retried on every pass.
            if (wanted.TryGetValue(key, out var entry)
                && device.Failure is null
                && entry.Info.Channels == device.Info.Channels
                && entry.Info.SampleRate == device.Info.SampleRate)
                continue;
            Close(key, device);
        }

        // Cards that now need to be open.
        foreach (var (key, entry) in wanted)
        {
            // A card that failed to open is not stored, so the next Sync tries again.
            if (!_open.TryGetValue(key, out var device))
            {
                device = Open(entry.Info);
                if (device is null) continue; // marked failed on each of its taps
                _open[key] = device;
            }
            // Runs on every pass, even for a card already open, so taps that arrived join it and
            // taps that left drop out.
            Wire(device, entry.Taps);
        }
    }

    private static AudioDeviceInfo? Find(IReadOnlyList<AudioDeviceInfo> devices, SoundCardTap tap)
    {
        // Ids match without regard to case. Names match exactly, and only when one card alone has
        // the name; two cards with the same name leave the tap DeviceMissing.
        var forDirection = devices.Where(d => d.Direction == tap.Direction).ToList();
        var found = forDirection.FirstOrDefault(d => string.Equals(d.Id, tap.DeviceId, StringComparison.OrdinalIgnoreCase));
        if (found != null) return found;

        // Identified by name, and there is only one card with that name.
        if (forDirection.Count(d => d.Name == tap.DeviceName) != 1) return null;
        return forDirection.First(d => d.Name == tap.DeviceName);
    }

    private OpenDevice? Open(AudioDeviceInfo info)
    {
        // Made before the stream so the callbacks can capture it. Until Wire fills Inputs and
        // Outputs, audio arriving in the callbacks reaches no tap.
        var device = new OpenDevice(info);
        try
        {
            device.Stream = info.Direction == AudioDirection.Input
                ? _backend.OpenCapture(info.Id, (audio, channels) => OnCapture(device, audio, channels))
                : _backend.OpenRender(info.Id, (audio, channels) => OnRender(device, audio, channels));
        }
        catch (Exception e)
        {
            // A backend exception's message is shown as it is; any other exception is wrapped with
            // the card's name.
            var reason = e is AudioDeviceException ? e.Message : $"'{info.Name}' could not be opened ({e.Message})";
            foreach (var tap in _taps.Where(t => Find(_devices, t) == info))
            {
                tap.Detach();
                tap.SetState(TapState.Failed, reason);
            }
            _logger.LogWarning("Sound cards: {Reason}", reason);
            return null;
        }

        // May run on the stream's own thread. It only stops the taps and records the failure; the
        // next Sync sees Failure and closes and reopens the card.
        device.Stream.Failed += reason =>
        {
            device.Failure = reason;
            foreach (var tap in device.Inputs.Cast<SoundCardTap>().Concat(device.Outputs))
            {
                tap.Detach();
                tap.SetState(TapState.Failed, reason);
            }
            Changed?.Invoke();
        };

        _logger.LogInformation("Sound cards: {Direction} '{Name}' open ({Channels} channels, {Rate} Hz).",
            info.Direction == AudioDirection.Input ? "input" : "output",
            info.Name, device.Stream.Channels, device.Stream.SampleRate);
        return device;
    }

    private static void Wire(OpenDevice device, List<SoundCardTap> taps)
    {
        var stream = device.Stream!;
        var accepted = new List<SoundCardTap>();
        foreach (var tap in taps)
        {
            // Example: a two-channel tap starting at channel 2 needs channel 3, so on a
            // two-channel card it is refused.
            if (tap.LastChannel > stream.Channels)
            {
                tap.Detach();
                tap.SetState(TapState.ChannelMissing, $"'{device.Info.Name}' has {stream.Channels} channels, channel {tap.LastChannel} is not there");
                continue;
            }
            tap.Attach(stream.SampleRate, stream.Channels);
            tap.SetState(TapState.Running, null);
            accepted.Add(tap);
        }
        // The taps are attached before the arrays are published, so a callback never reaches a tap
        // with rate 0. Each array is replaced whole, and a callback runs over the one it read.
        device.Inputs = accepted.OfType<InputTap>().ToArray();
        device.Outputs = accepted.OfType<OutputTap>().ToArray();
    }

    private void Close((AudioDirection, string) key, OpenDevice device)
    {
        _open.Remove(key);
        // Emptied before Dispose, so a callback still in flight finds no taps.
        device.Inputs = Array.Empty<InputTap>();
        device.Outputs = Array.Empty<OutputTap>();
        try { device.Stream?.Dispose(); }
        catch (Exception e) { _logger.LogDebug(e, "Sound cards: closing '{Name}' failed.", device.Info.Name); }
        _logger.LogInformation("Sound cards: '{Name}' closed.", device.Info.Name);
    }

    private static void OnCapture(OpenDevice device, ReadOnlySpan<float> audio, int channels)
    {
        // 0 while Stream is not yet assigned; Inputs is empty then anyway.
        var rate = device.Stream?.SampleRate ?? 0;
        foreach (var input in device.Inputs) input.Capture(audio, channels, rate);
    }

    private static void OnRender(OpenDevice device, Span<float> audio, int channels)
    {
        foreach (var output in device.Outputs) output.Render(audio, channels);
    }

    public void Dispose()
    {
        foreach (var (key, device) in _open.ToList()) Close(key, device);
        _backend.Dispose();
    }

    private sealed class OpenDevice
    {
        public OpenDevice(AudioDeviceInfo info)
        {
            Info = info;
            Inputs = Array.Empty<InputTap>();
            Outputs = Array.Empty<OutputTap>();
        }
        public AudioDeviceInfo Info { get; }
        public IAudioStream? Stream { get; set; }
        public volatile InputTap[] Inputs;
        public volatile OutputTap[] Outputs;
        public volatile string? Failure;
    }
}
