namespace Hex1b.Input;

/// <summary>
/// The effective mouse-tracking level, ordered by how much the terminal reports.
/// </summary>
internal enum TerminalMouseTracking
{
    None,
    X10, // DEC private mode 9: presses only
    Normal, // 1000: presses and releases
    Button, // 1002: also motion while a button is held
    Any, // 1003: all motion
}
