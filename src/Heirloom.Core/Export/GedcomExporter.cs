using System.Text;
using Heirloom.Core.Catalog;
using Heirloom.Core.Import;
using Heirloom.Core.Models;

namespace Heirloom.Core.Export;

/// <summary>Exports the people, with the scans they appear in as sources, for family tree programs.</summary>
public static class GedcomExporter
{
    /// <summary>GEDCOM 5.5.1 in UTF-8: an INDI per person citing a SOUR per scan (title, text); the scan's first date goes in the citation's DATA.</summary>
    public static void Export(ArchiveCatalog catalog, string path)
    {
        var lines = new List<string>
        {
            "0 HEAD", "1 SOUR HEIRLOOM", "2 NAME Heirloom", "1 GEDC", "2 VERS 5.5.1", "2 FORM LINEAGE-LINKED",
            "1 CHAR UTF-8", "1 SUBM @U1@", "0 @U1@ SUBM", "1 NAME Heirloom",
        };
        var sources = new SortedDictionary<long, ArchiveItem>();
        foreach (var person in catalog.ListPeople())
        {
            lines.Add($"0 @I{person.Id}@ INDI");
            lines.Add("1 NAME " + Name(person.Name));
            foreach (var item in catalog.ItemsForPerson(person.Id))
            {
                sources[item.Id] = item;
                lines.Add($"1 SOUR @S{item.Id}@");
                if (catalog.DatesForItem(item.Id).FirstOrDefault() is { } date)
                    lines.AddRange(["2 DATA", "3 DATE " + Date(date.Value)]);
            }
        }
        foreach (var item in sources.Values)
        {
            lines.Add($"0 @S{item.Id}@ SOUR");
            AddText(lines, 1, "TITL", item.Title.Length > 0 ? item.Title : item.FileName);
            if (catalog.GetTranscription(item.Id)?.Text is { Length: > 0 } text) AddText(lines, 1, "TEXT", text);
        }
        lines.Add("0 TRLR");
        File.WriteAllLines(path, lines, new UTF8Encoding(false));
    }

    /// <summary>"Given /Surname/": the last word is taken as the surname.</summary>
    private static string Name(string name)
    {
        name = name.Trim();
        var cut = name.LastIndexOf(' ');
        return Escape(cut < 0 ? name : $"{name[..cut]} /{name[(cut + 1)..]}/");
    }

    /// <summary>"1931-05-02" → "2 MAY 1931", "1931-05" → "MAY 1931".</summary>
    private static string Date(string value) => string.Join(' ', DateExtractor.Pretty(value).Split(' ')
        .Select(word => char.IsLetter(word[0]) ? word[..3].ToUpperInvariant() : word));

    private static string Escape(string value) => value.Replace("@", "@@");

    /// <summary>A value over several lines: CONT for each line break, CONC for a line too long for one GEDCOM line.</summary>
    private static void AddText(List<string> lines, int level, string tag, string text)
    {
        var head = $"{level} {tag}";
        foreach (var line in text.Replace("\r", "").Split('\n'))
        {
            var rest = Escape(line);
            do
            {
                // A piece never ends or starts with a space, which readers may trim.
                var take = Math.Min(200, rest.Length);
                while (take > 1 && take < rest.Length && (rest[take - 1] == ' ' || rest[take] == ' ')) take--;
                lines.Add(take > 0 ? $"{head} {rest[..take]}" : head);
                rest = rest[take..];
                head = $"{level + 1} CONC";
            } while (rest.Length > 0);
            head = $"{level + 1} CONT";
        }
    }
}
