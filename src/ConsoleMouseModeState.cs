/*
 * Follows the escape sequences in an application's output byte by byte and keeps which
 * mouse-reporting private modes are set, so the tracking level and coordinate encoding can be
 * rebuilt as input modes. Observe drives a parser state machine whose state and partial CSI buffer
 * survive between calls, so a sequence split across chunks is still recognized. Completed CSI
 * sequences go to ApplyCsi, which updates the mode flags. Reset clears both the flags and the
 * parser state, whether it is triggered by a reset sequence in the stream or called directly.
 */
using System.Text;

namespace Hex1b;

/// <summary>
/// Tracks private mouse-reporting modes emitted by an application writing to the
/// pseudoconsole. The console host owns this because it sees the actual input byte
/// stream and can therefore preserve terminal state across client disconnects.
/// </summary>
internal sealed class ConsoleMouseModeState
{
    /// <summary>
    /// Holds the bytes of the current CSI sequence after the ESC [ introducer, up to 128 of them.
    /// </summary>
    private readonly StringBuilder _csi = new();
    private State _state;
    private bool _x10;
    private bool _normal;
    private bool _button;
    private bool _any;
    private bool _sgr;
    private bool _utf8;
    private bool _urxvt;
    /// <summary>
    /// Set when any mode change during the current Observe call altered Tracking, and cleared at
    /// the start of each call.
    /// </summary>
    private bool _trackingChanged;

    internal Input.TerminalMouseTracking Tracking =>
        Input.TerminalInputEncoder.MouseTracking(_x10, _normal, _button, _any);

    /// <summary>
    /// When several encoding modes are on, SGR wins over URXVT, which wins over UTF-8; with none
    /// set, the default encoding is used.
    /// </summary>
    internal Input.TerminalInputModes InputModes(int width, int height) => new(
        ReverseVideo: false,
        CursorVisible: false,
        BracketedPaste: false,
        Tracking,
        _sgr ? Input.TerminalMouseEncoding.Sgr : _urxvt ? Input.TerminalMouseEncoding.Urxvt : _utf8 ? Input.TerminalMouseEncoding.Utf8 : Input.TerminalMouseEncoding.Default,
        width,
        height);

    /// <summary>
    /// Returns true only if the net tracking level differs from before the chunk, so enabling 1000
    /// and disabling it again in one chunk returns false.
    /// </summary>
    internal bool Observe(ReadOnlySpan<byte> data)
    {
        var before = Tracking;
        _trackingChanged = false;
        foreach (var b in data)
        {
            // CAN and SUB abort any sequence in progress, whatever the state.
            if (b is 24 or 26)
            {
                _state = State.Ground;
                _csi.Clear();
                continue;
            }

            switch (_state)
            {
                case State.Ground when b == 27:
                    _state = State.Escape;
                    break;
                case State.Escape:
                    _state = b switch
                    {
                        (byte)'[' => State.Csi,
                        (byte)']' => State.Osc,
                        (byte)'P' or (byte)'X' or (byte)'^' or (byte)'_' => State.String,
                        27 => State.Escape,
                        _ => State.Ground
                    };
                    _csi.Clear();
                    // ESC c is a full terminal reset and clears every tracked mode.
                    if (b == 'c') Reset();
                    break;
                case State.Csi or State.CsiIgnore:
                    if (b == 27)
                    {
                        _state = State.Escape;
                        _csi.Clear();
                        continue;
                    }
                    if (_state == State.Csi)
                    {
                        // Past 128 bytes, the sequence is still consumed up to its final byte but
                        // is never applied.
                        if (_csi.Length < 128) _csi.Append((char)b);
                        else _state = State.CsiIgnore;
                    }
                    // A byte in 0x40–0x7E ends the sequence, such as the 'h' of ?1000h.
                    if (b is >= 0x40 and <= 0x7E)
                    {
                        if (_state == State.Csi) ApplyCsi();
                        _state = State.Ground;
                        _csi.Clear();
                    }
                    break;
                // Inside OSC and string sequences, an ESC may start the ESC \ terminator.
                case State.String or State.Osc when b == 27:
                    _state = _state == State.Osc ? State.OscEscape : State.StringEscape;
                    break;
                case State.String:
                    break;
                case State.StringEscape or State.OscEscape when b == '\\':
                    _state = State.Ground;
                    break;
                case State.StringEscape or State.OscEscape when b == 27:
                    break;
                // Any other byte after an ESC returns to the string body, so an embedded ESC [
                // does not start a CSI.
                case State.StringEscape or State.OscEscape:
                    _state = _state == State.OscEscape ? State.Osc : State.String;
                    break;
                // OSC may also be ended by BEL.
                case State.Osc when b == 7:
                    _state = State.Ground;
                    break;
            }
        }
        return _trackingChanged && before != Tracking;
    }

    private void ApplyCsi()
    {
        // !p is a soft reset and is handled like a full reset.
        if (_csi.Length == 2 && _csi[0] == '!' && _csi[1] == 'p')
        {
            Reset();
            return;
        }
        // Only private mode set and reset sequences such as ?1000;1006h go on. The buffer is
        // re-prefixed with ESC [ so the tokenizer sees a whole sequence.
        if (_csi.Length < 3 || _csi[0] != '?' || _csi[^1] is not 'h' and not 'l') return;
        foreach (var token in Tokens.AnsiTokenizer.Tokenize("\x1b[" + _csi))
        {
            if (token is not Tokens.PrivateModeToken { Mode: var mode, Enable: var enable }) continue;
            // Compare per mode; Observe then reports only a net change over the whole chunk.
            var previous = Tracking;
            switch (mode)
            {
                case 9: _x10 = enable; break;
                case 1000: _normal = enable; break;
                case 1002: _button = enable; break;
                case 1003: _any = enable; break;
                case 1005: _utf8 = enable; break;
                case 1006: _sgr = enable; break;
                case 1015: _urxvt = enable; break;
                case 1001: break; // highlight tracking is intentionally ignored
                case 1004: break;
            }
            _trackingChanged |= previous != Tracking;
        }
    }

    internal void Reset()
    {
        // A change is recorded only if some tracking was active, so resetting modes that are
        // already clear is not reported.
        _trackingChanged |= Tracking != Input.TerminalMouseTracking.None;
        _state = State.Ground;
        _csi.Clear();
        _x10 = _normal = _button = _any = _sgr = _utf8 = _urxvt = false;
    }

    private enum State { Ground, Escape, Csi, String, StringEscape, Osc, OscEscape, CsiIgnore }
}
