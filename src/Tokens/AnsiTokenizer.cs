using System.Globalization;

namespace Hex1b.Tokens;

internal static class AnsiTokenizer
{
    // Only DEC private mode set and reset (ESC [ ? ... h or l) yield tokens: one per numeric parameter.
    internal static IEnumerable<AnsiToken> Tokenize(string text)
    {
        if (!text.StartsWith("\u001b[?", StringComparison.Ordinal) || text[^1] is not 'h' and not 'l') yield break;
        var enable = text[^1] == 'h';
        foreach (var parameter in text[3..^1].Split(';'))
        {
            if (int.TryParse(parameter, NumberStyles.None, CultureInfo.InvariantCulture, out var mode))
            {
                yield return new PrivateModeToken(mode, enable);
            }
        }
    }
}
