namespace Heirloom.Core.Export.Book;

/// <summary>Chronological: by each scan's earliest date, undated last. AsShown: in the order chosen.</summary>
public enum KeepsakeOrder { Chronological, AsShown }

public enum KeepsakePageSize { Letter, A4 }

/// <summary>What the book holds and how it is laid out.</summary>
public sealed class KeepsakeOptions
{
    public string Title { get; init; } = "";
    public string Subtitle { get; init; } = "";
    public string CompiledBy { get; init; } = "";
    /// <summary>A page of its own after the title page, when given.</summary>
    public string Dedication { get; init; } = "";
    public bool IncludeText { get; init; }
    public bool IncludeTranslations { get; init; }
    public bool IncludeNotes { get; init; }
    /// <summary>An index of the people at the end, with the pages their scans begin on.</summary>
    public bool PeopleIndex { get; init; }
    public KeepsakeOrder Order { get; init; }
    public KeepsakePageSize PageSize { get; init; }
}

/// <summary>What was written: the scans in the book, its pages and the file's size.</summary>
public sealed record KeepsakeSummary(int Entries, int Pages, long Bytes);
