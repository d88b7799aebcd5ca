/*
 * Guesses a text's language by counting common small words, then translates a scan's transcription
 * through the handwriting model's text-only run. TranslateAsync reads the transcription from the
 * catalog and groups its paragraphs into parts. It sends each part as its own prompt and saves the
 * joined English together with the exact source text. IsStale later compares that source text with
 * the current transcription.
 */
using System.Text.RegularExpressions;
using Heirloom.Core.Catalog;
using Heirloom.Core.Models;
using Heirloom.Core.Ocr;

namespace Heirloom.Core.Translate;

/// <summary>A language Translator.Detect can tell.</summary>
public sealed record Language(string Name);

/// <summary>Translates a scan's text to English in parts with the handwriting reader's model, on this PC.</summary>
public sealed partial class Translator(ArchiveCatalog catalog, HandwritingEngine engine)
{
    /// <summary>
    /// The merge limit for parts, in characters. Paragraphs are never split, so a single paragraph
    /// longer than this still becomes one part.
    /// </summary>
    private const int PartLength = 1200;

    /// <summary>The common small words of each language; English first, so it wins a tie.</summary>
    private static readonly (Language Language, HashSet<string> Words)[] Languages =
    [
        Words("English", "the and of to in that it was is for with as on be at by this had not but from have you my we our his her will are i"),
        Words("German", "der die das und ist nicht ich sie wir ein eine mit auf für den dem zu von sich auch es war wie aber noch nach bei uns ihr hat haben sind wird mein liebe lieber"),
        Words("Swedish", "och att det som är inte jag en ett på av för med till den har de om han men var sig från vi så kan när hade mig dig oss efter också mycket hon"),
        Words("Norwegian", "og at det som er ikke jeg en et på av for med til den har de om han men var seg fra vi så kan når hadde meg deg oss etter også mye hun hva"),
        Words("Danish", "og at det som er ikke jeg en et på af for med til den har de om han men var sig fra vi så kan når havde mig dig os efter også meget hun hvad"),
        Words("Dutch", "de het een en van ik je dat die niet is op te zijn met voor er maar om hij zij wij ook als aan bij nog naar was heb hebben uit"),
        Words("Italian", "il la di che è e non un una per con mi si lo gli le del della sono ho ha ma anche come più io noi questo cara caro"),
        Words("Polish", "i w nie się na że to z do jest jak co ale tak jestem już mnie mi za po od dla jego jej są był była bardzo kochana"),
        Words("French", "le la les de des et est un une que qui je ne pas pour dans sur avec nous vous mon ma mes il elle au aux ce cette chère cher"),
        Words("Spanish", "el la los las de y que en un una es no por con para se su al lo como más pero mi muy querida querido"),
    ];

    /// <summary>
    /// Splits on single spaces; a word repeated in the list is held once by the set.
    /// </summary>
    private static (Language, HashSet<string>) Words(string name, string words) => (new Language(name), [.. words.Split(' ')]);

    /// <summary>The language of a text other than English, or null when it is English or too short to tell.</summary>
    public static Language? Detect(string text)
    {
        // Words are runs of letters, so digits and punctuation drop out and an apostrophe splits a
        // word in two.
        var words = WordPattern().Matches(text.ToLowerInvariant()).Select(m => m.Value).ToList();
        if (words.Count < 6) return null;
        // Each occurrence of a word in the text counts, and MaxBy keeps the first of equal counts,
        // so English wins a tie.
        var (language, hits) = Languages.Select(l => (l.Language, Hits: words.Count(l.Words.Contains)))
            .MaxBy(l => l.Hits);
        // Example: 30 words with 5 German hits pass (5 >= 3 and 5 >= 4.5); 4 hits would not.
        return hits >= 3 && hits >= words.Count * 0.15 && language.Name != "English" ? language : null;
    }

    /// <summary>True when the scan's text has changed since the translation was made from it.</summary>
    public bool IsStale(Translation t) => catalog.GetTranscription(t.ItemId)?.Text != t.SourceText;

    /// <summary>Translates the scan's text paragraph by paragraph, reporting each part (Step from zero), and saves it.</summary>
    public async Task TranslateAsync(long itemId, IProgress<(int Step, int Total)> progress)
    {
        var source = catalog.GetTranscription(itemId)?.Text ?? "";
        if (source.Trim().Length == 0) throw new InvalidOperationException("This scan has no text to translate yet.");
        // An English or unclear text is still translated, and is named "another language" in the
        // prompt.
        var language = Detect(source)?.Name ?? "another language";

        var parts = new List<string>();
        // Paragraphs split on blank lines are merged forward while the last part plus the next
        // paragraph stays under PartLength; the separator isn't counted. Example: paragraphs of
        // 700, 400 and 300 characters give parts of 1102 and 300.
        foreach (var paragraph in Regex.Split(source.Replace("\r\n", "\n").Trim(), @"\n\s*\n"))
            if (parts.Count > 0 && parts[^1].Length + paragraph.Length < PartLength) parts[^1] += "\n\n" + paragraph;
            else parts.Add(paragraph);

        var english = new List<string>();
        for (var i = 0; i < parts.Count; i++)
        {
            // Reported before each part, so the last report is (Total - 1, Total) and none follows
            // the final part.
            progress.Report((i, parts.Count));
            // Each line gets a "> " prefix, which marks the letter's lines apart from the
            // instruction text.
            english.Add(await engine.RunTextAsync(
                $"Translate this part of a family letter from {language} into English. Keep names, places, dates " +
                "and line breaks as they are. Write only the translation.\n" +
                string.Join("\n", parts[i].Split('\n').Select(line => "> " + line))));
        }
        // Parts are joined with blank lines, so the breaks between parts come back as paragraph
        // breaks.
        catalog.SaveTranslation(new Translation
        {
            ItemId = itemId, Text = string.Join("\n\n", english), LanguageName = language, SourceText = source,
        });
    }

    [GeneratedRegex(@"\p{L}+")]
    private static partial Regex WordPattern();
}
