namespace Heirloom.Core.Models;

public enum ItemKind { Letter, Photograph, Found, Document, Newspaper, Card }

/// <summary>Pending and NeedsReview are outstanding work.</summary>
public enum OcrStatus { Pending, Processing, Done, NeedsReview, Unreadable, Blank }

/// <summary>One scan in the archive. The file on disk is never changed.</summary>
public sealed class ArchiveItem
{
    public long Id { get; set; }
    public string Path { get; set; } = "";
    public string FileName { get; set; } = "";
    public string Title { get; set; } = "";
    public ItemKind Kind { get; set; }
    public OcrStatus OcrStatus { get; set; }
    public string? ThumbnailPath { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public long FileSize { get; set; }
    public string Notes { get; set; } = "";
    public bool Favorite { get; set; }
    public long? LinkedItemId { get; set; }
    public DateTime AddedUtc { get; set; }
}

/// <summary>Engine is "windows-ocr", "handwriting-gemma", "user" or "composite". UncertainJson is a JSON list of UncertainWord.</summary>
public sealed class Transcription
{
    public string Text { get; set; } = "";
    public string RawText { get; set; } = "";
    public string Engine { get; set; } = "";
    public double? Confidence { get; set; }
    public bool Corrected { get; set; }
    public string? UncertainJson { get; set; }
}

/// <summary>An English translation; SourceText is the text it was made from, so a later edit makes it stale.</summary>
public sealed class Translation
{
    public long ItemId { get; set; }
    public string Text { get; set; } = "";
    public string LanguageName { get; set; } = "";
    public string SourceText { get; set; } = "";
}

/// <summary>Value is an ISO date that may be partial: "1931", "1931-05", "1931-05-02".</summary>
public sealed class ItemDate
{
    public long Id { get; set; }
    public long ItemId { get; set; }
    public string Value { get; set; } = "";
    /// <summary>The words it was read from, or what was typed.</summary>
    public string Source { get; set; } = "";
    public bool Confirmed { get; set; }
    /// <summary>Read from the text rather than typed; ReplaceExtractedDates replaces these while unconfirmed.</summary>
    public bool Extracted { get; set; }
}

public sealed class Person
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    public int ItemCount { get; set; }
}

/// <summary>All a removed scan had, so RestoreRemovedItems can put it back as it was.</summary>
public sealed record RemovedItemSnapshot(
    ArchiveItem Item,
    Transcription? Transcription,
    Translation? Translation,
    IReadOnlyList<ItemDate> Dates,
    IReadOnlyList<Person> People);
