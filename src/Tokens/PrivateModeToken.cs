/*
 * One DEC private mode number and whether it is set.
 */
namespace Hex1b.Tokens;

internal sealed record PrivateModeToken(int Mode, bool Enable) : AnsiToken;
