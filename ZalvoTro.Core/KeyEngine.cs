namespace ZalvoTro.Core;

/// <summary>
/// Tracks per-key press, latch and listen-toggle state for each endpoint.
/// Pure state: no I/O and no sound.
/// </summary>
public sealed class KeyEngine
{
    /// <summary>
    /// Entries are created on first use by GetState and removed only by RemapKeys and PruneTo, so a
    /// key that was touched keeps an entry even when idle.
    /// </summary>
    private readonly Dictionary<(string EndpointId, int KeyIndex), KeyState> _states = new();
    private readonly HashSet<(string EndpointId, int KeyIndex)> _listenToggles = new();

    /// <summary>Flip a key's listen toggle. Pure state, no I/O, no sound.</summary>
    public void ToggleListen(string endpointId, int keyIndex)
    {
        var k = (endpointId, keyIndex);
        // Remove returns false when the key was absent, so one call flips the toggle either way.
        if (!_listenToggles.Remove(k)) _listenToggles.Add(k);
    }

    /// <summary>Is this key currently listen-toggled?</summary>
    public bool IsListenToggled(string endpointId, int keyIndex)
        => _listenToggles.Contains((endpointId, keyIndex));

    /// <summary>Move a key's listen toggle when its endpoint changes identity.</summary>
    public void MoveListenToggles(string oldId, string newId)
    {
        // ToList takes a copy first, because the set is changed inside the loop.
        foreach (var k in _listenToggles.Where(k => k.EndpointId == oldId).ToList())
        {
            _listenToggles.Remove(k);
            _listenToggles.Add((newId, k.KeyIndex));
        }
    }

    /// <summary>Follow a layout change, keeping each key's state where its key used to be.</summary>
    public void RemapKeys(string endpointId, IReadOnlyDictionary<int, int> oldToNew)
    {
        // Every entry for the endpoint is removed before any is re-added. Otherwise a key moving
        // onto another key's old index could be overwritten or deleted, depending on enumeration
        // order.
        var snapshot = _states.Where(s => s.Key.EndpointId == endpointId).ToList();
        foreach (var ((_, old), _) in snapshot) _states.Remove((endpointId, old));
        // A held key is carried only if it keeps its index; a held key that moves loses its state.
        // Any key missing from oldToNew loses its state too.
        foreach (var ((_, old), state) in snapshot)
            if (oldToNew.TryGetValue(old, out var moved) && (moved == old || !state.Pressed))
                _states[(endpointId, moved)] = state;

        // The listen toggle is state too.
        var toggles = _listenToggles.Where(t => t.EndpointId == endpointId).ToList();
        // Remove all, then add, for the same reason as above: two keys swapping indices must not
        // wipe each other out.
        foreach (var t in toggles)
            _listenToggles.Remove(t);
        foreach (var t in toggles)
            if (oldToNew.TryGetValue(t.KeyIndex, out var moved))
                _listenToggles.Add((endpointId, moved));
    }

    private KeyState GetState(string endpointId, int keyIndex)
    {
        var k = (endpointId, keyIndex);
        // Creating the entry here means HandleUp on a never-pressed key leaves an idle entry
        // behind.
        if (!_states.TryGetValue(k, out var s)) { s = new KeyState(); _states[k] = s; }
        return s;
    }

    /// <summary>
    /// Key pressed. Returns true if Active changed.
    /// A press always makes the key active; whether it stays active is decided on release.
    /// </summary>
    public bool HandleDown(string endpointId, int keyIndex, TimeSpan now)
    {
        var state = GetState(endpointId, keyIndex);
        state.Pressed = true;
        state.PressStarted = now;
        // Recorded so that HandleUp and ReleaseHeld can tell a fresh press from a press on an
        // already active key.
        state.ActiveBeforePress = state.Active;

        if (!state.Active) { state.Active = true; return true; }
        return false;
    }

    /// <summary>Key released. Returns true if Active changed; false also when the key was not pressed.</summary>
    public bool HandleUp(string endpointId, int keyIndex, TimeSpan now, int latchThresholdMs, bool latchEnabled)
    {
        var state = GetState(endpointId, keyIndex);
        if (!state.Pressed) return false;
        state.Pressed = false;

        var heldDuration = now - state.PressStarted;
        // A key latches only on a short tap of a key that was off. With a 300 ms threshold, a 120
        // ms tap on an inactive key stays on, and a 500 ms hold goes off. Pressing an already
        // active key always ends with it off.
        var latch = latchEnabled && heldDuration.TotalMilliseconds < latchThresholdMs && !state.ActiveBeforePress;

        if (state.Active != latch) { state.Active = latch; return true; }
        return false;
    }

    /// <summary>Release all keys for an endpoint.</summary>
    public bool ReleaseAll(string endpointId)
    {
        bool changed = false;
        // KeyState is a class and only its fields change, not the dictionary, so mutating while
        // enumerating is allowed.
        foreach (var ((id, _), state) in _states)
            if (id == endpointId && (state.Active || state.Pressed))
            { state.Active = false; state.Pressed = false; changed = true; }
        return changed;
    }

    /// <summary>Is this key active without being held, i.e. latched on?</summary>
    public bool IsLatched(string endpointId, int keyIndex)
        => _states.TryGetValue((endpointId, keyIndex), out var s) && s.Active && !s.Pressed;

    /// <summary>
    /// On focus loss, release only the keys the operator is holding, and restore them
    /// to the state they had before the press. A latched key stays on until it is
    /// pressed again; a key held at the moment of switching must not keep transmitting.
    /// </summary>
    /// <returns>True if any key's state changed.</returns>
    public bool ReleaseHeld(string endpointId)
    {
        bool changed = false;
        foreach (var ((id, _), state) in _states)
            if (id == endpointId && state.Pressed)
            {
                state.Pressed = false;
                // A press in progress is undone: a key that was off goes off again, and a latched
                // key that was pressed stays on.
                if (state.Active != state.ActiveBeforePress)
                { state.Active = state.ActiveBeforePress; changed = true; }
            }
        return changed;
    }

    /// <summary>Force a key inactive and unpressed. Returns true if it was active.</summary>
    public bool Release(string endpointId, int keyIndex)
    {
        // The result reports only a change in Active; Pressed is cleared even when the key was
        // already inactive.
        if (!_states.TryGetValue((endpointId, keyIndex), out var state) || (!state.Active && !state.Pressed)) return false;
        bool changed = state.Active;
        state.Active = false; state.Pressed = false;
        return changed;
    }

    /// <summary>
    /// Drop state for keys that no longer exist in the config, so that a reused key
    /// index does not inherit a press, a latch or a listen toggle.
    /// </summary>
    public void PruneTo(ZalvoTroConfig config)
    {
        // Each key is identified by its endpoint id and key index, the same shape used as the key
        // of both collections.
        var valid = config.Endpoints.SelectMany(e => e.Keys.Select(k => (e.Id, k.Index))).ToHashSet();
        foreach (var key in _states.Keys.Where(k => !valid.Contains(k)).ToList())
            _states.Remove(key);
        _listenToggles.RemoveWhere(k => !valid.Contains(k));
    }

    /// <summary>Is this key currently active?</summary>
    public bool IsActive(string endpointId, int keyIndex)
        => _states.TryGetValue((endpointId, keyIndex), out var s) && s.Active;

    /// <summary>True if this key may talk and is active.</summary>
    public bool IsTalking(string endpointId, KeyConfig key) =>
        KeyRights.CanTalk(key) && IsActive(endpointId, key.Index);

    /// <summary>
    /// A reference type, so changes made through GetState are seen in _states without writing back.
    /// </summary>
    private sealed class KeyState
    {
        public bool Active;
        public bool ActiveBeforePress;
        public TimeSpan PressStarted;
        public bool Pressed;
    }
}
