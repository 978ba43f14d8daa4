/*
 * Wire formats a terminal may use to report mouse events.
 */
namespace Hex1b.Input;

internal enum TerminalMouseEncoding
{
    Default,
    Utf8, // 1005
    Sgr, // 1006
    Urxvt, // 1015
}
