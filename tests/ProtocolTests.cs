/*
 * Checks two protocol helpers in process. TextSelection.Find picks one occurrence of a text,
 * narrowed by an optional prefix or suffix, or throws a NativeFailure carrying a code.
 * HtmlClipboard.Encode writes a header whose offsets locate the HTML and its fragment.
 */
using System.Text;
using FentaVel.Cua.Protocol;
using Xunit;

public class ProtocolTests
{
    [Fact]
    public void FindPicksTheMatchThatThePrefixOrSuffixSinglesOut()
    {
        // Only the second "cat", at index 11, follows "a ", and only the first is followed by ",".
        Assert.Equal(new TextMatch(11, 3), TextSelection.Find("the cat, a cat", "cat", "a ", null));
        Assert.Equal(new TextMatch(4, 3), TextSelection.Find("the cat, a cat", "cat", null, ","));
    }

    [Theory]
    [InlineData("a cat, a cat", "cat", null, "AMBIGUOUS_TEXT")]
    [InlineData("a cat", "dog", null, "TEXT_NOT_FOUND")]
    [InlineData("cat", "cat", "a ", "TEXT_NOT_FOUND")]
    [InlineData("a cat", "", null, "INVALID_ARGUMENT")]
    public void FindFailsWithItsCode(string value, string text, string? prefix, string code) =>
        Assert.Equal(code, Assert.Throws<NativeFailure>(() => TextSelection.Find(value, text, prefix, null)).Code);

    [Fact]
    public void EncodeOffsetsPointAtTheHtmlAndTheFragment()
    {
        var bytes = HtmlClipboard.Encode("<b>Grüße</b>");
        // ASCII decoding keeps one char per byte, so header positions found in the text match the
        // UTF-8 byte offsets even though ü and ß take two bytes each.
        var text = Encoding.ASCII.GetString(bytes);
        int Offset(string name) => int.Parse(text.Substring(text.IndexOf(name + ":") + name.Length + 1, 10));
        Assert.Equal("<html>", Encoding.UTF8.GetString(bytes, Offset("StartHTML"), 6));
        Assert.Equal("<b>Grüße</b>", Encoding.UTF8.GetString(bytes, Offset("StartFragment"), Offset("EndFragment") - Offset("StartFragment")));
        Assert.Equal("<!--EndFragment--></body></html>", Encoding.UTF8.GetString(bytes, Offset("EndFragment"), Offset("EndHTML") - Offset("EndFragment")));
        Assert.Equal(0, bytes[^1]);
    }
}
