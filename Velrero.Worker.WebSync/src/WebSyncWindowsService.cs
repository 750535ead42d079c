/*
 * Runs the product-data import as a service: starting it launches one full sync cycle on a
 * background task, plus a loop that refreshes worker status every 30 seconds. A cycle reads its
 * settings from worker parameters, downloads sitemap links and three collection pages, merges and
 * deduplicates the links, and hands them to the links processor. It then rechecks stale database
 * records, clears records older than the cycle start and replaces dictionary column values. Pause,
 * continue and stop share a lock, a resume signal and a cancellation token, and every stage waits
 * on the signal between steps. When the cycle ends, with or without an error, the service stops
 * itself unless it runs in console mode, and OnStop writes the run report.
 */
using System.Net.Http;
using System.ServiceProcess;
using Velrero.Data.Database;
using Velrero.Data.Records;
using Velrero.Library.WorkersCore;
using Velrero.Worker.WebSync.Engine;

namespace Velrero.Worker.WebSync;
using Worker = Velrero.Library.WorkersCore.Worker;

/// <summary>
/// Standard Velrero WebSync worker.
/// Runs as Windows Service and can also be started in console mode during development.
/// </summary>
internal sealed class WebSyncWindowsService : ServiceBase
{
    /// <summary>
    /// These identity values are copied into the shared Worker settings in OnStart, and WorkerName
    /// also becomes the ServiceName.
    /// </summary>
    private const string WorkerName = "Velrero.Worker.WebSync";
    private const string WorkerTitle = "Website Product Data Import";
    private const string WorkerDescription = "Imports product data from shop.example and synchronizes associated product images.";
    private const string WindowsServiceStartMode = "auto";

    /// <summary>
    /// Operation names tag log entries and report exceptions by stage; stage failures carry them
    /// through WebSyncOperationException so RunAsync can log the failure under the stage that
    /// threw.
    /// </summary>
    private const string OperationWorkerLifecycle = "WorkerLifecycle";
    private const string OperationCycleExecution = "CycleExecution";
    private const string OperationStaleLinkRecheck = "StaleLinkRecheck";
    private const string OperationStaleRecordCleanup = "StaleRecordCleanup";
    private const string OperationDictionaryValuesUpdate = "DictionaryValuesUpdate";
    private const string OperationTrendingCollectionScan = "TrendingCollectionScan";
    private const string OperationNieuwCollectionScan = "NieuwCollectionScan";
    private const string OperationActiesCollectionScan = "ActiesCollectionScan";

    /// <summary>
    /// Keys are matched case-insensitively by GetParameterString, and ConfigureWorkerParameters
    /// registers each one with a default value.
    /// </summary>
    private const string TargetImagesPathKey = "TARGET_IMAGES_PATH";
    private const string SitemapUrlKey = "SITEMAP_URL";
    private const string TrendingUrlKey = "TRENDING_URL";
    private const string NieuwUrlKey = "NIEUW_URL";
    private const string ActiesUrlKey = "ACTIES_URL";
    private const string MaxParallelTasksKey = "MAX_PARALLEL_TASKS";
    private const string RetryCountKey = "RETRY_COUNT";
    private const string DownloadTimeoutSecondsKey = "DOWNLOAD_TIMEOUT_SECONDS";
    private const string RetryDelaySecondsKey = "RETRY_DELAY_SECONDS";
    private const string UpdateImagesKey = "UPDATE_IMAGES";
    /// <summary>
    /// Serves both as the registered parameter value and as the fallback when the parameter is
    /// blank.
    /// </summary>
    private const string DefaultTargetImagesPath = "c:\\velrero\\wwwroot\\products\\";

    /// <summary>
    /// Built in the constructor around _taskRunner, so the processor and this service share one
    /// task runner.
    /// </summary>
    private readonly WebSyncProductLinksProcessor _linksProcessor;
    private static readonly TimeSpan StatusReportInterval = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Both token sources and both tasks are set in OnStart and moved out to null under
    /// _lifecycleLock in OnStop; a non-null _runTask means the service is running.
    /// </summary>
    private CancellationTokenSource? _stoppingCts;
    /// <summary>
    /// Linked to _stoppingCts, so cancelling the stop source also ends the status loop.
    /// </summary>
    private CancellationTokenSource? _statusReportingCts;
    private Task? _runTask;
    private Task? _statusReportingTask;
    private bool _isConsoleMode;
    /// <summary>
    /// Read by BuildRunDuration, where the default value means no run was started and gives a zero
    /// duration.
    /// </summary>
    private DateTime _runStartedAtUtc;
    /// <summary>
    /// Serialises OnStart, OnPause, OnContinue and the field hand-off in OnStop.
    /// </summary>
    private readonly object _lifecycleLock = new();
    /// <summary>
    /// Starts signalled so work runs; OnPause resets it, and each WaitIfPausedAsync checkpoint then
    /// blocks until OnContinue or OnStop sets it again or the token is cancelled.
    /// </summary>
    private readonly ManualResetEventSlim _resumeSignal = new(true);
    private readonly WebSyncSitemapLoader _sitemapLoader = new();
    private readonly WebSyncProductTaskRunner _taskRunner = new();
    private readonly WebSyncCollectionLoader _collectionLoader = new();
    /// <summary>
    /// Replaced with a fresh report on each start; OnStop reads it to build the summary and full
    /// reports.
    /// </summary>
    private WebSyncRunReport _runReport = new();

    public WebSyncWindowsService()
    {
        ServiceName = WorkerName;
        CanStop = true;
        CanPauseAndContinue = true;
        // With AutoLog off, ServiceBase writes no event-log entries of its own for lifecycle
        // events; lifecycle logging goes through Worker.LogInfo instead.
        AutoLog = false;
        _linksProcessor = new WebSyncProductLinksProcessor(_taskRunner);
    }

    /// <summary>
    /// Développement / usage console — fonctionne sans Windows Service stack.
    /// </summary>
    public void RunConsole()
    {
        // Set before OnStart so Registration receives ConsoleMode true and RunAsync does not call
        // Stop when the cycle ends.
        _isConsoleMode = true;
        OnStart([]);

        Task? runTask;
        // _runTask is read under the lock because OnStart assigned it there; if a run was already
        // active, this picks up that task.
        lock (_lifecycleLock)
        {
            runTask = _runTask;
        }

        try
        {
            // Blocks the calling thread for the whole cycle.
            runTask?.Wait();
        }
        catch (AggregateException)
        {
            // Normal exit or error
        }

        // Cancels the status loop and writes the report, as ServiceBase does through OnStop when
        // the service stops in service mode.
        OnStop();
    }

    protected override void OnStart(string[] args)
    {
        lock (_lifecycleLock)
        {
            // A second start while a run is active returns without registering again or launching
            // a second cycle.
            if (_runTask is not null)
            {
                return;
            }

            // Identity and parameters are set before Registration, which receives the same values.
            Worker.Name = WorkerName;
            Worker.Title = WorkerTitle;
            Worker.Description = WorkerDescription;
            Worker.WorkType = WorkerWorkType.Founder;
            ConfigureWorkerParameters();

            Worker.Registration(
                ConsoleMode: _isConsoleMode,
                StartMode: WindowsServiceStartMode,
                Description: WorkerDescription);

            Worker.WorkerStarted();
            Worker.UpdateActivity("Idle");
            Worker.UpdateStatus();
            Worker.LogInfo("Worker started.", OperationWorkerLifecycle);

            // Start time and report are reset on each start, so duration and counts cover only
            // this run.
            _runStartedAtUtc = DateTime.UtcNow;
            _runReport = new WebSyncRunReport();

            _stoppingCts = new CancellationTokenSource();
            _statusReportingCts = CancellationTokenSource.CreateLinkedTokenSource(_stoppingCts.Token);
            // Set so a new run never begins paused, even if the signal was left reset.
            _resumeSignal.Set();
            // Both loops run on the thread pool so OnStart returns without waiting for the cycle.
            _runTask = Task.Run(() => RunAsync(_stoppingCts.Token));
            _statusReportingTask = Task.Run(() => StatusReportingLoopAsync(_statusReportingCts.Token));
        }
    }

    protected override void OnPause()
    {
        lock (_lifecycleLock)
        {
            // After the reset the next checkpoint blocks; an operation already between checkpoints
            // runs on until it reaches one.
            _resumeSignal.Reset();
            Worker.WorkerPaused();
            Worker.UpdateStatus();
            Worker.LogInfo($"Worker paused. Progress snapshot: {BuildProgressSnapshot()}.", OperationWorkerLifecycle);
        }
    }

    protected override void OnContinue()
    {
        lock (_lifecycleLock)
        {
            // Releases every checkpoint blocked by the pause.
            _resumeSignal.Set();
            Worker.WorkerResumed();
            Worker.UpdateStatus();
            Worker.LogInfo($"Worker resumed. Progress snapshot: {BuildProgressSnapshot()}.", OperationWorkerLifecycle);
        }
    }

    protected override void OnStop()
    {
        Task? runTask;
        Task? statusReportingTask;
        CancellationTokenSource? stoppingCts;
        CancellationTokenSource? statusReportingCts;
        // Captured before cancellation, so the logged snapshot shows progress at the moment stop
        // was requested.
        var progressSnapshot = BuildProgressSnapshot();

        // Fields are moved to locals and nulled under the lock, so a repeated OnStop finds nulls
        // and skips cancelling and waiting, and OnStart can launch a new run.
        lock (_lifecycleLock)
        {
            runTask = _runTask;
            statusReportingTask = _statusReportingTask;
            stoppingCts = _stoppingCts;
            statusReportingCts = _statusReportingCts;
            _runTask = null;
            _statusReportingTask = null;
            _stoppingCts = null;
            _statusReportingCts = null;
            // Wakes any checkpoint blocked by a pause so it can see the cancellation and exit.
            _resumeSignal.Set();
        }

        Worker.LogInfo($"Worker stop requested. Progress snapshot: {progressSnapshot}.", OperationWorkerLifecycle);

        // Dispose sits in finally so the source is released even if a cancellation callback
        // throws.
        if (stoppingCts is not null)
        {
            try
            {
                stoppingCts.Cancel();
            }
            finally
            {
                stoppingCts.Dispose();
            }
        }

        // This source is linked to the one just cancelled, so it is normally already cancelled; it
        // is still cancelled and disposed here.
        if (statusReportingCts is not null)
        {
            try
            {
                statusReportingCts.Cancel();
            }
            finally
            {
                statusReportingCts.Dispose();
            }
        }

        try
        {
            // The waits are bounded, 15 seconds for the cycle and 5 for the status loop; when a
            // wait times out, OnStop carries on and writes the report while that task may still be
            // running.
            runTask?.Wait(TimeSpan.FromSeconds(15));
        }
        catch (AggregateException)
        {
            // Cancellation exceptions are part of normal shutdown flow.
        }

        try
        {
            statusReportingTask?.Wait(TimeSpan.FromSeconds(5));
        }
        catch (AggregateException)
        {
            // Cancellation exceptions are part of normal shutdown flow.
        }

        // The report is built after the waits, so it includes work that finished during shutdown.
        Worker.WorkerFinished();
        Worker.UpdateStatus();

        var runDuration = BuildRunDuration();
        var speedTasksCount = _runReport.GetProcessedTasksForSpeed();
        var summaryReport = _runReport.BuildSummaryReport(runDuration, speedTasksCount);
        var fullReport = _runReport.BuildFullReport(runDuration, speedTasksCount);
        // The full report goes to the console and the shorter summary to the worker log.
        Console.WriteLine(fullReport);
        Worker.LogInfo(summaryReport, OperationWorkerLifecycle);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Only the resume signal is disposed here; the token sources are disposed in OnStop.
            _resumeSignal.Dispose();
        }

        base.Dispose(disposing);
    }

    private async Task RunAsync(CancellationToken cancellationToken)
    {
        try
        {
            Worker.LogInfo("Cycle started.", OperationCycleExecution);

            // Honours a pause requested before the cycle reached its first checkpoint; a cancelled
            // token throws OperationCanceledException, which is caught below.
            _resumeSignal.Wait(cancellationToken);

            await ExecuteCycleAsync(cancellationToken).ConfigureAwait(false);

            // A cycle that returns after cancellation without throwing is not marked as completed.
            if (!cancellationToken.IsCancellationRequested)
            {
                Worker.UpdateActivity("Completed");
                Worker.UpdateStatus();
                Worker.LogInfo("Cycle completed.", OperationCycleExecution);

                if (!_isConsoleMode)
                {
                    // Stop runs on a separate task because it calls OnStop, which waits on this
                    // same run task; calling it inline would make the task wait on itself until
                    // the 15-second timeout.
                    _ = Task.Run(() => Stop());
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Normal stop flow.
        }
        catch (Exception ex)
        {
            Worker.WorkerError("Cycle error");
            Worker.UpdateStatus();

            Console.Error.WriteLine(ex.ToString());

            // For example, a failed cleanup throws WebSyncOperationException with
            // StaleRecordCleanup, so the report and the log record that name rather than
            // CycleExecution.
            var operation = ex is WebSyncOperationException operationException
                ? operationException.Operation
                : OperationCycleExecution;
            _runReport.RegisterException(operation, ex, "Cycle execution failed.");
            Worker.LogError("Cycle execution failed.", ex, operation);

            if (!_isConsoleMode)
            {
                // A failed cycle ends the service as a completed one does.
                _ = Task.Run(() => Stop());
            }
        }
    }

    private async Task StatusReportingLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // WaitForNextTickAsync throws when the token is cancelled, which ends the loop; the
            // timer is disposed by the using declaration.
            using var timer = new PeriodicTimer(StatusReportInterval);
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                Worker.UpdateStatus();
            }
        }
        catch (OperationCanceledException)
        {
            // Normal stop flow.
        }
    }

    private async Task ExecuteCycleAsync(CancellationToken cancellationToken)
    {
        // Local time taken before any link is processed; the stale-candidate query and the cleanup
        // both use it as their threshold.
        var cycleStartedAt = DateTime.Now;
        // Settings are read once per cycle, so parameter changes made during a cycle do not affect
        // it.
        var settings = LoadRuntimeSettings();

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        Worker.UpdateActivity("Downloading sitemap");
        // The total is unknown while the sitemap downloads, so progress shows 0 of 0.
        Worker.UpdateProgress(0, 0);
        Worker.UpdateStatus();
        Console.WriteLine($"Downloading sitemap from {settings.SitemapUrl}...");

        var productLinks = await DownloadProductLinksAsync(settings, cancellationToken).ConfigureAwait(false);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        var collectionImportData = await DownloadCollectionDataAsync(settings, cancellationToken).ConfigureAwait(false);
        // Sitemap links come first, followed by collection links not already present; the merged
        // count is the progress total and the reported link count.
        var allProductLinks = MergeProductLinks(productLinks, collectionImportData.ProductUrls);
        _runReport.SetLinksCount(allProductLinks.Count);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        Worker.UpdateProgress(0, allProductLinks.Count);
        Worker.UpdateActivity("Processing links");
        Worker.UpdateStatus();

        // Processing is skipped for an empty list, but the stale recheck, cleanup and dictionary
        // update still run.
        if (allProductLinks.Count > 0)
        {
            await ProcessProductLinksAsync(allProductLinks, settings, collectionImportData.Snapshot, cancellationToken).ConfigureAwait(false);
        }

        // The recheck runs before the cleanup, and both use the same cycleStartedAt threshold.
        await RefreshStaleProductsAsync(cycleStartedAt, settings, collectionImportData.Snapshot, cancellationToken).ConfigureAwait(false);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        await CleanupStaleProductsAsync(cycleStartedAt, cancellationToken).ConfigureAwait(false);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        // Runs last, after all processing has added values to _runReport.
        await UpdateDictionaryValuesAsync(cancellationToken).ConfigureAwait(false);

        // Progress is set to the full merged total, because the stale recheck had reset it to the
        // stale-link count.
        Worker.UpdateProgress(allProductLinks.Count, allProductLinks.Count);
        Worker.UpdateActivity("Cycle completed");
        Worker.UpdateStatus();
    }

    private async Task ProcessProductLinksAsync(
        IReadOnlyList<string> productLinks,
        RuntimeSettings settings,
        WebSyncCollectionSnapshot collectionSnapshot,
        CancellationToken cancellationToken)
    {
        // Passes the per-cycle settings, the shared run report and WaitIfPausedAsync as the pause
        // checkpoint the processor calls between steps.
        await _linksProcessor.ProcessAsync(
            productLinks,
            settings.TargetImagesPath,
            settings.UpdateImages,
            collectionSnapshot,
            settings.MaxParallelTasks,
            settings.RetryCount,
            settings.DownloadTimeoutSeconds,
            settings.RetryDelaySeconds,
            _runReport,
            WaitIfPausedAsync,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task<List<string>> DownloadProductLinksAsync(
        RuntimeSettings settings,
        CancellationToken cancellationToken)
    {
        // Uses the same retry count, timeout and delay as the collection downloads and shares the
        // run report and pause checkpoint.
        return await _sitemapLoader.DownloadProductLinksAsync(
            settings.SitemapUrl,
            settings.RetryCount,
            settings.DownloadTimeoutSeconds,
            settings.RetryDelaySeconds,
            _runReport,
            WaitIfPausedAsync,
            cancellationToken).ConfigureAwait(false);
    }

    private async Task RefreshStaleProductsAsync(
        DateTime cycleStartedAt,
        RuntimeSettings settings,
        WebSyncCollectionSnapshot collectionSnapshot,
        CancellationToken cancellationToken)
    {
        Worker.UpdateActivity("Loading stale links from database");
        Worker.UpdateStatus();

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        // The Worker helper retries the query and reports failure through the result rather than
        // by throwing; a failure is turned into a WebSyncOperationException tagged
        // StaleLinkRecheck.
        var staleResult = await Worker.ExecuteDatabaseListWithRetryAsync(
            token => ProductWebInfoRecord.GetStaleCandidates(cycleStartedAt, token),
            OperationStaleLinkRecheck,
            cancellationToken).ConfigureAwait(false);

        if (!staleResult.Success)
        {
            var error = staleResult.ErrorMessage ?? "Unknown stale-links query error.";
            throw new WebSyncOperationException(
                OperationStaleLinkRecheck,
                $"Loading stale links failed. Threshold={cycleStartedAt:yyyy-MM-dd HH:mm:ss}. Error={error}",
                new InvalidOperationException(error));
        }

        // Links can number fewer than candidates once blank, relative and duplicate URLs are
        // dropped, which is why both counts are logged.
        var staleLinks = BuildDistinctLinks(staleResult.Items);
        if (staleLinks.Count == 0)
        {
            Worker.LogInfo($"Stale links check skipped. No links found before {cycleStartedAt:yyyy-MM-dd HH:mm:ss}.", OperationStaleLinkRecheck);
            return;
        }

        Worker.LogInfo($"Stale links recheck started. Candidates={staleResult.Items.Count}, Links={staleLinks.Count}.", OperationStaleLinkRecheck);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        Worker.UpdateProgress(0, staleLinks.Count);
        Worker.UpdateActivity("Rechecking stale links");
        Worker.UpdateStatus();

        await ProcessProductLinksAsync(staleLinks, settings, collectionSnapshot, cancellationToken).ConfigureAwait(false);

        Worker.LogInfo($"Stale links recheck completed. Retried links={staleLinks.Count}.", OperationStaleLinkRecheck);
    }

    private static List<string> BuildDistinctLinks(IReadOnlyList<ProductWebInfoRecord.StaleWebInfoCandidateRecord> candidates)
    {
        var links = new List<string>(candidates.Count);
        var uniqueLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var candidate in candidates)
        {
            var link = candidate.Url?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(link))
            {
                continue;
            }

            if (!Uri.TryCreate(link, UriKind.Absolute, out _))
            {
                continue;
            }

            if (uniqueLinks.Add(link))
            {
                links.Add(link);
            }
        }

        return links;
    }

    /// <summary>
    /// Each value falls back to its default when the parameter is missing or blank, and integers
    /// are raised to a floor: MAX_PARALLEL_TASKS "0" gives 1, "abc" gives 20, and RETRY_COUNT "-3"
    /// gives 0.
    /// </summary>
    private static RuntimeSettings LoadRuntimeSettings()
    {
        var targetImagesPath = GetParameterString(TargetImagesPathKey, DefaultTargetImagesPath);
        var sitemapUrl = GetParameterString(SitemapUrlKey, "https://www.shop.example/storage/sitemap/default/sitemap.xml");
        var trendingUrl = GetParameterString(TrendingUrlKey, "https://www.shop.example/trending");
        var nieuwUrl = GetParameterString(NieuwUrlKey, "https://www.shop.example/nieuw");
        var actiesUrl = GetParameterString(ActiesUrlKey, "https://www.shop.example/acties");
        var maxParallelTasks = GetParameterInt(MaxParallelTasksKey, 20, 1);
        var retryCount = GetParameterInt(RetryCountKey, 2, 0);
        var downloadTimeoutSeconds = GetParameterInt(DownloadTimeoutSecondsKey, 5, 1);
        var retryDelaySeconds = GetParameterInt(RetryDelaySecondsKey, 120, 0);
        var updateImages = GetParameterBool(UpdateImagesKey, true);

        return new RuntimeSettings
        {
            TargetImagesPath = targetImagesPath,
            SitemapUrl = sitemapUrl,
            TrendingUrl = trendingUrl,
            NieuwUrl = nieuwUrl,
            ActiesUrl = actiesUrl,
            MaxParallelTasks = maxParallelTasks,
            RetryCount = retryCount,
            DownloadTimeoutSeconds = downloadTimeoutSeconds,
            RetryDelaySeconds = retryDelaySeconds,
            UpdateImages = updateImages
        };
    }

    private static string GetParameterString(string key, string defaultValue)
    {
        // Takes the first parameter whose key matches case-insensitively; a missing or whitespace
        // value yields the default, and any other value is returned trimmed.
        var parameter = Worker.Parameters.FirstOrDefault(item =>
            string.Equals(item.Parametr, key, StringComparison.OrdinalIgnoreCase));

        return string.IsNullOrWhiteSpace(parameter?.Value)
            ? defaultValue
            : parameter.Value.Trim();
    }

    private static int GetParameterInt(string key, int defaultValue, int minValue)
    {
        // The default goes in as text, so a missing parameter parses back to the default. The
        // default itself is not clamped; each one passed here is at or above its floor.
        var value = GetParameterString(key, defaultValue.ToString());
        return int.TryParse(value, out var parsed)
            ? Math.Max(minValue, parsed)
            : defaultValue;
    }

    private static bool GetParameterBool(string key, bool defaultValue)
    {
        var value = GetParameterString(key, defaultValue.ToString());
        // bool.TryParse accepts only "true" or "false" in any case, so a value such as "1" or
        // "yes" gives the default.
        return bool.TryParse(value, out var parsed)
            ? parsed
            : defaultValue;
    }

    private static string BuildProgressSnapshot()
    {
        // Prefers ProgressInfo, then Progress, and otherwise returns a fixed zero-progress text.
        var progressInfo = Worker.ProgressInfo?.Trim();
        if (!string.IsNullOrWhiteSpace(progressInfo))
        {
            return progressInfo;
        }

        var progress = Worker.Progress?.Trim();
        if (!string.IsNullOrWhiteSpace(progress))
        {
            return progress;
        }

        return "0/0 (0%)";
    }

    private TimeSpan BuildRunDuration()
    {
        var startedAtUtc = _runStartedAtUtc;
        // A default start time means OnStart never ran, so the duration is zero.
        if (startedAtUtc == default)
        {
            return TimeSpan.Zero;
        }

        var duration = DateTime.UtcNow - startedAtUtc;
        // Clamped to zero in case the system clock moved back during the run.
        return duration < TimeSpan.Zero ? TimeSpan.Zero : duration;
    }

    private static async Task CleanupStaleProductsAsync(DateTime cycleStartedAt, CancellationToken cancellationToken)
    {
        Worker.UpdateActivity("Cleaning stale product fields");
        Worker.UpdateStatus();

        // Retried through the Worker helper like the stale query; on success Item holds the number
        // of cleared records.
        var cleanupResult = await Worker.ExecuteDatabaseSingleWithRetryAsync(
            token => ProductWebInfoRecord.ClearOlderThan(cycleStartedAt, token),
            OperationStaleRecordCleanup,
            cancellationToken).ConfigureAwait(false);

        if (!cleanupResult.Success)
        {
            var error = cleanupResult.ErrorMessage ?? "Unknown cleanup error.";
            throw new WebSyncOperationException(
                OperationStaleRecordCleanup,
                $"Cleanup stale products failed. Threshold={cycleStartedAt:yyyy-MM-dd HH:mm:ss}. Error={error}",
                new InvalidOperationException(error));
        }

        var clearedCount = cleanupResult.Item;
        Worker.LogInfo(
            $"Cleanup completed. Cleared stale product records: {clearedCount}. Threshold={cycleStartedAt:yyyy-MM-dd HH:mm:ss}.",
            OperationStaleRecordCleanup);
    }

    private async Task<CollectionImportData> DownloadCollectionDataAsync(
        RuntimeSettings settings,
        CancellationToken cancellationToken)
    {
        Worker.UpdateActivity("Loading collection pages");
        Worker.UpdateStatus();

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        // Each collection fills its own article-number set in the snapshot, while product URLs
        // from all three go into one case-insensitive set, so a URL found in several collections
        // counts once in AdditionalLinks.
        var snapshot = new WebSyncCollectionSnapshot();
        var links = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        // The collections load one after another, trending then nieuw then acties, each with its
        // own operation name for retries and report entries.
        var trending = await _collectionLoader.DownloadCollectionAsync(
            settings.TrendingUrl,
            settings.RetryCount,
            settings.DownloadTimeoutSeconds,
            settings.RetryDelaySeconds,
            OperationTrendingCollectionScan,
            _runReport,
            WaitIfPausedAsync,
            cancellationToken).ConfigureAwait(false);
        AddCollectionData(snapshot.TrendingArticleNumbers, trending, links);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        var nieuw = await _collectionLoader.DownloadCollectionAsync(
            settings.NieuwUrl,
            settings.RetryCount,
            settings.DownloadTimeoutSeconds,
            settings.RetryDelaySeconds,
            OperationNieuwCollectionScan,
            _runReport,
            WaitIfPausedAsync,
            cancellationToken).ConfigureAwait(false);
        AddCollectionData(snapshot.NieuwArticleNumbers, nieuw, links);

        await WaitIfPausedAsync(cancellationToken).ConfigureAwait(false);

        var acties = await _collectionLoader.DownloadCollectionAsync(
            settings.ActiesUrl,
            settings.RetryCount,
            settings.DownloadTimeoutSeconds,
            settings.RetryDelaySeconds,
            OperationActiesCollectionScan,
            _runReport,
            WaitIfPausedAsync,
            cancellationToken).ConfigureAwait(false);
        AddCollectionData(snapshot.ActiesArticleNumbers, acties, links);

        // The combined summary is logged under the trending operation name.
        Worker.LogInfo(
            $"Collection pages loaded. Trending={snapshot.TrendingArticleNumbers.Count}, Nieuw={snapshot.NieuwArticleNumbers.Count}, Acties={snapshot.ActiesArticleNumbers.Count}, AdditionalLinks={links.Count}.",
            OperationTrendingCollectionScan);

        return new CollectionImportData
        {
            Snapshot = snapshot,
            ProductUrls = links.ToList()
        };
    }

    /// <summary>
    /// Blocks the calling thread on the resume signal while paused and then returns an already
    /// completed ValueTask; a cancelled token makes Wait throw OperationCanceledException.
    /// </summary>
    private ValueTask WaitIfPausedAsync(CancellationToken cancellationToken)
    {
        _resumeSignal.Wait(cancellationToken);
        return ValueTask.CompletedTask;
    }

    private static void AddCollectionData(
        HashSet<string> targetArticleNumbers,
        WebSyncCollectionLoader.CollectionScanResult scanResult,
        HashSet<string> targetLinks)
    {
        // Adding to the sets drops duplicates, so values already present from another scan are
        // ignored.
        foreach (var articleNumber in scanResult.ArticleNumbers)
        {
            targetArticleNumbers.Add(articleNumber);
        }

        foreach (var productUrl in scanResult.ProductUrls)
        {
            targetLinks.Add(productUrl);
        }
    }

    /// <summary>
    /// Keeps first-seen order and deduplicates case-insensitively across both inputs: sitemap
    /// ["/a", "/b"] and collections ["/B", "/c"] give ["/a", "/b", "/c"].
    /// </summary>
    private static IReadOnlyList<string> MergeProductLinks(
        IReadOnlyList<string> sitemapLinks,
        IReadOnlyCollection<string> collectionLinks)
    {
        var mergedLinks = new List<string>(sitemapLinks.Count + collectionLinks.Count);
        var uniqueLinks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var link in sitemapLinks)
        {
            if (uniqueLinks.Add(link))
            {
                mergedLinks.Add(link);
            }
        }

        foreach (var link in collectionLinks)
        {
            if (uniqueLinks.Add(link))
            {
                mergedLinks.Add(link);
            }
        }

        return mergedLinks;
    }

    private async Task UpdateDictionaryValuesAsync(CancellationToken cancellationToken)
    {
        Worker.UpdateActivity("Updating dictionary values");
        Worker.UpdateStatus();

        // Each column in the snapshot is replaced in its own retried database call.
        var snapshot = _runReport.BuildDictionaryValueSnapshot();
        if (snapshot.Count == 0)
        {
            Worker.LogInfo("Dictionary values update skipped. No values collected.", OperationDictionaryValuesUpdate);
            return;
        }

        foreach (var columnValues in snapshot)
        {
            var result = await Worker.ExecuteDatabaseSingleWithRetryAsync(
                token => DictionaryValueRecord.ReplaceColumnValues(
                    columnValues.TableName,
                    columnValues.ColumnName,
                    columnValues.Values,
                    token),
                OperationDictionaryValuesUpdate,
                cancellationToken).ConfigureAwait(false);

            // The first failing column throws; columns already processed stay replaced and later
            // ones are not updated.
            if (!result.Success)
            {
                var error = result.ErrorMessage ?? "Unknown dictionary update error.";
                throw new WebSyncOperationException(
                    OperationDictionaryValuesUpdate,
                    $"Dictionary values update failed for {columnValues.TableName}.{columnValues.ColumnName}. Error={error}",
                    new InvalidOperationException(error));
            }
        }

        Worker.LogInfo($"Dictionary values update completed. Columns={snapshot.Count}.", OperationDictionaryValuesUpdate);
    }

    /// <summary>
    /// Configure les paramètres standard du worker.
    /// </summary>
    private static void ConfigureWorkerParameters()
    {
        // Clearing first stops repeated starts from adding duplicate entries. The values
        // registered below match the fallbacks in LoadRuntimeSettings, so a default changed in one
        // place should also be changed in the other.
        Worker.Parameters.Clear();

        // Paramètres customs WebSync
        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = TargetImagesPathKey,
            Value = DefaultTargetImagesPath,
            Title = "Target image root path",
            Description = "Root folder where downloaded product images are stored.",
            ValueType = "String"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = SitemapUrlKey,
            Value = "https://www.shop.example/storage/sitemap/default/sitemap.xml",
            Title = "Sitemap URL",
            Description = "URL of the sitemap used to discover product pages.",
            ValueType = "String"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = TrendingUrlKey,
            Value = "https://www.shop.example/trending",
            Title = "Trending URL",
            Description = "Base URL of the trending collection pages.",
            ValueType = "String"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = NieuwUrlKey,
            Value = "https://www.shop.example/nieuw",
            Title = "Nieuw URL",
            Description = "Base URL of the nieuw collection pages.",
            ValueType = "String"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = ActiesUrlKey,
            Value = "https://www.shop.example/acties",
            Title = "Acties URL",
            Description = "Base URL of the acties collection pages.",
            ValueType = "String"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = MaxParallelTasksKey,
            Value = "20",
            Title = "Maximum parallel tasks",
            Description = "Maximum number of product tasks processed in parallel.",
            ValueType = "Integer"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = RetryCountKey,
            Value = "2",
            Title = "Retry count",
            Description = "Number of retry attempts after a failed operation.",
            ValueType = "Integer"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = DownloadTimeoutSecondsKey,
            Value = "5",
            Title = "Download timeout (seconds)",
            Description = "Maximum duration of a single download request in seconds.",
            ValueType = "Integer"
        });

        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = RetryDelaySecondsKey,
            Value = "120",
            Title = "Retry delay (seconds)",
            Description = "Delay between retry attempts in seconds.",
            ValueType = "Integer"
        });

        // Read into RuntimeSettings.UpdateImages and passed to the links processor.
        Worker.Parameters.Add(new WorkerParameter
        {
            Parametr = UpdateImagesKey,
            Value = "true",
            Title = "Update images",
            Description = "If true, synchronize local image files and product_web_images records.",
            ValueType = "Boolean"
        });
    }

    /// <summary>
    /// Immutable settings for one cycle, built by LoadRuntimeSettings and passed to every stage.
    /// </summary>
    private sealed class RuntimeSettings
    {
        public string TargetImagesPath { get; init; } = string.Empty;
        public string SitemapUrl { get; init; } = string.Empty;
        public string TrendingUrl { get; init; } = string.Empty;
        public string NieuwUrl { get; init; } = string.Empty;
        public string ActiesUrl { get; init; } = string.Empty;
        public int MaxParallelTasks { get; init; }
        public int RetryCount { get; init; }
        public int DownloadTimeoutSeconds { get; init; }
        public int RetryDelaySeconds { get; init; }
        public bool UpdateImages { get; init; }
    }

    /// <summary>
    /// Pairs the article numbers from the collection pages with the deduplicated product URLs found
    /// on them.
    /// </summary>
    private sealed class CollectionImportData
    {
        public WebSyncCollectionSnapshot Snapshot { get; init; } = new();
        public IReadOnlyList<string> ProductUrls { get; init; } = Array.Empty<string>();
    }
}
