using ZalvoTro.Core;
using ZalvoTro.Media;

namespace ZalvoTro.Server;

/// <summary>
/// Gains and levels as the configuration holds them: linear gains from off up to the top of
/// the gain range, input gains in dB inside it.
/// </summary>
public static class Levels
{
    public static float ToLinear(float db) => NoiseGate.DbToLinear(db);

    /// <summary>A linear gain from off (0) to the top of the gain range.</summary>
    public static bool IsValidGain(float gain, SystemSettings settings) =>
        float.IsFinite(gain) && gain >= 0f && gain <= ToLinear(settings.GainMaxDb) * 1.0001f;

    /// <summary>An input gain in dB inside the gain range.</summary>
    public static bool IsValidInputGain(float gainDb, SystemSettings settings) =>
        float.IsFinite(gainDb) && gainDb >= settings.GainMinDb && gainDb <= settings.GainMaxDb;

    /// <summary>Pulls every gain into the current range; returns how many changed.</summary>
    public static int ClampGains(ZalvoTroConfig config)
    {
        var settings = config.Settings;
        var max = ToLinear(settings.GainMaxDb);
        var changed = 0;
        float Linear(float gain) { var clamped = Math.Clamp(gain, 0f, max); if (clamped != gain) changed++; return clamped; }
        float Db(float gain) { var clamped = Math.Clamp(gain, settings.GainMinDb, settings.GainMaxDb); if (clamped != gain) changed++; return clamped; }

        foreach (var endpoint in config.Endpoints)
        {
            endpoint.MasterGain = Linear(endpoint.MasterGain);
            endpoint.InputGainDb = Db(endpoint.InputGainDb);
            foreach (var key in endpoint.Keys) key.ListenGain = Linear(key.ListenGain);
            foreach (var clip in endpoint.Player?.Clips ?? new()) clip.GainDb = Db(clip.GainDb);
        }
        foreach (var route in config.FixedRoutes) route.Gain = Linear(route.Gain);
        return changed;
    }

    /// <summary>The system's speech threshold, moved by the endpoint's own offset.</summary>
    public static float SpeechThresholdDb(SystemSettings settings, EndpointConfig endpoint) =>
        settings.SpeechThresholdDb + endpoint.SpeechThresholdOffsetDb;

    /// <summary>The automatic gain an endpoint runs with, or null when it has none.</summary>
    public static AutoGainSettings? AutoGain(SystemSettings settings, EndpointConfig endpoint) =>
        endpoint.Agc
            ? new AutoGainSettings(endpoint.AgcTargetDb ?? settings.AgcTargetDb, settings.AgcMaxGainDb,
                settings.AgcMaxCutDb, settings.AgcSpeedDbPerSecond, settings.AgcActivityDb)
            : null;
}

/// <summary>Colours as the configuration holds them.</summary>
public static partial class Colors
{
    [System.Text.RegularExpressions.GeneratedRegex("^#[0-9A-Fa-f]{6}$")]
    private static partial System.Text.RegularExpressions.Regex Hex();

    /// <summary>#RRGGBB, or none.</summary>
    public static bool IsValid(string? color) => string.IsNullOrEmpty(color) || Hex().IsMatch(color);
}
