using System.Text.RegularExpressions;

namespace Heirloom.Core.Import;

/// <summary>Names in a text worth tagging.</summary>
public static class NameExtractor
{
    private const string Pair = @"(?<name>\p{Lu}\p{Ll}+\s+\p{Lu}\p{Ll}+(?:-\p{Lu}\p{Ll}+)?)";

    // "Dear Anna Berg", and a name on the line after a closing such as "Your loving son," or "Yours truly,".
    private static readonly Regex Greeting = new($@"\b(?:My\s+)?(?:Dear(?:est)?|Hello|Hi)\s+{Pair}\b", RegexOptions.IgnoreCase);
    private static readonly Regex Signature = new(
        $@"^[ \t]*(?:Yours|Your\s+\w+(?:\s+\w+)?|Love|With\s+love|Sincerely|Affectionately|Best\s+wishes|Kind\s+regards)\b[^\n]*,[ \t]*\r?\n[ \t]*{Pair}[ \t.]*$",
        RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>The known people's names found in the text, then the name pairs after a greeting or under a closing.</summary>
    public static IReadOnlyList<string> Extract(string text, IEnumerable<string> known)
    {
        var names = known.Where(k => k.Trim().Length > 0
            && Regex.IsMatch(text, $@"(?<!\w){Regex.Escape(k.Trim())}(?!\w)", RegexOptions.IgnoreCase)).ToList();
        foreach (var m in Greeting.Matches(text).Concat(Signature.Matches(text)))
        {
            var name = Regex.Replace(m.Groups["name"].Value, @"\s+", " ");
            // The pair must really be capitalised: IgnoreCase applies to the greeting words alone.
            if (char.IsUpper(name[0]) && char.IsUpper(name.Split(' ')[1][0])) names.Add(name);
        }
        return names.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }
}
