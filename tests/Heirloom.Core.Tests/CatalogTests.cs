/*
 * Exercises the archive catalog and the helpers around it through TestData's temporary library. It
 * covers listing, full-text search, people, dates, transcriptions, links, and removal with undo.
 * It also covers the trial licence gate on writes, refused activation against a local licence
 * server, crash reports, and the date and name extractors on sample text. Each test builds its own
 * data, and the licence tests set the trial start by writing license.json directly.
 */
using System.Diagnostics;
using System.Text.Json;
using Heirloom.Core.Backup;
using Heirloom.Core.Catalog;
using Heirloom.Core.Diagnostics;
using Heirloom.Core.Import;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;

namespace Heirloom.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void ListsByKindAndFavourite_NewestFirst()
    {
        using var d = new TestData();
        var letter = d.AddItem("a.jpg", ItemKind.Letter);
        var photo = d.AddItem("b.jpg", ItemKind.Photograph);
        var later = d.AddItem("c.jpg", ItemKind.Letter);
        var fav = d.Catalog.GetItem(photo)!;
        fav.Favorite = true;
        d.Catalog.UpdateItem(fav);

        // Newest first: the letter added last comes before the earlier one.
        Assert.Equal([later, letter], d.Catalog.ListItems(kind: ItemKind.Letter).Select(i => i.Id));
        // Only the item whose Favorite flag was saved through UpdateItem.
        Assert.Equal([photo], d.Catalog.ListItems(favourite: true).Select(i => i.Id));
        // Without a filter all three items come back, the most recently added first.
        Assert.Equal([later, photo, letter], d.Catalog.ListItems(limit: 10).Select(i => i.Id));
    }

    [Fact]
    public void SearchFindsTextWithSnippet_AndRebuiltIndexStillFindsIt()
    {
        using var d = new TestData();
        var id = d.AddItem("a.jpg");
        d.AddItem("b.jpg", title: "Harvest");
        d.Catalog.SaveRecognizedText(id, "We sailed from Gothenburg on the Drottningholm.", "windows-ocr", 0.9);

        // A lowercase word prefix matches, and the hit carries a snippet of the text around it.
        var hit = Assert.Single(d.Catalog.Search("gothenb", 10));
        Assert.Equal(id, hit.Item.Id);
        Assert.Contains("Gothenburg", hit.Snippet);
        // A query of only quotes and spaces returns nothing instead of throwing on the search
        // syntax.
        Assert.Empty(d.Catalog.Search("  ' \" ", 10));
        // After the index is rebuilt, both words still match, though given in a different order
        // from the text.
        d.Catalog.RebuildIndex();
        Assert.Equal(id, Assert.Single(d.Catalog.Search("Drottningholm sailed", 10)).Item.Id);
    }

    [Fact]
    public void PeopleAreTaggedRenamedAndDeleted_YearsAndScopesFollow()
    {
        using var d = new TestData();
        var a = d.AddItem("a.jpg");
        var b = d.AddItem("b.jpg");
        var anna = d.Catalog.EnsurePerson("Anna Berg");
        // Names are matched ignoring case and surrounding spaces, so the existing id comes back
        // instead of a new person.
        Assert.Equal(anna, d.Catalog.EnsurePerson(" anna berg "));
        d.Catalog.TagPerson(a, anna);
        d.Catalog.TagPerson(b, anna);
        d.Catalog.UntagPerson(b, anna);
        // Untagging leaves the person counted on one item.
        Assert.Equal(1, Assert.Single(d.Catalog.ListPeople()).ItemCount);
        Assert.Equal([a], d.Catalog.ItemsForPerson(anna).Select(i => i.Id));

        d.Catalog.RenamePerson(anna, "Anna Lind");
        var nils = d.Catalog.EnsurePerson("Nils");
        d.Catalog.TagPerson(b, nils);
        // Renaming one person to another's name, differing only in case, merges them into one
        // person carrying both items.
        d.Catalog.RenamePerson(nils, "anna lind");
        Assert.Equal(2, Assert.Single(d.Catalog.ListPeople()).ItemCount);

        d.Catalog.AddDate(a, "1931-05-02", "2 May 1931", true);
        d.Catalog.AddDate(a, "1931", "1931", false);
        d.Catalog.AddDate(b, "1931-06", "June 1931", true);
        d.Catalog.AddDate(b, "1945", "1945", true);
        // Years count items, not dates. Item a has two dates in the same year and counts once
        // there. Item b counts once in each of its two years, so the first year has two items and
        // the second has one.
        Assert.Equal([(1931, 2), (1945, 1)], d.Catalog.Years());
        Assert.Equal([b], d.Catalog.ItemsForYear(1945).Select(i => i.Id));

        d.Catalog.DeletePerson(anna);
        // Deleting a person removes only the person and their tags; both items stay.
        Assert.Empty(d.Catalog.ListPeople());
        Assert.Equal(2, d.Catalog.Stats().Items);
    }

    [Fact]
    public void DatesAreConfirmedRemovedAndReExtracted()
    {
        using var d = new TestData();
        var id = d.AddItem();
        // Three dates, of day, month and year precision, come back in the order the text gives
        // them.
        d.Catalog.ReplaceExtractedDates(id, DateExtractor.Extract("Written 2 May 1931, posted June 1931, home by 1932.", id));
        var dates = d.Catalog.DatesForItem(id);
        Assert.Equal(["1931-05-02", "1931-06", "1932"], dates.Select(x => x.Value));
        // The first date is confirmed, the last is deleted, and a typed, unconfirmed date is
        // added.
        d.Catalog.SetDateConfirmed(dates[0].Id, true);
        d.Catalog.DeleteDate(dates[2].Id);
        d.Catalog.AddDate(id, "1940", "about 1940", false);

        // Saved text read again: the confirmed and the typed dates stay, unconfirmed extracted ones are replaced.
        d.Catalog.ReplaceExtractedDates(id, DateExtractor.Extract("On 2 May 1931 and in 1935.", id));
        // The re-extracted day already held as confirmed appears once. The old unconfirmed month
        // date is gone, and the deleted year isn't brought back.
        Assert.Equal(["1931-05-02", "1935", "1940"], d.Catalog.DatesForItem(id).Select(x => x.Value));
        Assert.True(d.Catalog.DatesForItem(id)[0].Confirmed);
    }

    [Fact]
    public void CorrectedTextKeepsRawText_AndRevertRestoresIt()
    {
        using var d = new TestData();
        var id = d.AddItem();
        d.Catalog.SaveRecognizedText(id, "Dear Anna", "handwriting-gemma", 0.7);
        // An empty uncertain-word list that the revert below must keep.
        d.Catalog.SaveUncertain(id, "[]");
        d.Catalog.SaveCorrectedText(id, "Dearest Anna");
        var t = d.Catalog.GetTranscription(id)!;
        // Correcting keeps the machine reading as RawText and the engine that produced it, and
        // marks the text corrected.
        Assert.Equal(("Dearest Anna", "Dear Anna", "handwriting-gemma", true), (t.Text, t.RawText, t.Engine, t.Corrected));
        var typed = d.AddItem("typed.jpg");
        d.Catalog.SaveCorrectedText(typed, "Typed");
        // Text typed with no earlier reading is recorded under the engine name "user".
        Assert.Equal("user", d.Catalog.GetTranscription(typed)!.Engine);

        // As DetailViewModel.RevertText does: the reading's own engine is written back.
        d.Catalog.SaveRecognizedText(id, t.RawText, t.Engine, t.Confidence);
        t = d.Catalog.GetTranscription(id)!;
        // Saving the raw reading again clears the corrected flag, while the uncertain words
        // survive.
        Assert.Equal(("Dear Anna", "Dear Anna", "handwriting-gemma", false, "[]"), (t.Text, t.RawText, t.Engine, t.Corrected, t.UncertainJson));
    }

    [Fact]
    public void FavouriteLinkAndUnlink()
    {
        using var d = new TestData();
        var a = d.AddItem("a.jpg");
        var b = d.AddItem("b.jpg");
        var x = d.AddItem("x.jpg");
        d.Catalog.LinkItems(a, b);
        // A link is two-way: each item points at the other.
        Assert.Equal((b, a), (d.Catalog.GetItem(a)!.LinkedItemId, d.Catalog.GetItem(b)!.LinkedItemId));
        // Unlinking from either side clears both pointers.
        d.Catalog.UnlinkItem(b);
        Assert.Null(d.Catalog.GetItem(a)!.LinkedItemId);
        Assert.Null(d.Catalog.GetItem(b)!.LinkedItemId);

        // Linking again leaves no old partner pointing back.
        d.Catalog.LinkItems(a, b);
        d.Catalog.LinkItems(a, x);
        // Relinking a to x clears b's pointer back to a.
        Assert.Equal((x, null, a), (d.Catalog.GetItem(a)!.LinkedItemId, d.Catalog.GetItem(b)!.LinkedItemId, d.Catalog.GetItem(x)!.LinkedItemId));
        d.Catalog.UnlinkItem(a);
        Assert.Null(d.Catalog.GetItem(x)!.LinkedItemId);
    }

    [Fact]
    public void RemovedScansComeBackWithAllTheyHad_AndTheirPathsAreRemembered()
    {
        using var d = new TestData();
        var other = d.AddItem("b.jpg");
        var id = d.AddItem("a.jpg", title: "Letter from Anna");
        d.Catalog.SaveRecognizedText(id, "Dear Nils, 2 May 1931", "windows-ocr", 0.9);
        d.Catalog.SaveCorrectedText(id, "Dear Nils, 2 May 1931.");
        d.Catalog.SaveTranslation(new Translation { ItemId = id, Text = "t", LanguageName = "Swedish", SourceText = "s" });
        d.Catalog.AddDate(id, "1931-05-02", "2 May 1931", true);
        d.Catalog.TagPerson(id, d.Catalog.EnsurePerson("Nils"));
        d.Catalog.LinkItems(id, other);
        var path = d.Catalog.GetItem(id)!.Path;

        // The return value is what the undo needs, and the removed path is remembered.
        var removed = d.Catalog.RemoveItems([id]);
        Assert.Null(d.Catalog.GetItem(id));
        Assert.True(d.Catalog.WasRemoved(path));
        // The item's text leaves the search index too.
        Assert.Empty(d.Catalog.Search("Nils", 10));
        // The person tagged on it is deleted outright, so the restore must bring the person back
        // as well.
        d.Catalog.DeletePerson(d.Catalog.EnsurePerson("Nils"));
        // A date and a scan added since don't take the removed ones' ids.
        d.Catalog.AddDate(other, "1940", "1940", false);
        d.AddItem("c.jpg");

        // Only the restored id is returned. The item comes back with title, link, corrected text,
        // translation, person, confirmed date and search entry.
        Assert.Equal([id], d.Catalog.RestoreRemovedItems(removed));
        Assert.False(d.Catalog.WasRemoved(path));
        var item = d.Catalog.GetItem(id)!;
        Assert.Equal(("Letter from Anna", other), (item.Title, item.LinkedItemId));
        Assert.True(d.Catalog.GetTranscription(id)!.Corrected);
        Assert.Equal("Swedish", d.Catalog.GetTranslation(id)!.LanguageName);
        Assert.Equal("Nils", Assert.Single(d.Catalog.PeopleForItem(id)).Name);
        Assert.True(Assert.Single(d.Catalog.DatesForItem(id)).Confirmed);
        Assert.Equal(id, Assert.Single(d.Catalog.Search("Nils", 10)).Item.Id);
    }

    [Fact]
    public void RemovedPathIsForgottenWhenTheScanIsAddedAgain()
    {
        using var d = new TestData();
        var id = d.AddItem("a.jpg");
        var item = d.Catalog.GetItem(id)!;
        var removed = d.Catalog.RemoveItems([id]);
        // Adding the same path again clears its removed mark.
        d.Catalog.AddItem(new ArchiveItem { Path = item.Path, FileName = item.FileName });
        Assert.False(d.Catalog.WasRemoved(item.Path));
        // The path is in the library again, so the undo has nothing to put back.
        Assert.Empty(d.Catalog.RestoreRemovedItems(removed));
    }

    [Fact]
    public void TrialAllowsWriting_EndedTrialRefusesEveryWrite()
    {
        using var d = new TestData();
        var id = d.AddItem();
        var state = new LicenseService().State;
        Assert.True(state.CanWrite);
        // A fresh licence state begins a 30-day trial in which writes are allowed.
        Assert.Equal("Trial: 30 days left", state.Status);

        // Backdating the trial start past its length ends it.
        EndTrial(d, days: 31);
        Assert.False(new LicenseService().State.CanWrite);
        // Catalog writes, the index rebuild, the explicit write check and staging a restore are
        // each expected to refuse.
        var writes = new Action[]
        {
            () => d.AddItem("b.jpg"), () => d.Catalog.SaveCorrectedText(id, "x"), () => d.Catalog.EnsurePerson("Anna"),
            () => d.Catalog.AddDate(id, "1931", "1931", true), () => d.Catalog.RemoveItems([id]), d.Catalog.RebuildIndex,
            LicenseAccess.RequireWrite, () => BackupService.StageRestore(Path.Combine(d.Root, "b.heirloom-backup")),
        };
        foreach (var write in writes)
            Assert.Contains("remain available", Assert.Throws<LicenseException>(write).Message);
        // Reading still works after the trial has ended.
        Assert.NotNull(d.Catalog.GetItem(id));
    }

    [Fact]
    public void TrialOnItsLastDayStillWrites()
    {
        using var d = new TestData();
        // Half a day remaining is shown as one day left, and writing is still allowed.
        EndTrial(d, days: 29.5);
        Assert.Equal("Trial: 1 day left", new LicenseService().State.Status);
        LicenseAccess.RequireWrite();
    }

    /// <summary>
    /// Writes only the trial start; each new LicenseService reads the state afresh.
    /// </summary>
    private static void EndTrial(TestData d, double days) => File.WriteAllText(Path.Combine(d.Root, "license.json"),
        JsonSerializer.Serialize(new { TrialStartedUtc = DateTime.UtcNow.AddDays(-days) }));

    [Fact]
    public async Task ActivationIsRefusedByTheStandInServer()
    {
        using var d = new TestData();
        // Climbs five folders up from the test output to the stubs folder.
        var script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/license-server.py");
        using var server = Process.Start(new ProcessStartInfo("python3", [script, "0"]) { RedirectStandardOutput = true })!;
        try
        {
            // The server's first line of output is the port it listens on.
            var port = await server.StandardOutput.ReadLineAsync();
            var license = new LicenseService($"http://127.0.0.1:{port}/");
            var changed = false;
            license.Changed += () => changed = true;
            // The key is refused, so activation throws and deactivation fails as well. Changed
            // never fires, and the trial state remains.
            var refusal = await Assert.ThrowsAsync<LicenseException>(() => license.ActivateAsync("HEIR-0000-0000"));
            Assert.Equal("This licence key wasn't accepted.", refusal.Message);
            await Assert.ThrowsAsync<LicenseException>(license.DeactivateAsync);
            Assert.False(changed);
            Assert.StartsWith("Trial", license.State.Status);
        }
        finally { server.Kill(); }
    }

    [Fact]
    public void CrashReportIsWrittenOfferedOnceAndMailed()
    {
        using var d = new TestData();
        CrashReporter.Crumb("opened a scan");
        // A breadcrumb recorded earlier goes into the report along with the exception message.
        CrashReporter.Write(new InvalidOperationException("boom"), "1.0.0");

        var report = CrashReporter.TakePrevious();
        Assert.NotNull(report);
        // A report is offered once: the second take finds none.
        Assert.Null(CrashReporter.TakePrevious());
        var text = File.ReadAllText(report);
        Assert.Contains("opened a scan", text);
        Assert.Contains("boom", text);
        var link = CrashReporter.MailtoLink(report, "help@example.org");
        Assert.StartsWith("mailto:help@example.org?subject=", link);
        // The escaped exception type and message appear in the link.
        Assert.Contains(Uri.EscapeDataString("InvalidOperationException: boom"), link);
    }

    [Theory]
    [InlineData("Stockholm, 2 May 1931", "1931-05-02", "2 May 1931")]
    [InlineData("the 2nd of May, 1931", "1931-05-02", "2nd of May, 1931")]
    [InlineData("May 2nd, 1931", "1931-05-02", "May 2nd, 1931")]
    [InlineData("Sept. 14 1902", "1902-09-14", "Sept. 14 1902")]
    [InlineData("dated 1931-05-02.", "1931-05-02", "1931-05-02")]
    [InlineData("in May 1931", "1931-05", "May 1931")]
    [InlineData("born 1887", "1887", "1887")]
    public void DateForms(string text, string value, string source)
    {
        // Each form yields one date with its normalised value, the text it was read from, the item
        // id, and an unconfirmed flag.
        var date = Assert.Single(DateExtractor.Extract(text, 7));
        Assert.Equal((value, source, 7L, false), (date.Value, date.Source, date.ItemId, date.Confirmed));
    }

    [Theory]
    [InlineData("call 555 1212 at 1530")]
    [InlineData("31 February 1931")]
    [InlineData("room 2999, in 2999")]
    [InlineData("a May day")]
    public void NotDates(string text) => Assert.Empty(DateExtractor.Extract(text, 1));

    [Fact]
    public void DatesComeInTextOrderOnce()
    {
        // A repeated date is kept once, at its first place in the text.
        var values = DateExtractor.Extract("June 1931. Then 1928, and again June 1931.", 1).Select(x => x.Value);
        Assert.Equal(["1931-06", "1928"], values);
    }

    [Theory]
    [InlineData("1931-05-02", "2 May 1931")]
    [InlineData("1931-05", "May 1931")]
    [InlineData("1931", "1931")]
    [InlineData("summer", "summer")]
    public void PrettyDates(string value, string pretty) => Assert.Equal(pretty, DateExtractor.Pretty(value));

    [Theory]
    [InlineData("Dear Anna Berg,\nWe are well.", "", "Anna Berg")]
    [InlineData("My dearest Karl Lind, hello", "", "Karl Lind")]
    [InlineData("It rained.\nYour loving son,\nErik Nilsson", "", "Erik Nilsson")]
    [InlineData("Greetings to nils from mother", "Nils|Olga", "Nils")]
    [InlineData("dear anna berg, and Dear Mother and Father", "", "")]
    [InlineData("Yours truly,\nthe family", "Nilsson", "")]
    public void NameSuggestions(string text, string known, string expected) => Assert.Equal(
        expected.Split('|', StringSplitOptions.RemoveEmptyEntries),
        NameExtractor.Extract(text, known.Split('|', StringSplitOptions.RemoveEmptyEntries)));
}
