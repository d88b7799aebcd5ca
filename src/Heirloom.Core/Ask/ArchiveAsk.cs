using System.Text;
using System.Text.RegularExpressions;
using Heirloom.Core.Catalog;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Ask;

/// <summary>A source an answer cites, as numbered in the question put to the model; Date is an ISO date value.</summary>
public sealed record AskSource(int Number, long ItemId, string Title, string? Date, string Quote);

/// <summary>Unsupported holds the numbers in the answer that none of its cited sources holds.</summary>
public sealed record AskAnswer(string Text, bool Found, IReadOnlyList<string> Unsupported, IReadOnlyList<AskSource> Sources);

/// <summary>
/// Answers a question from the archive on this PC: finds the scans that mention its words, asks the model
/// with them as numbered sources, and keeps the sources the answer cites.
/// </summary>
public sealed partial class ArchiveAsk(ArchiveCatalog catalog, HandwritingEngine engine, IProgress<string> progress)
{
    private const int MaxSources = 6, SourceLength = 2000;

    private static readonly HashSet<string> QuestionWords =
    [
        .. ("the and for are was were did does what when where which who whom whose why how they them their there " +
            "this that these those with from about into have has had any all our your you his her its ever get got").Split(' '),
    ];

    public async Task<AskAnswer> AskAsync(string question)
    {
        progress.Report("Finding the letters that mention it…");
        var words = Word().Matches(question.ToLowerInvariant()).Select(m => m.Value)
            .Where(w => w.Length > 2 && !QuestionWords.Contains(w)).Distinct().ToList();
        // Each word is searched on its own, and the scans that mention the most of them come first.
        var sources = words.SelectMany(w => catalog.Search(w, 20)).GroupBy(h => h.Item.Id)
            .OrderByDescending(g => g.Count()).Take(MaxSources).Select(g => g.First().Item)
            .Select((item, i) => (
                Number: i + 1, item.Id, Title: item.Title.Length > 0 ? item.Title : item.FileName,
                Date: catalog.DatesForItem(item.Id).OrderByDescending(d => d.Confirmed).FirstOrDefault()?.Value,
                Text: catalog.GetTranscription(item.Id)?.Text ?? ""))
            .ToList();
        if (sources.Count == 0) return new AskAnswer("Nothing in the archive mentions that.", false, [], []);

        progress.Report(sources.Count == 1 ? "Reading the letter that mentions it…" : $"Reading the {sources.Count} letters that mention it…");
        var prompt = new StringBuilder(
            "Answer the question from these letters and documents of a family archive, and from nothing else. " +
            "Each quoted line starts with its source's number; cite the sources you use like [1]. " +
            "If they don't answer it, say: Nothing found.\n");
        foreach (var s in sources)
        {
            prompt.Append($"Source [{s.Number}]: {s.Title}{(s.Date is null ? "" : ", " + s.Date)}\n");
            foreach (var line in s.Text[..Math.Min(s.Text.Length, SourceLength)].Split('\n'))
                if (line.Trim().Length > 0) prompt.Append($"> [{s.Number}] {line.Trim()}\n");
        }
        prompt.Append("Question:\n> ").Append(question.ReplaceLineEndings(" ")).Append('\n');

        var answer = await engine.RunTextAsync(prompt.ToString());
        var cited = Citation().Matches(answer).Select(m => int.Parse(m.Groups[1].Value)).ToHashSet();
        var kept = sources.Where(s => cited.Contains(s.Number)).ToList();
        if (kept.Count == 0 || answer.Contains("nothing found", StringComparison.OrdinalIgnoreCase))
            return new AskAnswer(answer.Length > 0 ? answer : "Nothing found.", false, [], []);

        var held = kept.SelectMany(s => Numbers($"{s.Title} {s.Date} {s.Text}")).Select(Plain).ToHashSet();
        var unsupported = Numbers(Citation().Replace(answer, "")).Where(n => !held.Contains(Plain(n))).Distinct().ToList();
        return new AskAnswer(answer, true, unsupported,
            kept.Select(s => new AskSource(s.Number, s.Id, s.Title, s.Date, Quote(s.Text, words))).ToList());
    }

    private static IEnumerable<string> Numbers(string text) => Number().Matches(text).Select(m => m.Value);

    /// <summary>"05" and "5" are the same number.</summary>
    private static string Plain(string number) => number.TrimStart('0') is { Length: > 0 } n ? n : "0";

    /// <summary>The sentence of the source with the most of the question's words, as it stands in the text.</summary>
    private static string Quote(string text, IReadOnlyList<string> words) =>
        Sentence().Split(text).Select(s => s.Trim()).Where(s => s.Length > 0)
            .MaxBy(s => words.Count(w => s.Contains(w, StringComparison.OrdinalIgnoreCase))) ?? "";

    [GeneratedRegex(@"[\p{L}\p{N}]+")]
    private static partial Regex Word();

    [GeneratedRegex(@"\[(\d+)\]")]
    private static partial Regex Citation();

    [GeneratedRegex(@"\d+")]
    private static partial Regex Number();

    [GeneratedRegex(@"(?<=[.!?])\s+|\n")]
    private static partial Regex Sentence();
}
