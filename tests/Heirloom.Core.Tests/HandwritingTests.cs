/*
 * Tests the handwriting reader, the job queue, reader location and download, translation, and
 * asking the archive, all driving the llama-mtmd-cli program held in Stub. Engine points a
 * HandwritingEngine at empty model files and that program. Scan draws ink bands on a light image
 * and writes the text Stub should return into a .txt beside it. Until polls a condition, and Run
 * enqueues a job on a new JobQueue and waits until it is no longer active.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using Heirloom.Core.Ask;
using Heirloom.Core.Delivery;
using Heirloom.Core.Jobs;
using Heirloom.Core.Ocr;
using Heirloom.Core.Translate;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Heirloom.Core.Tests;

public sealed class HandwritingTests
{
    private static readonly string Stub = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/llama-mtmd-cli"));

    private static HandwritingEngine Engine(TestData d)
    {
        var engine = new HandwritingEngine();
        // The model files only need to exist; they are left empty.
        File.WriteAllText(engine.Settings.ModelPath = Path.Combine(d.Root, "gemma-3.gguf"), "");
        File.WriteAllText(engine.Settings.MmprojPath = Path.Combine(d.Root, "mmproj.gguf"), "");
        engine.Settings.CliPath = Stub;
        return engine;
    }

    /// <summary>Strokes at inkRows; text is what the stand-in reads.</summary>
    private static string Scan(TestData d, string name, int height, string? text, params int[] inkRows)
    {
        var path = Path.Combine(Directory.CreateDirectory(Path.Combine(d.Root, "scans")).FullName, name);
        using var image = new Image<L8>(300, height, new L8(240));
        foreach (var y in inkRows)
            for (var i = 0; i < 260 * 20; i++) image[20 + i % 260, y + i / 260] = new L8(20);
        image.SaveAsPng(path);
        if (text is not null) File.WriteAllText(path + ".txt", text);
        return path;
    }

    private static async Task Until(Func<bool> done)
    {
        // Gives up after 500 polls of 20 ms, about ten seconds, and then fails on the condition.
        for (var i = 0; i < 500 && !done(); i++) await Task.Delay(20);
        Assert.True(done());
    }

    private static async Task Run(Job job)
    {
        new JobQueue().Enqueue(job);
        await Until(() => !job.IsActive);
    }

    [Fact]
    public async Task ReadsOneScanAndMeasuresAPiece()
    {
        using var d = new TestData();
        var engine = Engine(d);
        var reading = await engine.ReadAsync(Scan(d, "a.png", 400, "Dear [Anna|Anne],\nhi", 50));
        // Bracketed alternatives are resolved to the first word, and the pair is recorded as
        // uncertain.
        Assert.Equal("Dear Anna,\nhi", reading.Text);
        Assert.Equal([new UncertainWord("Anna", "Anne")], reading.Uncertain);
        // An engine with nothing measured still gives a first-run estimate.
        Assert.NotNull(new HandwritingEngine().Estimate(300, 3000).FirstRun);
    }

    [Fact]
    public async Task ReadsScansAsAJobKeepingHandCorrectionsUnlessReplaced()
    {
        using var d = new TestData();
        var engine = Engine(d);
        var (a, b) = (d.AddItem("a.png"), d.AddItem("b.png"));
        Scan(d, "a.png", 300, "Lieber [Hans|Hanz]", 50);
        Scan(d, "b.png", 300, "Oslo, 1931", 50);
        d.Catalog.SaveCorrectedText(a, "Lieber Hans, by hand");

        var job = new HandwritingBatchJob(d.Catalog, engine, [a, b], false);
        // A fresh start finds what an unfinished batch has still to read; each saved scan is announced and trimmed.
        var unfinished = Assert.Single(HandwritingBatchJob.TakeUnfinished());
        Assert.Equal([a, b], unfinished.Ids);
        Assert.False(unfinished.Replace);
        var saved = new List<string>();
        job.ItemSaved += id => saved.Add($"{id} saved, left: {string.Join(",", Assert.Single(HandwritingBatchJob.TakeUnfinished()).Ids)}");
        await Run(job);
        Assert.Equal((JobState.Finished, 2L), (job.State, job.Done));
        // After each save the remaining list shrinks, ending empty.
        Assert.Equal([$"{a} saved, left: {b}", $"{b} saved, left: "], saved);
        Assert.Empty(HandwritingBatchJob.TakeUnfinished());
        var (ta, tb) = (d.Catalog.GetTranscription(a)!, d.Catalog.GetTranscription(b)!);
        // Without replace, the hand correction is kept while the new reading's uncertain words are
        // still stored.
        Assert.Equal(("Lieber Hans, by hand", true), (ta.Text, ta.Corrected));
        Assert.Contains("Hanz", ta.UncertainJson);
        // With no correction, the reading is saved under the engine's name with no uncertain
        // words.
        Assert.Equal(("Oslo, 1931", "handwriting-gemma", "[]"), (tb.Text, tb.Engine, tb.UncertainJson));

        // With replace set, the new reading overwrites the hand correction.
        await Run(new HandwritingBatchJob(d.Catalog, engine, [a], true));
        Assert.Equal("Lieber Hans", d.Catalog.GetTranscription(a)!.Text);
    }

    [Fact]
    public async Task AMissingModelFileFailsTheJobWithTheError()
    {
        using var d = new TestData();
        var engine = Engine(d);
        var id = d.AddItem("a.png");
        Scan(d, "a.png", 300, "text", 50);
        File.Delete(engine.Settings.ModelPath);
        var job = new HandwritingBatchJob(d.Catalog, engine, [id], false);
        await Run(job);
        Assert.Equal(JobState.Failed, job.State);
        // The error names the missing model file.
        Assert.Contains("gemma-3.gguf", job.Error);
        // A failed batch isn't queued again at the next start.
        Assert.Empty(HandwritingBatchJob.TakeUnfinished());
    }

    private sealed class GateJob(string title) : Job(title)
    {
        public readonly TaskCompletionSource Gate = new();

        protected override async Task RunAsync(CancellationToken ct)
        {
            // Blocks until the test releases Gate, then checkpoints so a pause or cancel asked
            // meanwhile takes effect.
            await Gate.Task.WaitAsync(ct);
            await CheckpointAsync(ct);
        }
    }

    [Fact]
    public async Task QueueRunsInOrderPausesResumesCancelsAndClears()
    {
        var queue = new JobQueue();
        GateJob a = new("a"), b = new("b"), c = new("c"), e = new("e");
        foreach (var job in new[] { a, b, c }) queue.Enqueue(job);
        await Until(() => a.State == JobState.Running);
        // Only one job runs; the others wait, and all three count as active.
        Assert.Equal((JobState.Waiting, JobState.Waiting, 3), (b.State, c.State, queue.ActiveCount));

        queue.Pause(a);
        a.Gate.SetResult();
        b.Gate.SetResult();
        // a was asked to pause while blocked on its gate, so it pauses at the checkpoint after the
        // gate opens.
        await Until(() => a.State == JobState.Paused);
        queue.Cancel(c);
        // A waiting job is cancelled at once.
        Assert.Equal(JobState.Cancelled, c.State);
        await Task.Delay(100);
        // b's gate is open, yet the queue doesn't start it while a is paused.
        Assert.Equal(JobState.Waiting, b.State);

        queue.Resume(a);
        queue.Enqueue(e);
        await Until(() => e.State == JobState.Running);
        queue.Cancel(e);
        // e is still blocked on its gate; the wait honours the token, so e ends Cancelled.
        await Until(() => e.State == JobState.Cancelled);
        Assert.Equal((JobState.Finished, JobState.Finished), (a.State, b.State));

        queue.ClearFinished();
        // Finished and cancelled jobs alike are cleared, leaving none.
        Assert.Empty(queue.Jobs);
    }

    [Fact]
    public async Task LocatesTheReaderInAFolder()
    {
        using var d = new TestData();
        var folder = Directory.CreateDirectory(Path.Combine(d.Root, "copied", "gguf")).Parent!.FullName;
        var engine = new HandwritingEngine();
        File.WriteAllText(Path.Combine(folder, "gguf", "gemma-3-4b-it-Q4_K_M.gguf"), "");
        await engine.UseFolderAsync(folder);
        Assert.False(engine.IsAvailable);
        // With only a model file, the error names the missing reader program and mmproj file.
        Assert.Contains("cli, its mmproj", engine.LastError);

        File.Copy(Stub, Path.Combine(folder, "llama-mtmd-cli"));
        File.WriteAllText(Path.Combine(folder, "gguf", "mmproj-model-f16.gguf"), "");
        await engine.UseFolderAsync(folder);
        // What the folder search found persists, so a new engine is available too.
        Assert.True(new HandwritingEngine().IsAvailable);
        // Stub reports a single CPU device.
        Assert.Equal([new HandwritingDevice("CPU", "Stand-in CPU", true)], engine.AvailableDevices);
    }

    [Fact]
    public async Task DownloadsTheReaderAndFindsItInstalled()
    {
        using var d = new TestData();
        var rid = RuntimeInformation.RuntimeIdentifier;
        var served = Directory.CreateDirectory(Path.Combine(d.Root, "served", rid)).Parent!.FullName;
        File.Copy(Stub, Path.Combine(served, rid, "llama-mtmd-cli"));
        File.WriteAllText(Path.Combine(served, "gemma-3-4b-it.gguf"), "model");
        File.WriteAllText(Path.Combine(served, "mmproj-gemma-3-4b-it.gguf"), "mmproj");
        // Binding to port 0 picks a free port, which is then released and handed to HttpListener.
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        var address = $"http://127.0.0.1:{((IPEndPoint)port.LocalEndpoint).Port}/";
        port.Stop();
        using var http = new HttpListener();
        http.Prefixes.Add(address);
        http.Start();
        _ = Task.Run(async () =>
        {
            while (http.IsListening)
            {
                var context = await http.GetContextAsync();
                // Serves files by URL path, answers HEAD with only the length, and returns 404 for
                // anything missing.
                var file = Path.Combine(served, context.Request.Url!.AbsolutePath.TrimStart('/'));
                if (!File.Exists(file)) context.Response.StatusCode = 404;
                else if (context.Request.HttpMethod == "HEAD") context.Response.ContentLength64 = new FileInfo(file).Length;
                else context.Response.OutputStream.Write(File.ReadAllBytes(file));
                context.Response.Close();
            }
        });

        var engine = new HandwritingEngine();
        // Searches before anything is installed.
        await engine.LocateAsync();
        engine.Settings.DownloadUrl = address;
        var job = new ModelDownloadJob(engine);
        await Run(job);
        Assert.Equal((JobState.Finished, 1.0), (job.State, job.Fraction));
        // A failed search before the download doesn't outlast it.
        Assert.Equal("Ready to read handwriting.", engine.Status);
        Assert.True(new HandwritingEngine().IsAvailable);
        Assert.Single(engine.AvailableDevices);
        // The install is recorded with the model path and the runtime identifier whose program was
        // downloaded.
        var installed = ModelDownloadJob.ReadInstalled()!;
        Assert.Equal((engine.Settings.ModelPath, rid), (installed.ModelPath, installed.RuntimeId));
    }

    private sealed class Record<T> : IProgress<T>
    {
        public readonly List<T> Items = [];
        public void Report(T value) => Items.Add(value);
    }

    [Fact]
    public async Task TranslatesInPartsAndGoesStaleWhenTheTextChanges()
    {
        using var d = new TestData();
        var id = d.AddItem();
        // Fifteen sentences per paragraph, and two paragraphs split by a blank line, make the
        // translation run in two parts.
        var paragraph = string.Join(" ", Enumerable.Repeat("Wir sind gut angekommen und die Kinder sind gesund.", 15));
        var text = paragraph + "\n\n" + paragraph;
        d.Catalog.SaveRecognizedText(id, text, "windows-ocr", null);
        var translator = new Translator(d.Catalog, Engine(d));
        var steps = new Record<(int Step, int Total)>();
        await translator.TranslateAsync(id, steps);
        // One report per part, numbered from 0, with the total of 2.
        Assert.Equal([(0, 2), (1, 2)], steps.Items);
        var translation = d.Catalog.GetTranslation(id)!;
        // The language is detected from the text, and the saved translation equals the source text
        // here.
        Assert.Equal(("German", text), (translation.LanguageName, translation.Text));
        Assert.False(translator.IsStale(translation));
        d.Catalog.SaveCorrectedText(id, paragraph);
        // Saving a different text makes the earlier translation stale.
        Assert.True(translator.IsStale(translation));
    }

    [Fact]
    public async Task AsksWithCitedSourcesAndAnUnsupportedNumber()
    {
        using var d = new TestData();
        var engine = Engine(d);
        var letter = d.AddItem("a.png", title: "From Anna");
        d.Catalog.SaveRecognizedText(letter, "Dear Mother,\nWe moved to Oslo on 2 May 1931. Anna found work.", "user", null);
        d.Catalog.SaveRecognizedText(d.AddItem("b.png"), "The harvest was poor.", "user", null);
        d.Catalog.AddDate(letter, "1931-05-02", "2 May 1931", true);

        var ask = new ArchiveAsk(d.Catalog, engine, new Record<string>());
        var answer = await ask.AskAsync("Did Anna move to Oslo in 1931 or 1925?");
        Assert.True(answer.Found);
        // A year in the question that no source supports is listed as unsupported.
        Assert.Equal(["1925"], answer.Unsupported);
        // The one source is the matching sentence of the letter, numbered 1, with its title and
        // confirmed date.
        Assert.Equal([new AskSource(1, letter, "From Anna", "1931-05-02", "We moved to Oslo on 2 May 1931.")], answer.Sources);

        var none = await ask.AskAsync("What of the zeppelin?");
        // A question with no matching text finds nothing and cites no sources.
        Assert.Equal((false, 0), (none.Found, none.Sources.Count));
    }

    [Theory]
    [InlineData(1024, 1)]
    [InlineData(1025, 2)]
    [InlineData(3508, 4)]
    public void EstimatesPiecesWithNoTimeUntilMeasured(int height, int pieces)
    {
        using var d = new TestData();
        // A height of 1024 gives one piece, 1025 gives two and 3508 gives four. With nothing
        // measured yet, no time is given.
        Assert.Equal((pieces, (TimeSpan?)null), new HandwritingEngine().Estimate(2480, height));
    }

    [Theory]
    [InlineData(true, 1)]
    [InlineData(false, 0)]
    public async Task SkipsBlankPiecesWhenAsked(bool skip, int skipped)
    {
        using var d = new TestData();
        var engine = Engine(d);
        engine.Settings.SkipBlankTiles = skip;
        var reading = await engine.ReadAsync(Scan(d, "tall.png", 3000, null, 100, 2700));
        // A 3000-high scan is read in three pieces. With ink only near its top and bottom, the
        // middle piece holds none and is skipped only when asked.
        Assert.Equal((3, skipped), (reading.Pieces, reading.Skipped));
    }

    [Theory]
    [InlineData("[ the | he ] said [so|to]", "the said so", "the/he so/to")]
    [InlineData("an [illegible] word", "an [illegible] word", "")]
    [InlineData("[same|same]", "same", "")]
    public void ParsesDoubtfulWords(string output, string text, string words)
    {
        // Spaces inside brackets are trimmed. A bracket with no bar stays as written, and
        // identical alternatives aren't counted as uncertain.
        var (parsed, uncertain) = HandwritingEngine.ParseDoubtful(output);
        Assert.Equal(text, parsed);
        Assert.Equal(words, string.Join(" ", uncertain.Select(u => u.Chosen + "/" + u.Alternative)));
    }

    [Theory]
    [InlineData("Lieber Hans, wir sind gut angekommen und die Kinder sind gesund.", "German")]
    [InlineData("Kära mor, vi har det bra här och barnen är friska. Jag skriver snart igen.", "Swedish")]
    [InlineData("Kjære mor, vi har det bra her og barna er friske. Jeg skriver snart igjen, hva med deg?", "Norwegian")]
    [InlineData("Dear mother, we are well here and the children are in good health.", null)]
    [InlineData("Lieber Hans", null)]
    public void DetectsTheLanguageOfAText(string text, string? language)
    {
        // Short texts and English give no language.
        Assert.Equal(language, Translator.Detect(text)?.Name);
    }
}
