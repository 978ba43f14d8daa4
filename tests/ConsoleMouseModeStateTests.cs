/*
 * Feeds terminal output to ConsoleMouseModeState and checks its tracking level, mouse encoding and
 * reported modes, including sequences split across calls, encoding precedence, resets, and
 * rejection of hidden or malformed mode sets.
 */
using System.Text;

namespace Hex1b;

public sealed class ConsoleMouseModeStateTests
{
    private const string Esc = "\u001b";
    private const string Csi = Esc + "[";

    /// <summary>
    /// Latin-1 maps each char below 256 to one byte, so escape and control characters reach Observe
    /// as single bytes.
    /// </summary>
    private static bool Observe(ConsoleMouseModeState state, string output) =>
        state.Observe(Encoding.Latin1.GetBytes(output));

    /// <summary>
    /// Expected snapshot with reverse video, cursor and bracketed paste all off and an 80 by 24
    /// window.
    /// </summary>
    private static Input.TerminalInputModes Modes(Input.TerminalMouseTracking tracking, Input.TerminalMouseEncoding encoding) =>
        new(false, false, false, tracking, encoding, 80, 24);

    [Fact]
    public void TracksTheMouseModeFromTheOutputStream()
    {
        var state = new ConsoleMouseModeState();
        Assert.True(Observe(state, Csi + "?1000h"));
        Assert.Equal(Input.TerminalMouseTracking.Normal, state.Tracking);
        // Setting only an encoding is expected to return false, so the result follows changes to
        // the tracking level.
        Assert.False(Observe(state, Csi + "?1006h"));
        // The sequence is cut after ?10, and the next chunk completes it as ?1003;1006h, raising
        // tracking to Any.
        Assert.False(Observe(state, Csi + "?10"));
        Assert.True(Observe(state, "03;1006h"));
        Assert.Equal(Input.TerminalMouseTracking.Any, state.Tracking);
        Assert.True(Observe(state, Csi + "?1003l"));
        Assert.Equal(Input.TerminalMouseTracking.Normal, state.Tracking);
        // Clearing and setting 1000 in one chunk leaves the level unchanged, so false is expected.
        Assert.False(Observe(state, Csi + "?1000l" + Csi + "?1000h"));
    }

    [Fact]
    public void ReportsTheInputModesWithTheEncodingByPrecedence()
    {
        var state = new ConsoleMouseModeState();
        Assert.Equal(Modes(Input.TerminalMouseTracking.None, Input.TerminalMouseEncoding.Default), state.InputModes(80, 24));
        Observe(state, Csi + "?9;1005h");
        Assert.Equal(Modes(Input.TerminalMouseTracking.X10, Input.TerminalMouseEncoding.Utf8), state.InputModes(80, 24));
        // 1005 stays set, so Urxvt winning shows 1015 outranks 1005, and Sgr next outranks both.
        Observe(state, Csi + "?1015h");
        Assert.Equal(Input.TerminalMouseEncoding.Urxvt, state.InputModes(80, 24).MouseEncoding);
        Observe(state, Csi + "?1006h");
        Assert.Equal(Input.TerminalMouseEncoding.Sgr, state.InputModes(80, 24).MouseEncoding);
    }

    /// <summary>
    /// Covers a full reset (ESC c), a soft reset (CSI ! p) and a direct Reset call.
    /// </summary>
    [Theory]
    [InlineData(Esc + "c")]
    [InlineData(Csi + "!p")]
    [InlineData(null)]
    public void ResetClearsEveryModeAndEncoding(string? reset)
    {
        var state = new ConsoleMouseModeState();
        Observe(state, Csi + "?1006h");
        if (reset is not null)
        {
            // With tracking still None, the reset returns false but must still clear the Sgr
            // encoding.
            Assert.False(Observe(state, reset));
            Assert.Equal(Modes(Input.TerminalMouseTracking.None, Input.TerminalMouseEncoding.Default), state.InputModes(80, 24));
        }
        Observe(state, Csi + "?9;1000;1002;1003;1005;1006;1015h");
        if (reset is null) state.Reset();
        else Assert.True(Observe(state, reset));
        Assert.Equal(Modes(Input.TerminalMouseTracking.None, Input.TerminalMouseEncoding.Default), state.InputModes(80, 24));
    }

    // Each case hides or spoils a 1000h set, then sets 9 plainly, so only X10 tracking may remain.
    [Theory]
    [InlineData(Esc + "]0;" + Csi + "?1000h\u0007" + Csi + "?9h")]
    [InlineData(Esc + "]0;" + Csi + "?1000h" + Esc + "\\" + Csi + "?9h")]
    [InlineData(Esc + "P" + Csi + "?1000h" + Esc + "\\" + Csi + "?9h")]
    [InlineData(Csi + "?1000;\u0018;9h" + Csi + "?9h")]
    [InlineData(Csi + "?0000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000000001000h" + Csi + "?9h")]
    [InlineData(Csi + "?1001;1004;9h")]
    [InlineData(Csi + "?;=;+1000; 1000;9h")]
    public void AppliesOnlyWholePlainModeSequences(string output)
    {
        var state = new ConsoleMouseModeState();
        Observe(state, output);
        Assert.Equal(Modes(Input.TerminalMouseTracking.X10, Input.TerminalMouseEncoding.Default), state.InputModes(80, 24));
    }
}
