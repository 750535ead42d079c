namespace Velrero.Worker.WebSync.Engine;

/// <summary>
/// Runs the product task for every link, a bounded number at once.
/// </summary>
internal sealed class WebSyncProductLinksProcessor
{
    private readonly WebSyncProductTaskRunner _taskRunner;

    public WebSyncProductLinksProcessor(WebSyncProductTaskRunner taskRunner)
    {
        _taskRunner = taskRunner;
    }

    /// <summary>
    /// Each finished task is counted in the report and moves the worker's progress. A
    /// cancellation ends the processing with OperationCanceledException.
    /// </summary>
    public async Task ProcessAsync(
        IReadOnlyList<string> productLinks,
        string targetImagesPath,
        bool updateImages,
        WebSyncCollectionSnapshot collectionSnapshot,
        int maxParallelTasks,
        int retryCount,
        int downloadTimeoutSeconds,
        int retryDelaySeconds,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        int total = productLinks.Count;
        int done = 0;
        ParallelOptions options = new ParallelOptions
        {
            MaxDegreeOfParallelism = Math.Max(1, maxParallelTasks),
            CancellationToken = cancellationToken
        };

        await Parallel.ForEachAsync(productLinks, options, async (productLink, token) =>
        {
            await _taskRunner.ExecuteWithRetryAsync(
                    productLink,
                    targetImagesPath,
                    updateImages,
                    collectionSnapshot,
                    retryCount,
                    downloadTimeoutSeconds,
                    retryDelaySeconds,
                    runReport,
                    waitIfPaused,
                    token)
                .ConfigureAwait(false);

            runReport.IncrementProcessedTask();
            Velrero.Library.WorkersCore.Worker.UpdateProgress(Interlocked.Increment(ref done), total);
        }).ConfigureAwait(false);
    }
}
