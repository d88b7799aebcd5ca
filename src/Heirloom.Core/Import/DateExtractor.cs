using System.Globalization;
using System.Text.RegularExpressions;
using Heirloom.Core.Models;

namespace Heirloom.Core.Import;

/// <summary>Finds the dates written in a text, as partial ISO values with the words they were read from.</summary>
public static class DateExtractor
{
    private const string Month = @"(?<month>jan(?:uary)?|feb(?:ruary)?|mar(?:ch)?|apr(?:il)?|may|june?|july?|aug(?:ust)?|sep(?:t(?:ember)?)?|oct(?:ober)?|nov(?:ember)?|dec(?:ember)?)\.?";
    private const string Year = @"(?<year>1[6-9]\d\d|20\d\d)";
    private const string Day = @"(?<day>[0-3]?\d)(?:st|nd|rd|th)?";

    // Most specific first: a span taken by one form isn't read again by a later one.
    private static readonly Regex[] Forms =
    [
        new($@"\b{Year}-(?<mm>[01]\d)(?:-(?<dd>[0-3]\d))?\b"),
        new($@"\b{Day}\s+(?:of\s+)?{Month},?\s+{Year}\b", RegexOptions.IgnoreCase),
        new($@"\b{Month}\s+{Day},?\s+{Year}\b", RegexOptions.IgnoreCase),
        new($@"\b{Month},?\s+{Year}\b", RegexOptions.IgnoreCase),
        new(@"\b(?<year>1[89]\d\d|20\d\d)\b"),
    ];

    /// <summary>The dates in the text, in the order they are written, each value once.</summary>
    public static IReadOnlyList<ItemDate> Extract(string text, long itemId)
    {
        var found = new List<(int At, ItemDate Date)>();
        var taken = new bool[text.Length];
        foreach (var form in Forms)
            foreach (Match m in form.Matches(text))
            {
                if (Enumerable.Range(m.Index, m.Length).Any(i => taken[i])) continue;
                // An impossible date such as "31 February 1931" keeps its words from the shorter forms.
                Array.Fill(taken, true, m.Index, m.Length);
                if (ValueOf(m) is { } value)
                    found.Add((m.Index, new ItemDate { ItemId = itemId, Value = value, Source = m.Value, Extracted = true }));
            }
        return found.OrderBy(f => f.At).Select(f => f.Date).DistinctBy(d => d.Value).ToList();
    }

    private static string? ValueOf(Match m)
    {
        var year = int.Parse(m.Groups["year"].Value);
        if (year > DateTime.Now.Year) return null;
        int? month = m.Groups["mm"].Success ? int.Parse(m.Groups["mm"].Value)
            : m.Groups["month"].Success ? MonthNumber(m.Groups["month"].Value) : null;
        var dayGroup = m.Groups["dd"].Success ? m.Groups["dd"] : m.Groups["day"];
        int? day = dayGroup.Success ? int.Parse(dayGroup.Value) : null;
        if (month is null) return $"{year:0000}";
        if (month is < 1 or > 12) return null;
        if (day is null) return $"{year:0000}-{month:00}";
        return day >= 1 && day <= DateTime.DaysInMonth(year, month.Value) ? $"{year:0000}-{month:00}-{day:00}" : null;
    }

    private static int MonthNumber(string name) =>
        Array.FindIndex(CultureInfo.InvariantCulture.DateTimeFormat.MonthNames,
            n => n.StartsWith(name[..3], StringComparison.OrdinalIgnoreCase)) + 1;

    /// <summary>"2 May 1931", "May 1931" or "1931"; anything else as it is.</summary>
    public static string Pretty(string value)
    {
        var parts = value.Split('-');
        if (parts.Length is < 1 or > 3 || !parts.All(p => int.TryParse(p, out _))) return value;
        var month = parts.Length > 1 ? CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(int.Parse(parts[1])) : "";
        return parts.Length switch
        {
            1 => parts[0],
            2 => $"{month} {parts[0]}",
            _ => $"{int.Parse(parts[2])} {month} {parts[0]}",
        };
    }
}
