/*
 * Finds the single ordinal occurrence of some text inside a string, optionally pinned by exact
 * prefix or suffix text right beside it, and builds HTML clipboard bytes with byte offsets in the
 * header. Find rejects empty text, more than one qualifying occurrence, or none.
 */
using System.Globalization;
using System.Text;

namespace FentaVel.Cua.Protocol;

public readonly record struct TextMatch(int Start, int Length);

public static class TextSelection
{
    public static TextMatch Find(string value, string text, string? prefix, string? suffix)
    {
        if (text.Length == 0)
            throw new NativeFailure("INVALID_ARGUMENT", "Selection text must not be empty");

        TextMatch? selected = null;
        for (int start = 0; start <= value.Length - text.Length;)
        {
            int index = value.IndexOf(text, start, StringComparison.Ordinal);
            if (index < 0) break;
            int end = index + text.Length;
            // A non-null prefix must end exactly where the match starts, so a match at index zero
            // fails unless the prefix is empty.
            bool beforeMatches = prefix is null || (index >= prefix.Length && value.AsSpan(index - prefix.Length, prefix.Length).SequenceEqual(prefix));
            bool afterMatches = suffix is null || (end + suffix.Length <= value.Length && value.AsSpan(end, suffix.Length).SequenceEqual(suffix));
            if (beforeMatches && afterMatches)
            {
                if (selected is not null) throw new NativeFailure("AMBIGUOUS_TEXT", "Add immediately adjacent prefix or suffix text");
                selected = new TextMatch(index, text.Length);
            }
            // Advancing by one counts overlapping matches: "aa" in "aaa" hits 0 and 1, giving
            // AMBIGUOUS_TEXT.
            start = index + 1;
        }
        return selected ?? throw new NativeFailure("TEXT_NOT_FOUND", "Read fresh state before selecting text");
    }
}

public static class HtmlClipboard
{
    public static byte[] Encode(string fragment)
    {
        const string template = "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        // Every offset is padded to ten digits, so zero placeholders measure the same header
        // length as the real values.
        int headerLength = Encoding.UTF8.GetByteCount(string.Format(CultureInfo.InvariantCulture, template, 0, 0, 0, 0));
        int startFragment = headerLength + Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        // Offsets count UTF-8 bytes, not characters.
        int endFragment = startFragment + Encoding.UTF8.GetByteCount(fragment);
        string header = string.Format(CultureInfo.InvariantCulture, template, headerLength,
            endFragment + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>"),
            startFragment, endFragment);
        return Encoding.UTF8.GetBytes($"{header}<html><body><!--StartFragment-->{fragment}<!--EndFragment--></body></html>\0");
    }
}
