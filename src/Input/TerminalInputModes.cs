/*
 * Immutable snapshot of terminal input flags and window size, compared by value.
 */
namespace Hex1b.Input;

internal sealed record TerminalInputModes(
    bool ReverseVideo,
    bool CursorVisible,
    bool BracketedPaste,
    TerminalMouseTracking MouseTracking,
    TerminalMouseEncoding MouseEncoding,
    int Width,
    int Height);
