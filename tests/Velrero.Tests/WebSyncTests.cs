using Velrero.Data.Records;
using Velrero.Worker.WebSync;
using Velrero.Worker.WebSync.Engine;
using Xunit;

namespace Velrero.Tests;

using Worker = Velrero.Library.WorkersCore.Worker;

public class WebSyncTests
{
    /// <summary>
    /// These are the three product pages the sitemap is expected to yield, in this order; later
    /// record and link checks refer to them through these constants.
    /// </summary>
    private const string Kaars = ShopServer.PagesUrl + "/p/geurkaars-vanille-1";
    private const string Vaas = ShopServer.PagesUrl + "/p/vaas-blauw-5678";
    private const string Info = ShopServer.PagesUrl + "/p/info-levering";

    [Fact]
    public async Task Sitemap_lists_each_http_link_once_and_fails_when_missing()
    {
        ShopServer.EnsureStarted();
        var loader = new WebSyncSitemapLoader();
        var report = new WebSyncRunReport();

        // The expected list is compared in order, so the loader must return links in the sitemap's
        // order with no repeats.
        var links = await loader.DownloadProductLinksAsync(ShopServer.PagesUrl + "/sitemap.xml", 0, 5, 0, report, ShopServer.NoPause, default);
        Assert.Equal([Kaars, Vaas, Info], links);

        var missing = await Assert.ThrowsAsync<WebSyncOperationException>(() =>
            loader.DownloadProductLinksAsync(ShopServer.PagesUrl + "/missing.xml", 1, 5, 0, report, ShopServer.NoPause, default));
        Assert.Equal("SitemapDownload", missing.Operation);
        // With 1 in the second argument, the failure message is expected to report 2 attempts.
        Assert.Contains("after 2 attempts", missing.Message);

        // A product page fed in as a sitemap must also end in WebSyncOperationException.
        await Assert.ThrowsAsync<WebSyncOperationException>(() =>
            loader.DownloadProductLinksAsync(Kaars, 0, 5, 0, report, ShopServer.NoPause, default));

        // A stop during the last attempt is a cancellation, not a download failure.
        using var stopping = new CancellationTokenSource();
        // The pause check cancels the token, so the loader sees the stop only through its token,
        // and the test expects cancellation rather than a download failure.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            loader.DownloadProductLinksAsync(ShopServer.PagesUrl + "/sitemap.xml", 0, 5, 0, report, StopOnPauseCheck(stopping), stopping.Token));
    }

    [Fact]
    public async Task Links_processor_runs_and_counts_every_link()
    {
        ShopServer.EnsureStarted();
        TestDatabase.Init();
        var report = new WebSyncRunReport();
        var processor = new WebSyncProductLinksProcessor(new WebSyncProductTaskRunner());
        string[] links = [Kaars, Vaas, Info, ShopServer.PagesUrl + "/p/missing"];

        await processor.ProcessAsync(links, "", false, new WebSyncCollectionSnapshot(), 2, 0, 5, 0, report, ShopServer.NoPause, default);

        // The failed link still counts as processed, so the count equals all four links.
        Assert.Equal(4, report.GetProcessedTasksForSpeed());
        // Worker.ProgressInfo is static, which is one reason the assembly turns off test
        // parallelism.
        Assert.Equal("4/4 (100%)", Worker.ProgressInfo);
        // Three of the four pages download, because the missing page fails. Only two are updated,
        // because the info page carries no article number.
        Assert.Contains("PagesDownloaded=3, PagesUpdated=2", report.BuildSummaryReport(TimeSpan.FromMinutes(1), 4));
        Assert.Contains("Failures in PageDownload: 1", report.BuildFullReport(TimeSpan.FromMinutes(1), 4));

        using var cancelled = new CancellationTokenSource();
        // The token is cancelled before the call, so cancellation is expected even though every
        // link could be fetched.
        cancelled.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            processor.ProcessAsync(links, "", false, new WebSyncCollectionSnapshot(), 2, 0, 5, 0, report, ShopServer.NoPause, cancelled.Token));
    }

    [Fact]
    public void Report_counts_and_collects_values_from_parallel_tasks()
    {
        var report = new WebSyncRunReport();
        // A report that has registered nothing yields an empty snapshot.
        Assert.Empty(report.BuildDictionaryValueSnapshot());

        // A thousand parallel iterations check that counters and value sets survive concurrent
        // updates without lost increments.
        Parallel.For(0, 1000, i =>
        {
            report.IncrementPageDownloaded();
            report.IncrementImageFound(2);
            // For example, i=3 gives Blauw, i=4 gives Rood and i=5 gives " Rood ". Because only
            // Blauw and Rood are expected, values are trimmed and duplicates merged.
            report.RegisterDictionaryValue("products", "color", i % 3 == 0 ? "Blauw" : i % 2 == 0 ? "Rood" : " Rood ");
            // An empty value still creates the series column, as the snapshot lookup below shows,
            // but adds no value to it.
            report.RegisterDictionaryValue("products", "series", "");
            // The iterations 0, 100, …, 900 make ten failures, which match the Failures=10 and
            // PageDownload counts.
            if (i % 100 == 0) report.RegisterException("PageDownload", new InvalidOperationException("down"), $"Task {i} failed.");
        });

        var snapshot = report.BuildDictionaryValueSnapshot().ToDictionary(item => item.ColumnName);
        Assert.Equal(["Blauw", "Rood"], snapshot["color"].Values.Order());
        Assert.Empty(snapshot["series"].Values);
        Assert.All(snapshot.Values, item => Assert.Equal("products", item.TableName));
        // The speed is 10 tasks over 2 minutes, which gives 5 tasks/min.
        var summary = report.BuildSummaryReport(TimeSpan.FromMinutes(2), 10);
        Assert.Contains("PagesDownloaded=1000", summary);
        Assert.Contains("ImagesFound=2000", summary);
        Assert.Contains("Failures=10", summary);
        Assert.Contains("Speed=5 tasks/min", summary);
        Assert.Contains("Failures in PageDownload: 10", report.BuildFullReport(TimeSpan.FromMinutes(2), 10));
    }

    [Fact]
    public async Task Product_page_rules()
    {
        ShopServer.EnsureStarted();
        // Deleting the rows first ensures that the records read below come from this run.
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr IN ('001234', '005678', '999999')");
        var runner = new WebSyncProductTaskRunner();
        var snapshot = new WebSyncCollectionSnapshot();
        // Only 001234 is in the trending set, so the candle expects IsTrending true and the vase
        // expects false.
        snapshot.TrendingArticleNumbers.Add("001234");
        var report = new WebSyncRunReport();

        foreach (var link in new[] { Kaars, Vaas, Info })
        {
            await runner.ExecuteWithRetryAsync(link, "", false, snapshot, 0, 5, 0, report, ShopServer.NoPause, default);
        }

        // The specification list wins over the embedded JSON's sku.
        Assert.Null((await ProductWebInfoRecord.Get("999999")).Item);
        // The page runs keep 001234 as the candle's article number even though the embedded JSON
        // names 999999.
        var kaars = (await ProductWebInfoRecord.Get("001234")).Item!;
        Assert.Equal("Geurkaars vanille", kaars.Title);
        // A category path "Wonen > Kaarsen" gives the first segment as root and the final one as
        // last.
        Assert.Equal(("Wonen > Kaarsen", "Wonen", "Kaarsen"), (kaars.Category, kaars.RootCategory, kaars.LastCategory));
        Assert.Equal(6, kaars.MinimumOrderQuantity);
        Assert.Equal((true, false, true), (kaars.CanOrder, kaars.OnlineOnly, kaars.IsTrending));
        Assert.Equal(("Glas", "Wit", "Vanille"), (kaars.Material, kaars.Color, kaars.Series));
        // Description lines are joined with Environment.NewLine, so the expected text follows the
        // platform.
        Assert.Equal("Een kaars met de geur van vanille." + Environment.NewLine + "Brandt 30 uur.", kaars.Description);
        var vaas = (await ProductWebInfoRecord.Get("005678")).Item!;
        Assert.Equal((false, true, false), (vaas.CanOrder, vaas.OnlineOnly, vaas.IsTrending));
        // The page without an article number is downloaded but not stored.
        Assert.Contains("PagesDownloaded=3, PagesUpdated=2", report.BuildSummaryReport(TimeSpan.Zero, 0));

        // A stop during the last attempt reaches the caller and is no task failure.
        using var stopping = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            runner.ExecuteWithRetryAsync(Kaars, "", false, snapshot, 0, 5, 0, report, StopOnPauseCheck(stopping), stopping.Token));
        // The cancelled run must leave the failure count at zero.
        Assert.Contains("Failures=0", report.BuildSummaryReport(TimeSpan.Zero, 0));
    }

    [Fact]
    public async Task Collection_page_rules()
    {
        ShopServer.EnsureStarted();
        var loader = new WebSyncCollectionLoader();
        var report = new WebSyncRunReport();
        // This local helper fixes every argument except the page path, so each scan uses the same
        // settings and report.
        Task<WebSyncCollectionLoader.CollectionScanResult> Scan(string page) =>
            loader.DownloadCollectionAsync(ShopServer.PagesUrl + page, 0, 5, 0, "Test", report, ShopServer.NoPause, default);

        // The tile's image path names 001234; its href alone would give 000001.
        var trending = await Scan("/trending?page=7");
        Assert.Equal(["001234"], trending.ArticleNumbers);
        Assert.Equal([Kaars], trending.ProductUrls);
        // The /nieuw check covers only the article number, not the product URL.
        Assert.Equal(["000042"], (await Scan("/nieuw")).ArticleNumbers);
        var acties = await Scan("/acties");
        Assert.Equal(["005678"], acties.ArticleNumbers);
        Assert.Equal([Vaas], acties.ProductUrls);
    }

    [Fact]
    public async Task Image_numbers_follow_link_positions_and_stale_files_go()
    {
        ShopServer.EnsureStarted();
        TestDatabase.Init();
        var root = ShopServer.CreateTempFolder();
        // A stale image numbered 9 is planted before the sync. The test expects it to be deleted,
        // because no link position gives number 9.
        var staleFile = Path.Combine(root, "290", "001234", "001234_9.png");
        Directory.CreateDirectory(Path.GetDirectoryName(staleFile)!);
        File.WriteAllText(staleFile, "stale");
        // The middle entry is not a URL. The expected numbers 1 and 3 show that image numbers
        // follow list positions from 1, so an invalid entry leaves a gap.
        string[] imageUrls =
        [
            ShopServer.ImagesUrl + "/pub/cdn/001234/290/geurkaars-1.png",
            "not a link",
            ShopServer.ImagesUrl + "/pub/cdn/001234/290/geurkaars-2.png"
        ];

        await new WebSyncImageSynchronizer().UpdateAsync("001234", imageUrls, root, new WebSyncRunReport(), ShopServer.NoPause, default);

        // Files are expected in both size folders, even though every URL names size 290.
        foreach (var size in new[] { "290", "95" })
        {
            var files = Directory.GetFiles(Path.Combine(root, size, "001234")).Select(Path.GetFileName).Order();
            Assert.Equal(["001234_1.png", "001234_3.png"], files);
        }

        Assert.Equal(
            File.ReadAllBytes(Path.Combine(ShopServer.RepositoryRoot, "stubs", "shop", "pub", "cdn", "001234", "95", "geurkaars-2.png")),
            File.ReadAllBytes(Path.Combine(root, "95", "001234", "001234_3.png")));
        // The database rows carry the same numbers as the files, 1 and 3.
        Assert.Equal([1, 3], TestDatabase.Query<int>("SELECT image_no FROM velrero.product_web_images WHERE artnr = '001234' ORDER BY image_no"));
        Directory.Delete(root, true);
    }

    /// <summary>
    /// A pause check that stops the run, as a service stop arriving mid-download does.
    /// </summary>
    private static Func<CancellationToken, ValueTask> StopOnPauseCheck(CancellationTokenSource stopping) => _ =>
    {
        // The callback cancels and returns normally without throwing itself, so the code under
        // test meets the stop only through the token.
        stopping.Cancel();
        return ValueTask.CompletedTask;
    };
}
