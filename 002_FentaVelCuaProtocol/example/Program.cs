using FentaVel.Cua.Protocol;

// find VALUE TEXT [PREFIX] [SUFFIX]: the match's start and length, or the failure's code and message.
// html FRAGMENT: the clipboard bytes of HtmlClipboard.Encode as text.
if (args is ["find", var value, var text, ..])
{
    try
    {
        var match = TextSelection.Find(value, text, args.Length > 3 ? args[3] : null, args.Length > 4 ? args[4] : null);
        Console.WriteLine($"start {match.Start} length {match.Length}");
    }
    catch (NativeFailure failure) { Console.WriteLine($"{failure.Code}: {failure.Message}"); return 1; }
    return 0;
}
if (args is ["html", var fragment])
{
    using var output = Console.OpenStandardOutput();
    output.Write(HtmlClipboard.Encode(fragment));
    return 0;
}
Console.Error.WriteLine("usage: find VALUE TEXT [PREFIX] [SUFFIX] | html FRAGMENT");
return 2;
