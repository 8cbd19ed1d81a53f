/*
 * Drives the key engine with press and release times in milliseconds against a 300 ms latch
 * threshold. In every case asserted here, a down or up call returns true exactly when it turns the
 * key on or off.
 */
using ZalvoTro.Core;

namespace ZalvoTro.Tests.Core;

public class KeyEngineTests
{
    private const int Threshold = 300;
    private readonly KeyEngine _keys = new();

    private bool Down(int key, int ms) => _keys.HandleDown("A", key, TimeSpan.FromMilliseconds(ms));
    private bool Up(int key, int ms, bool latch = true) =>
        _keys.HandleUp("A", key, TimeSpan.FromMilliseconds(ms), Threshold, latch);

    [Fact]
    public void ShortPress_Latches_UnlessLatchIsDisabled()
    {
        Down(0, 0);
        // The key is held 100 ms, under the 300 ms threshold, so it latches on and the release
        // changes nothing.
        Assert.False(Up(0, 100));
        Assert.True(_keys.IsLatched("A", 0));

        Down(1, 0);
        Assert.True(Up(1, 100, latch: false));
        Assert.False(_keys.IsActive("A", 1));
    }

    [Fact]
    public void HoldPastThreshold_ReleasesOnUp()
    {
        Assert.True(Down(0, 0));
        Assert.True(_keys.IsActive("A", 0));
        Assert.True(Up(0, 500));
        Assert.False(_keys.IsActive("A", 0));
    }

    [Fact]
    public void PressingALatchedKey_TurnsItOff()
    {
        Down(0, 0);
        Up(0, 100);
        Assert.False(Down(0, 1000));
        // The second press of a latched key returns false. Its release 100 ms later turns the key
        // off, even though that was a short press.
        Assert.True(Up(0, 1100));
        Assert.False(_keys.IsActive("A", 0));
    }

    [Fact]
    public void ReleaseHeld_RestoresTheStateBeforeThePress()
    {
        Down(0, 0);
        Up(0, 100);
        Down(0, 1000);  // latched key held again
        Down(1, 1000);  // fresh key held

        // ReleaseHeld cancels both presses still held on A: key 0 falls back to latched, and key 1
        // falls back to off.
        Assert.True(_keys.ReleaseHeld("A"));
        Assert.True(_keys.IsLatched("A", 0));
        Assert.False(_keys.IsActive("A", 1));
        Assert.False(Up(1, 1100));  // no longer pressed: the late up does nothing
    }
}
