/*
 * Abstract base for tokens parsed from terminal control sequences.
 */
namespace Hex1b.Tokens;

internal abstract record AnsiToken;
