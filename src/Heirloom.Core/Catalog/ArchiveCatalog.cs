/*
 * Keeps the archive's catalog on one SQLite connection: scans, their transcription and
 * translation, dates, people tags, two-way links between pairs, remembered removed paths, and an
 * FTS5 search table whose rowid is the item id. All SQL goes through Command, which binds
 * positional $1, $2… parameters and attaches the open transaction, and Exec, Scalar and Query each
 * lock the connection. Every public write goes through Write, which checks the licence and runs
 * its body as one transaction. A Write called inside another body joins the outer transaction
 * instead of starting one. Any write that changes an item's title, file name, notes or text calls
 * Index so the search table stays in step.
 */
using System.Text.RegularExpressions;
using Heirloom.Core.Licensing;
using Heirloom.Core.Models;
using Microsoft.Data.Sqlite;

namespace Heirloom.Core.Catalog;

/// <summary>The library's filters; the view passes these names to SetFilter.</summary>
public enum LibraryFilter { All, Letters, Photos, Documents, Cards, Favorites, NeedsReview }

/// <summary>
/// Transcribed counts only transcriptions whose trimmed text is non-empty; TotalBytes is the sum of
/// file_size, or 0 for an empty catalog.
/// </summary>
public sealed record CatalogStats(int Items, int Transcribed, int People, int Dates, long TotalBytes);

/// <summary>
/// Snippet is FTS5's snippet() of the column it picks, at most 12 tokens, with '…' where the text
/// is cut and no highlight markers.
/// </summary>
public sealed record SearchHit(ArchiveItem Item, string Snippet);

/// <summary>
/// The archive's catalog: SQLite in DataRoot/catalog.db, searched with FTS5. Every write asks
/// LicenseAccess first. The scans' files on disk are never touched.
/// </summary>
public sealed partial class ArchiveCatalog : IDisposable
{
    /// <summary>
    /// The only connection; it is also the lock object for every statement.
    /// </summary>
    private readonly SqliteConnection _db;
    /// <summary>
    /// The transaction of the Write currently running, or null outside one; Command attaches it to
    /// every command so that statements made inside a body join it.
    /// </summary>
    private SqliteTransaction? _tx;

    public string DbPath { get; }

    /// <summary>
    /// With no dbPath the catalog lives in catalog.db under DataRoot. Pooling is off, so disposing
    /// the connection closes the file instead of keeping it in a pool.
    /// </summary>
    public ArchiveCatalog(string? dbPath = null)
    {
        DbPath = dbPath ?? Path.Combine(HeirloomPaths.DataRoot, "catalog.db");
        _db = new SqliteConnection($"Data Source={DbPath};Pooling=False");
        _db.Open();
        // The schema is created only where missing, so opening a new file gives an empty catalog.
        // The FTS5 table has no content link to items: its rows exist only because Index and
        // RebuildIndex write them, using rowid = items.id. people.name is unique without regard to
        // case.
        Exec("""
            PRAGMA journal_mode=WAL;
            CREATE TABLE IF NOT EXISTS items(id INTEGER PRIMARY KEY AUTOINCREMENT, path TEXT NOT NULL UNIQUE, file_name TEXT NOT NULL,
              title TEXT NOT NULL DEFAULT '', kind INTEGER NOT NULL DEFAULT 0, ocr_status INTEGER NOT NULL DEFAULT 0,
              thumbnail_path TEXT, width INTEGER NOT NULL DEFAULT 0, height INTEGER NOT NULL DEFAULT 0,
              file_size INTEGER NOT NULL DEFAULT 0, notes TEXT NOT NULL DEFAULT '', favorite INTEGER NOT NULL DEFAULT 0,
              linked_item_id INTEGER, added_utc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS transcriptions(item_id INTEGER PRIMARY KEY, text TEXT NOT NULL, raw_text TEXT NOT NULL,
              engine TEXT NOT NULL, confidence REAL, corrected INTEGER NOT NULL DEFAULT 0, uncertain_json TEXT);
            CREATE TABLE IF NOT EXISTS translations(item_id INTEGER PRIMARY KEY, text TEXT NOT NULL,
              language_name TEXT NOT NULL, source_text TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS dates(id INTEGER PRIMARY KEY AUTOINCREMENT, item_id INTEGER NOT NULL, value TEXT NOT NULL,
              source TEXT NOT NULL, confirmed INTEGER NOT NULL, extracted INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS people(id INTEGER PRIMARY KEY, name TEXT NOT NULL UNIQUE COLLATE NOCASE);
            CREATE TABLE IF NOT EXISTS item_people(item_id INTEGER NOT NULL, person_id INTEGER NOT NULL,
              PRIMARY KEY(item_id, person_id));
            CREATE TABLE IF NOT EXISTS removed_paths(path TEXT PRIMARY KEY);
            CREATE VIRTUAL TABLE IF NOT EXISTS search USING fts5(title, file_name, notes, text);
            """);
    }

    public void Dispose() => _db.Dispose();

    // ---- plumbing ----

    private SqliteCommand Command(string sql, object?[] args)
    {
        var cmd = _db.CreateCommand();
        cmd.CommandText = sql;
        cmd.Transaction = _tx;
        // Parameters are named by position, so args[0] binds $1 and args[1] binds $2. SQL may use
        // the same $n more than once. A null argument is bound as DBNull, so SQL sees NULL.
        for (var i = 0; i < args.Length; i++) cmd.Parameters.AddWithValue("$" + (i + 1), args[i] ?? DBNull.Value);
        return cmd;
    }

    private int Exec(string sql, params object?[] args)
    {
        // Monitor locks are re-entrant, so these helpers also work inside Write's lock on the same
        // thread.
        lock (_db) using (var cmd = Command(sql, args)) return cmd.ExecuteNonQuery();
    }

    private object? Scalar(string sql, params object?[] args)
    {
        // No row at all and a NULL value both come back as null, which the existence checks below
        // rely on.
        lock (_db) using (var cmd = Command(sql, args)) return cmd.ExecuteScalar() is var v && v is DBNull ? null : v;
    }

    private List<T> Query<T>(string sql, Func<SqliteDataReader, T> map, params object?[] args)
    {
        lock (_db)
        {
            using var cmd = Command(sql, args);
            // The whole result is read into a list while the lock is held, so no reader is left
            // open once the lock is released.
            using var r = cmd.ExecuteReader();
            var list = new List<T>();
            while (r.Read()) list.Add(map(r));
            return list;
        }
    }

    /// <summary>Runs several writes as one, after the licence check.</summary>
    private void Write(Action body)
    {
        // The licence check runs before the lock is taken and before any statement.
        LicenseAccess.RequireWrite();
        lock (_db)
        {
            // Nested call: the body joins the outer transaction, which then commits or rolls back
            // as a whole.
            if (_tx is not null) { body(); return; }
            // If the body throws, Commit is skipped and disposing the uncommitted transaction
            // rolls it back. _tx is cleared in every case, so later commands never carry a
            // finished transaction.
            using (_tx = _db.BeginTransaction())
            {
                try { body(); _tx.Commit(); }
                finally { _tx = null; }
            }
        }
    }

    /// <summary>
    /// ReadItem reads these columns by position 0 to 13, so the order here must match it. Search
    /// appends the snippet as column 14.
    /// </summary>
    private const string ItemColumns = "i.id, i.path, i.file_name, i.title, i.kind, i.ocr_status, i.thumbnail_path, i.width, i.height, i.file_size, i.notes, i.favorite, i.linked_item_id, i.added_utc";

    /// <summary>
    /// AddedUtc is stored in the round-trip "O" format, and RoundtripKind parses it back with the
    /// same DateTimeKind.
    /// </summary>
    private static ArchiveItem ReadItem(SqliteDataReader r) => new()
    {
        Id = r.GetInt64(0), Path = r.GetString(1), FileName = r.GetString(2), Title = r.GetString(3),
        Kind = (ItemKind)r.GetInt32(4), OcrStatus = (OcrStatus)r.GetInt32(5),
        ThumbnailPath = r.IsDBNull(6) ? null : r.GetString(6), Width = r.GetInt32(7), Height = r.GetInt32(8),
        FileSize = r.GetInt64(9), Notes = r.GetString(10), Favorite = r.GetBoolean(11),
        LinkedItemId = r.IsDBNull(12) ? null : r.GetInt64(12),
        AddedUtc = DateTime.Parse(r.GetString(13), null, System.Globalization.DateTimeStyles.RoundtripKind),
    };

    private List<ArchiveItem> Items(string where, params object?[] args) =>
        Query($"SELECT {ItemColumns} FROM items i {where}", ReadItem, args);

    /// <summary>
    /// An item with no transcription is indexed with empty text instead of being left out. Without
    /// a WHERE clause this indexes every item.
    /// </summary>
    private const string IndexSql = """
        INSERT INTO search(rowid, title, file_name, notes, text)
        SELECT i.id, i.title, i.file_name, i.notes, COALESCE(t.text, '') FROM items i LEFT JOIN transcriptions t ON t.item_id = i.id
        """;

    /// <summary>
    /// The old row is deleted first so an item never has two index rows. An id that is no longer in
    /// items ends up with no row at all.
    /// </summary>
    private void Index(long id)
    {
        Exec("DELETE FROM search WHERE rowid = $1", id);
        Exec(IndexSql + " WHERE i.id = $1", id);
    }

    // ---- items ----

    public CatalogStats Stats() => Query("""
        SELECT (SELECT COUNT(*) FROM items), (SELECT COUNT(*) FROM transcriptions WHERE TRIM(text) <> ''),
               (SELECT COUNT(*) FROM people), (SELECT COUNT(*) FROM dates), (SELECT COALESCE(SUM(file_size), 0) FROM items)
        """, r => new CatalogStats(r.GetInt32(0), r.GetInt32(1), r.GetInt32(2), r.GetInt32(3), r.GetInt64(4)))[0];

    /// <summary>Full-text search; every word must match, the last as a prefix.</summary>
    public IReadOnlyList<SearchHit> Search(string query, int limit)
    {
        // Each run of letters or digits becomes a quoted FTS5 phrase, so punctuation and FTS
        // operators in the query are dropped. For example, "Aunt Mae's let" becomes "Aunt" "Mae"
        // "s" "let"*, and all four terms must match.
        var words = Regex.Matches(query, @"[\p{L}\p{N}]+").Select(m => $"\"{m.Value}\"").ToList();
        // A query with no letters or digits returns no hits instead of every item.
        if (words.Count == 0) return [];
        // The star goes after the closing quote, which makes the last term a prefix match.
        words[^1] += "*";
        // rank puts the best matches first; limit caps how many items come back.
        return Query($"""
            SELECT {ItemColumns}, snippet(search, -1, '', '', '…', 12) FROM search s
            JOIN items i ON i.id = s.rowid WHERE search MATCH $1 ORDER BY rank LIMIT $2
            """, r => new SearchHit(ReadItem(r), r.GetString(14)), string.Join(' ', words), limit);
    }

    /// <summary>Newest first.</summary>
    public IReadOnlyList<ArchiveItem> ListItems(ItemKind? kind = null, bool? favourite = null, int limit = 5000) =>
        Items("WHERE ($1 IS NULL OR kind = $1) AND ($2 IS NULL OR favorite = $2) ORDER BY added_utc DESC, id DESC LIMIT $3",
            kind is null ? null : (int)kind, favourite, limit);

    /// <summary>
    /// In id order, which is the order items were added, with no limit.
    /// </summary>
    public IReadOnlyList<ArchiveItem> AllItems() => Items("ORDER BY id");

    public ArchiveItem? GetItem(long id) => Items("WHERE id = $1", id).FirstOrDefault();

    /// <summary>
    /// Scalar returns null when no row matches, so this only tests whether the path exists.
    /// </summary>
    public bool HasPath(string path) => Scalar("SELECT 1 FROM items WHERE path = $1", path) is not null;

    public ArchiveItem? GetItemByPath(string path) => Items("WHERE path = $1", path).FirstOrDefault();

    /// <summary>True for a path whose scan was removed from the library, so a folder import skips it.</summary>
    public bool WasRemoved(string path) => Scalar("SELECT 1 FROM removed_paths WHERE path = $1", path) is not null;

    /// <summary>Adds a scan (and forgets an earlier removal of its path); returns its id.</summary>
    public long AddItem(ArchiveItem item)
    {
        Write(() =>
        {
            // A default AddedUtc is replaced by the current UTC time on the caller's object, and
            // Id is set on that object as well.
            if (item.AddedUtc == default) item.AddedUtc = DateTime.UtcNow;
            // RETURNING gives back the new AUTOINCREMENT id. A path already in items breaks the
            // UNIQUE constraint, and the whole write rolls back.
            item.Id = (long)Scalar("""
                INSERT INTO items(path, file_name, title, kind, ocr_status, thumbnail_path, width, height, file_size, notes,
                  favorite, linked_item_id, added_utc) VALUES($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13) RETURNING id
                """, item.Path, item.FileName, item.Title, (int)item.Kind, (int)item.OcrStatus, item.ThumbnailPath,
                item.Width, item.Height, item.FileSize, item.Notes, item.Favorite, item.LinkedItemId, item.AddedUtc.ToString("O"))!;
            // Adding a path again clears its removal mark, so WasRemoved is false for it from then
            // on.
            Exec("DELETE FROM removed_paths WHERE path = $1", item.Path);
            Index(item.Id);
        });
        return item.Id;
    }

    /// <summary>Writes every field of the item back, its path included.</summary>
    public void UpdateItem(ArchiveItem item) => Write(() =>
    {
        // added_utc is not written, so the item keeps its original time. A changed path must still
        // be unique.
        Exec("""
            UPDATE items SET path = $2, file_name = $3, title = $4, kind = $5, ocr_status = $6, thumbnail_path = $7,
              width = $8, height = $9, file_size = $10, notes = $11, favorite = $12, linked_item_id = $13 WHERE id = $1
            """, item.Id, item.Path, item.FileName, item.Title, (int)item.Kind, (int)item.OcrStatus, item.ThumbnailPath,
            item.Width, item.Height, item.FileSize, item.Notes, item.Favorite, item.LinkedItemId);
        // Title, file name and notes feed the search table, so the item's index row is refreshed.
        Index(item.Id);
    });

    public void SetOcrStatus(long id, OcrStatus status) =>
        Write(() => Exec("UPDATE items SET ocr_status = $2 WHERE id = $1", id, (int)status));

    // ---- text ----

    public Transcription? GetTranscription(long id) => Query(
        "SELECT text, raw_text, engine, confidence, corrected, uncertain_json FROM transcriptions WHERE item_id = $1",
        r => new Transcription
        {
            Text = r.GetString(0), RawText = r.GetString(1), Engine = r.GetString(2),
            Confidence = r.IsDBNull(3) ? null : r.GetDouble(3), Corrected = r.GetBoolean(4),
            UncertainJson = r.IsDBNull(5) ? null : r.GetString(5),
        }, id).FirstOrDefault();

    /// <summary>A hand correction: the recognised RawText and its engine kept; engine "user" only where there was no reading.</summary>
    public void SaveCorrectedText(long id, string text) => Write(() =>
    {
        // The first correction inserts a row with empty raw_text and engine 'user'. On an existing
        // row only text and corrected change, so raw_text, engine and confidence are kept.
        Exec("""
            INSERT INTO transcriptions(item_id, text, raw_text, engine, corrected) VALUES($1, $2, '', 'user', 1)
            ON CONFLICT(item_id) DO UPDATE SET text = $2, corrected = 1
            """, id, text);
        Index(id);
    });

    /// <summary>What an engine read: Text and RawText both set, Corrected cleared.</summary>
    public void SaveRecognizedText(long id, string text, string engine, double? confidence) => Write(() =>
    {
        // raw_text and text both take $2, so a new reading replaces any earlier correction.
        Exec("""
            INSERT INTO transcriptions(item_id, text, raw_text, engine, confidence, corrected) VALUES($1, $2, $2, $3, $4, 0)
            ON CONFLICT(item_id) DO UPDATE SET text = $2, raw_text = $2, engine = $3, confidence = $4, corrected = 0
            """, id, text, engine, confidence);
        Index(id);
    });

    /// <summary>
    /// Only an existing transcription row is updated; for an item with none, nothing is stored.
    /// </summary>
    public void SaveUncertain(long id, string? json) =>
        Write(() => Exec("UPDATE transcriptions SET uncertain_json = $2 WHERE item_id = $1", id, json));

    public Translation? GetTranslation(long id) => Query(
        "SELECT item_id, text, language_name, source_text FROM translations WHERE item_id = $1",
        r => new Translation { ItemId = r.GetInt64(0), Text = r.GetString(1), LanguageName = r.GetString(2), SourceText = r.GetString(3) },
        id).FirstOrDefault();

    /// <summary>
    /// item_id is the key, so INSERT OR REPLACE keeps at most one translation per item.
    /// </summary>
    public void SaveTranslation(Translation t) => Write(() => Exec(
        "INSERT OR REPLACE INTO translations(item_id, text, language_name, source_text) VALUES($1, $2, $3, $4)",
        t.ItemId, t.Text, t.LanguageName, t.SourceText));

    public void DeleteTranslation(long id) => Write(() => Exec("DELETE FROM translations WHERE item_id = $1", id));

    // ---- dates ----

    public IReadOnlyList<ItemDate> DatesForItem(long itemId) => Query(
        "SELECT id, item_id, value, source, confirmed, extracted FROM dates WHERE item_id = $1 ORDER BY value, id",
        r => new ItemDate
        {
            Id = r.GetInt64(0), ItemId = r.GetInt64(1), Value = r.GetString(2), Source = r.GetString(3),
            Confirmed = r.GetBoolean(4), Extracted = r.GetBoolean(5),
        }, itemId);

    /// <summary>A date typed by hand (or any date not read from the text); returns its id.</summary>
    public long AddDate(long itemId, string value, string source, bool confirmed)
    {
        // The id is assigned inside the Write body and read after Write returns.
        long id = 0;
        Write(() => id = InsertDate(itemId, value, source, confirmed, false));
        return id;
    }

    /// <summary>
    /// The value is stored as given. Years and ItemsForYear treat its first four characters as the
    /// year.
    /// </summary>
    private long InsertDate(long itemId, string value, string source, bool confirmed, bool extracted) => (long)Scalar(
        "INSERT INTO dates(item_id, value, source, confirmed, extracted) VALUES($1, $2, $3, $4, $5) RETURNING id",
        itemId, value, source, confirmed, extracted)!;

    /// <summary>
    /// Replaces the unconfirmed dates read from the text with those found now; confirmed and typed
    /// dates stay, and a value the item already has isn't added twice.
    /// </summary>
    public void ReplaceExtractedDates(long itemId, IEnumerable<ItemDate> found) => Write(() =>
    {
        // The delete runs first, so the set built next holds only the dates that stay. A found
        // value equal to one of them is skipped, and a value found twice is added once. For
        // example, with A confirmed, found {A, B, B} adds B once.
        Exec("DELETE FROM dates WHERE item_id = $1 AND extracted = 1 AND confirmed = 0", itemId);
        var have = DatesForItem(itemId).Select(d => d.Value).ToHashSet();
        foreach (var d in found)
            if (have.Add(d.Value)) InsertDate(itemId, d.Value, d.Source, false, true);
    });

    public void SetDateConfirmed(long dateId, bool confirmed) =>
        Write(() => Exec("UPDATE dates SET confirmed = $2 WHERE id = $1", dateId, confirmed));

    public void DeleteDate(long dateId) => Write(() => Exec("DELETE FROM dates WHERE id = $1", dateId));

    /// <summary>(Year, Count) pairs: how many scans have a date in each year.</summary>
    public IReadOnlyList<(int Year, int Count)> Years() => Query(
        "SELECT CAST(substr(value, 1, 4) AS INTEGER) y, COUNT(DISTINCT item_id) FROM dates GROUP BY y ORDER BY y",
        r => (r.GetInt32(0), r.GetInt32(1)));

    /// <summary>
    /// The year is matched as four-digit zero-padded text, so 812 looks for "0812". An item with
    /// several dates in that year appears once.
    /// </summary>
    public IReadOnlyList<ArchiveItem> ItemsForYear(int year) => Items(
        "WHERE id IN (SELECT item_id FROM dates WHERE substr(value, 1, 4) = $1) ORDER BY added_utc DESC, id DESC",
        year.ToString("0000"));

    // ---- people ----

    private static Person ReadPerson(SqliteDataReader r) =>
        new() { Id = r.GetInt64(0), Name = r.GetString(1), ItemCount = r.GetInt32(2) };

    /// <summary>
    /// ItemCount counts all of the person's tags and is worked out for each row read.
    /// </summary>
    private const string PersonColumns = "p.id, p.name, (SELECT COUNT(*) FROM item_people x WHERE x.person_id = p.id)";

    public IReadOnlyList<Person> ListPeople() =>
        Query($"SELECT {PersonColumns} FROM people p ORDER BY p.name COLLATE NOCASE", ReadPerson);

    public IReadOnlyList<Person> PeopleForItem(long itemId) => Query(
        $"SELECT {PersonColumns} FROM people p JOIN item_people ip ON ip.person_id = p.id WHERE ip.item_id = $1 ORDER BY p.name",
        ReadPerson, itemId);

    /// <summary>The person of that name, in any case, or a new one; returns the id.</summary>
    public long EnsurePerson(string name)
    {
        // The name is trimmed before lookup. The NOCASE column means "mae" finds an existing
        // "Mae".
        long id = 0;
        Write(() => id = PersonId(name.Trim()));
        return id;
    }

    /// <summary>
    /// Looks the person up first and inserts only if absent. It makes no licence check of its own,
    /// so it is called only from inside Write bodies.
    /// </summary>
    private long PersonId(string name) =>
        Scalar("SELECT id FROM people WHERE name = $1", name) as long?
        ?? (long)Scalar("INSERT INTO people(name) VALUES($1) RETURNING id", name)!;

    /// <summary>
    /// OR IGNORE makes a repeated tag do nothing.
    /// </summary>
    public void TagPerson(long itemId, long personId) =>
        Write(() => Exec("INSERT OR IGNORE INTO item_people(item_id, person_id) VALUES($1, $2)", itemId, personId));

    public void UntagPerson(long itemId, long personId) =>
        Write(() => Exec("DELETE FROM item_people WHERE item_id = $1 AND person_id = $2", itemId, personId));

    /// <summary>Renaming onto a name another person already has joins the two.</summary>
    public void RenamePerson(long personId, string name) => Write(() =>
    {
        name = name.Trim();
        // The lookup is NOCASE and skips this person's own id, so changing only the case just
        // renames. A name another person already has moves this person's tags to that person,
        // leaving out tags they share, and then deletes this person. The other person's name is
        // left as it is.
        if (Scalar("SELECT id FROM people WHERE name = $1 AND id <> $2", name, personId) is long other)
        {
            Exec("INSERT OR IGNORE INTO item_people(item_id, person_id) SELECT item_id, $2 FROM item_people WHERE person_id = $1", personId, other);
            DeletePersonRows(personId);
        }
        else Exec("UPDATE people SET name = $2 WHERE id = $1", personId, name);
    });

    /// <summary>Only the person and their tags go; the scans stay.</summary>
    public void DeletePerson(long personId) => Write(() => DeletePersonRows(personId));

    /// <summary>
    /// Tags are deleted before the person, so no item_people row points at a deleted id.
    /// </summary>
    private void DeletePersonRows(long personId)
    {
        Exec("DELETE FROM item_people WHERE person_id = $1", personId);
        Exec("DELETE FROM people WHERE id = $1", personId);
    }

    public IReadOnlyList<ArchiveItem> ItemsForPerson(long personId) => Items(
        "WHERE id IN (SELECT item_id FROM item_people WHERE person_id = $1) ORDER BY added_utc DESC, id DESC", personId);

    // ---- links ----

    /// <summary>Links two scans both ways, first clearing the links that point at either.</summary>
    public void LinkItems(long a, long b) => Write(() =>
    {
        // Clearing every link that points at a or b first breaks their old partners' back-links,
        // so each item ends with at most one partner. For example, with 1↔2 and 3↔4, LinkItems(1,
        // 3) leaves 2 and 4 unlinked and sets 1↔3.
        Exec("UPDATE items SET linked_item_id = NULL WHERE linked_item_id IN ($1, $2)", a, b);
        Exec("UPDATE items SET linked_item_id = $2 WHERE id = $1", a, b);
        Exec("UPDATE items SET linked_item_id = $1 WHERE id = $2", a, b);
    });

    public void UnlinkItem(long id) => Write(() =>
    {
        // The partner is cleared only if it points back here; a link to this item from some other
        // item is kept. This item's own link is cleared next.
        Exec("UPDATE items SET linked_item_id = NULL WHERE linked_item_id = $1 AND id = (SELECT linked_item_id FROM items WHERE id = $1)", id);
        Exec("UPDATE items SET linked_item_id = NULL WHERE id = $1", id);
    });

    // ---- removing and restoring ----

    /// <summary>
    /// Takes the scans out of the library with all they had, and returns that for undo. The files on
    /// disk are never touched; their paths are remembered so a folder import skips them.
    /// </summary>
    public IReadOnlyList<RemovedItemSnapshot> RemoveItems(IEnumerable<long> ids)
    {
        // Snapshots are added inside the Write body and returned once it has finished.
        var removed = new List<RemovedItemSnapshot>();
        Write(() =>
        {
            // Distinct keeps an id listed twice from being removed twice. Ids with no item are
            // skipped.
            foreach (var id in ids.Distinct())
            {
                if (GetItem(id) is not { } item) continue;
                // The snapshot is read before the deletes, inside the same transaction, so undo
                // gets exactly the rows that are removed.
                removed.Add(new RemovedItemSnapshot(item, GetTranscription(id), GetTranslation(id), DatesForItem(id), PeopleForItem(id)));
                // The table names come from this fixed list, never from input.
                foreach (var table in new[] { "transcriptions", "translations", "dates", "item_people" })
                    Exec($"DELETE FROM {table} WHERE item_id = $1", id);
                Exec("DELETE FROM search WHERE rowid = $1", id);
                Exec("DELETE FROM items WHERE id = $1", id);
                // OR IGNORE because the path may already be marked as removed.
                Exec("INSERT OR IGNORE INTO removed_paths(path) VALUES($1)", item.Path);
            }
        });
        return removed;
    }

    /// <summary>Puts removed scans back under their old ids; returns the ids restored.</summary>
    public IReadOnlyList<long> RestoreRemovedItems(IEnumerable<RemovedItemSnapshot> snapshots)
    {
        // Ids are collected only for snapshots that were actually put back.
        var restored = new List<long>();
        Write(() =>
        {
            foreach (var s in snapshots)
            {
                var i = s.Item;
                // A scan imported again since keeps its place; the snapshot is dropped.
                if (Scalar("SELECT 1 FROM items WHERE id = $1 OR path = $2", i.Id, i.Path) is not null) continue;
                // The item goes back under its old id. The check just above has made sure that
                // neither the id nor the path is in use.
                Exec("""
                    INSERT INTO items(id, path, file_name, title, kind, ocr_status, thumbnail_path, width, height, file_size,
                      notes, favorite, linked_item_id, added_utc) VALUES($1, $2, $3, $4, $5, $6, $7, $8, $9, $10, $11, $12, $13, $14)
                    """, i.Id, i.Path, i.FileName, i.Title, (int)i.Kind, (int)i.OcrStatus, i.ThumbnailPath, i.Width, i.Height,
                    i.FileSize, i.Notes, i.Favorite, i.LinkedItemId, i.AddedUtc.ToString("O"));
                if (s.Transcription is { } t)
                    Exec("""
                        INSERT INTO transcriptions(item_id, text, raw_text, engine, confidence, corrected, uncertain_json)
                        VALUES($1, $2, $3, $4, $5, $6, $7)
                        """, i.Id, t.Text, t.RawText, t.Engine, t.Confidence, t.Corrected, t.UncertainJson);
                if (s.Translation is { } tr)
                    Exec("INSERT INTO translations(item_id, text, language_name, source_text) VALUES($1, $2, $3, $4)",
                        i.Id, tr.Text, tr.LanguageName, tr.SourceText);
                // Dates go back under their old ids.
                foreach (var d in s.Dates)
                    Exec("INSERT INTO dates(id, item_id, value, source, confirmed, extracted) VALUES($1, $2, $3, $4, $5, $6)",
                        d.Id, i.Id, d.Value, d.Source, d.Confirmed, d.Extracted);
                // People are matched by name, not by the old id, because the person may have been
                // deleted or renamed since; a missing person is created again.
                foreach (var p in s.People)
                    Exec("INSERT OR IGNORE INTO item_people(item_id, person_id) VALUES($1, $2)", i.Id, PersonId(p.Name));
                Exec("DELETE FROM removed_paths WHERE path = $1", i.Path);
                // Indexing comes after the transcription is back, so the restored text can be
                // searched.
                Index(i.Id);
                restored.Add(i.Id);
            }
        });
        return restored;
    }

    /// <summary>Fills the search index again from the items and their text.</summary>
    public void RebuildIndex() => Write(() =>
    {
        // Clears the whole search table and fills it again from every item, all in one
        // transaction.
        Exec("DELETE FROM search");
        Exec(IndexSql);
    });
}
