using System.Diagnostics;
using System.Text;
using System.Text.Json;
using Velrero.Data.Records;
using Velrero.Worker.WebSync;
using Xunit;

namespace Velrero.Tests;

public class WorkerRunTests
{
    private const string WorkerName = "Velrero.Worker.WebSync";

    [Fact]
    public async Task Console_cycle_imports_the_shop()
    {
        var images = PrepareRun(retryDelaySeconds: 1);
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr IN ('001234', '005678', '000042')");
        TestDatabase.Execute("DELETE FROM velrero.product_web_images WHERE artnr = '001234'");
        // The color dictionary starts with Paars only. The expected Blauw, Rood and Wit after the
        // run show that the run replaces the column's values rather than adding to them.
        await DictionaryValueRecord.ReplaceColumnValues("products", "color", ["Paars"]);

        using (var service = new WebSyncWindowsService())
        {
            // The checks below read the results right after this call, so RunConsole must finish a
            // whole cycle before it returns.
            service.RunConsole();
        }

        var kaars = (await ProductWebInfoRecord.Get("001234")).Item!;
        Assert.Equal((true, false, false), (kaars.IsTrending, kaars.IsNieuw, kaars.IsActies));
        Assert.Equal(("Geurkaars vanille", "Op voorraad", "2 halen, 1 betalen"), (kaars.Title, kaars.StockMessage, kaars.PromoText));
        Assert.Equal((false, false, true), Flags((await ProductWebInfoRecord.Get("005678")).Item!));
        Assert.Equal((false, true, false), Flags((await ProductWebInfoRecord.Get("000042")).Item!));
        // Product 005678 gets no file in this list, and 000042 gets only a 95 file.
        foreach (var file in new[] { "290/001234/001234_1.png", "290/001234/001234_2.png", "95/001234/001234_2.png", "95/000042/000042_1.png" })
        {
            Assert.True(File.Exists(Path.Combine(images, file)), file);
        }

        // The size segment of each stored URL is replaced by a {size} placeholder.
        Assert.Equal(
            [ShopServer.ImagesUrl + "/pub/cdn/001234/{size}/geurkaars-1.png", ShopServer.ImagesUrl + "/pub/cdn/001234/{size}/geurkaars-2.png"],
            TestDatabase.Query<string>("SELECT image_url_template FROM velrero.product_web_images WHERE artnr = '001234' ORDER BY image_no"));
        // The vanished product keeps its row, but its URL is blanked and its update time is
        // cleared.
        var gone = (await ProductWebInfoRecord.Get("777777")).Item!;
        Assert.Equal((string.Empty, null), (gone.Url, gone.WebInfoUpdatedAt));
        Assert.Equal(["Blauw", "Rood", "Wit"], (await DictionaryValueRecord.GetValuesMap("products")).Item!["color"]);
        var worker = (await WorkerInfoRecord.Get(WorkerName)).Item!;
        Assert.Equal(("Stopped", "100"), (worker.Status, worker.Progress));
        Directory.Delete(images, true);
    }

    [Fact]
    public async Task Service_mode_pauses_continues_and_stops_itself()
    {
        // A three-second retry delay keeps the worker waiting between recheck attempts long enough
        // to receive the pause signal.
        var images = PrepareRun(retryDelaySeconds: 3);
        var output = new StringBuilder();
        using var worker = StartService(output);

        // The recheck of the vanished product waits between attempts, long enough to pause in.
        await WaitForOutput(output, "Stale links recheck started");
        Signal("TSTP", worker.Id);
        await WaitForOutput(output, "Worker paused.");
        // Eight seconds is well past the three-second retry delay, so a worker that ignored the
        // pause would already have moved on or exited.
        await Task.Delay(TimeSpan.FromSeconds(8));
        Assert.False(worker.HasExited);
        Assert.Equal("Paused", (await WorkerInfoRecord.Get(WorkerName)).Item!.Status);

        Signal("CONT", worker.Id);
        // On timeout, the collected output becomes the failure message.
        Assert.True(worker.WaitForExit(TimeSpan.FromSeconds(60)), Text(output));
        // The parameterless WaitForExit also waits for the redirected streams to close, so the
        // last output lines are in the builder before it is read.
        worker.WaitForExit();
        Assert.Equal(0, worker.ExitCode);
        Assert.Contains("Worker resumed.", output.ToString());
        Assert.Contains("WebSync run report", output.ToString());
        Assert.Equal("Stopped", (await WorkerInfoRecord.Get(WorkerName)).Item!.Status);
        Assert.Equal(string.Empty, (await ProductWebInfoRecord.Get("777777")).Item!.Url);
        Directory.Delete(images, true);
    }

    [Fact]
    public void Service_mode_stops_itself_after_a_failed_cycle()
    {
        // A missing sitemap fails the cycle, and the worker is still expected to exit by itself.
        var images = PrepareRun(retryDelaySeconds: 0, sitemapPath: "/missing.xml");
        var output = new StringBuilder();
        using var worker = StartService(output);

        var exited = worker.WaitForExit(TimeSpan.FromSeconds(60));
        // A hung child is killed so that it does not outlive the test before the assertion fails.
        if (!exited) worker.Kill();
        Assert.True(exited, Text(output));
        worker.WaitForExit();
        Assert.Contains("Failures in SitemapDownload: 1", output.ToString());
        Directory.Delete(images, true);
    }

    /// <summary>
    /// The program runs from its own build folder, in the configuration of this one.
    /// </summary>
    private static Process StartService(StringBuilder output)
    {
        // This is the test's own output path relative to its project, for example
        // bin/<configuration>/<framework>. It is reused under the worker project to find a build
        // made with the same settings.
        var build = Path.GetRelativePath(Path.Combine(ShopServer.RepositoryRoot, "tests", "Velrero.Tests"), AppContext.BaseDirectory);
        var program = Path.Combine(ShopServer.RepositoryRoot, "Velrero.Worker.WebSync", build, "Velrero.Worker.WebSync.dll");
        var start = new ProcessStartInfo("dotnet", [program, "--service"])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        var worker = Process.Start(start)!;
        // The handlers run on other threads, so each append takes the builder's lock.
        worker.OutputDataReceived += (_, args) => { lock (output) output.AppendLine(args.Data); };
        worker.ErrorDataReceived += (_, args) => { lock (output) output.AppendLine(args.Data); };
        worker.BeginOutputReadLine();
        worker.BeginErrorReadLine();
        return worker;
    }

    /// <summary>
    /// Points the worker at the stand-in shop and a new image folder, and leaves a product in the
    /// table whose page is gone from the site.
    /// </summary>
    private static string PrepareRun(int retryDelaySeconds, string sitemapPath = "/sitemap.xml")
    {
        ShopServer.EnsureStarted();
        var images = ShopServer.CreateTempFolder();
        var parameters = new Dictionary<string, string>
        {
            ["SITEMAP_URL"] = ShopServer.PagesUrl + sitemapPath,
            ["TRENDING_URL"] = ShopServer.PagesUrl + "/trending",
            ["NIEUW_URL"] = ShopServer.PagesUrl + "/nieuw",
            ["ACTIES_URL"] = ShopServer.PagesUrl + "/acties",
            ["TARGET_IMAGES_PATH"] = images,
            ["RETRY_DELAY_SECONDS"] = retryDelaySeconds.ToString()
        };
        // Upserting replaces parameters left by an earlier test in the same row.
        TestDatabase.Execute(
            "INSERT INTO velrero.worker_info (name, parameters) VALUES (@Name, CAST(@Json AS jsonb)) ON CONFLICT (name) DO UPDATE SET parameters = EXCLUDED.parameters",
            new { Name = WorkerName, Json = JsonSerializer.Serialize(parameters.Select(pair => new WorkerParameter { Parametr = pair.Key, Value = pair.Value })) });
        // The upsert resets the URL and the old update time, because an earlier run blanks them.
        TestDatabase.Execute(
            "INSERT INTO velrero.products (artnr, url, title, web_info_updated_at) VALUES ('777777', @Url, 'Verdwenen', '2020-01-01') ON CONFLICT (artnr) DO UPDATE SET url = EXCLUDED.url, web_info_updated_at = EXCLUDED.web_info_updated_at",
            new { Url = ShopServer.PagesUrl + "/p/verdwenen-777" });
        return images;
    }

    private static (bool?, bool?, bool?) Flags(ProductWebInfoRecord record) => (record.IsTrending, record.IsNieuw, record.IsActies);

    private static void Signal(string signal, int processId)
    {
        // The signal is sent by running kill, so these tests need a system that provides that
        // command.
        using var kill = Process.Start("kill", [$"-{signal}", processId.ToString()]);
        kill.WaitForExit();
    }

    private static async Task WaitForOutput(StringBuilder output, string text)
    {
        // The loop polls up to 300 times at 100 ms, about thirty seconds, before it fails.
        for (var i = 0; i < 300 && !Contains(output, text); i++)
        {
            await Task.Delay(100);
        }

        Assert.True(Contains(output, text), $"No \"{text}\" in:\n{Text(output)}");
    }

    private static bool Contains(StringBuilder output, string text) => Text(output).Contains(text);

    /// <summary>
    /// The output handlers append on other threads, so the text is read under the same lock.
    /// </summary>
    private static string Text(StringBuilder output)
    {
        lock (output) return output.ToString();
    }
}
