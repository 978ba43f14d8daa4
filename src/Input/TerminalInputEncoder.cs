namespace Hex1b.Input;

internal static class TerminalInputEncoder
{
    // The most inclusive mode that is set wins.
    internal static TerminalMouseTracking MouseTracking(bool x10, bool normal, bool button, bool any) =>
        any ? TerminalMouseTracking.Any
        : button ? TerminalMouseTracking.Button
        : normal ? TerminalMouseTracking.Normal
        : x10 ? TerminalMouseTracking.X10
        : TerminalMouseTracking.None;
}
