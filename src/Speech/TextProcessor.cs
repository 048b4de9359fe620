using System.Net;
using System.Text.RegularExpressions;

namespace MK11AccessKit.Speech;

/// <summary>
/// The game's UI text made speakable: markup tags removed and character entities decoded. Spaces
/// and newlines are left as they are, since callers read meaning into them.
/// </summary>
internal static class TextProcessor
{
    static readonly Regex Tag = new("<[^<>]*>", RegexOptions.Compiled);

    public static string Clean(string? text)
    {
        if (string.IsNullOrEmpty(text)) return "";
        return WebUtility.HtmlDecode(Tag.Replace(text, ""));
    }
}
