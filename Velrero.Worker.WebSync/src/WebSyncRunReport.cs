using System.Globalization;
using System.Text;

namespace Velrero.Worker.WebSync;

/// <summary>
/// Counters, failures and dictionary values of one run; safe to call from parallel tasks.
/// </summary>
internal sealed class WebSyncRunReport
{
    /// <summary>
    /// One lock guards both the failure list and the dictionary values; the counters use
    /// Interlocked instead.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<RegisteredException> _exceptions = new();
    // Keyed by table and column; each set keeps the first spelling of a value, ignoring case.
    private readonly Dictionary<(string TableName, string ColumnName), HashSet<string>> _dictionaryValues = new();
    private int _linksCount;
    private int _pagesDownloaded;
    private int _pagesUpdated;
    private int _imagesFound;
    private int _imagesDownloaded;
    private int _imagesUpdated;
    private int _processedTasks;

    /// <summary>
    /// The links count is set, not added, so the last call wins.
    /// </summary>
    public void SetLinksCount(int count) => Interlocked.Exchange(ref _linksCount, count);

    public void IncrementPageDownloaded() => Interlocked.Increment(ref _pagesDownloaded);

    public void IncrementPageUpdated() => Interlocked.Increment(ref _pagesUpdated);

    public void IncrementImageFound(int count) => Interlocked.Add(ref _imagesFound, count);

    public void IncrementImageDownloaded() => Interlocked.Increment(ref _imagesDownloaded);

    public void IncrementImageUpdated() => Interlocked.Increment(ref _imagesUpdated);

    public void IncrementProcessedTask() => Interlocked.Increment(ref _processedTasks);

    /// <summary>
    /// The count may still be rising while tasks run, so it is only a point-in-time value.
    /// </summary>
    public int GetProcessedTasksForSpeed() => Volatile.Read(ref _processedTasks);

    public void RegisterException(string operation, Exception exception, string message)
    {
        lock (_sync)
        {
            _exceptions.Add(new RegisteredException(operation, exception, message));
        }
    }

    /// <summary>
    /// The column is listed even when only blank values were seen, so its stored values are
    /// cleared.
    /// </summary>
    public void RegisterDictionaryValue(string tableName, string columnName, string value)
    {
        lock (_sync)
        {
            if (!_dictionaryValues.TryGetValue((tableName, columnName), out var values))
            {
                values = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                _dictionaryValues[(tableName, columnName)] = values;
            }

            if (!string.IsNullOrWhiteSpace(value))
            {
                // Values are trimmed before they are added, so " Rood " and "rood" both collapse
                // onto the first spelling seen.
                values.Add(value.Trim());
            }
        }
    }

    public List<DictionaryColumnValues> BuildDictionaryValueSnapshot()
    {
        lock (_sync)
        {
            // The sets are copied under the lock, so callers can read the arrays while other tasks
            // keep registering. Neither the columns nor the values come in a defined order.
            return _dictionaryValues
                .Select(pair => new DictionaryColumnValues
                {
                    TableName = pair.Key.TableName,
                    ColumnName = pair.Key.ColumnName,
                    Values = pair.Value.ToArray()
                })
                .ToList();
        }
    }

    public string BuildSummaryReport(TimeSpan runDuration, int speedTasksCount)
    {
        // The summary puts the same counters on one line, separated by commas, without the failure
        // details.
        return string.Join(", ", BuildCounterLines(runDuration, speedTasksCount));
    }

    /// <summary>
    /// The counters a line each, then the failures grouped by operation.
    /// </summary>
    public string BuildFullReport(TimeSpan runDuration, int speedTasksCount)
    {
        var report = new StringBuilder();
        report.AppendLine("WebSync run report");
        foreach (var line in BuildCounterLines(runDuration, speedTasksCount))
        {
            report.AppendLine("  " + line);
        }

        // GroupBy keeps groups in order of their first failure. The counter lines above were read
        // before this lock was taken, so their totals can differ from the list while tasks still
        // run.
        lock (_sync)
        {
            foreach (var group in _exceptions.GroupBy(item => item.Operation))
            {
                report.AppendLine($"Failures in {group.Key}: {group.Count()}");
                foreach (var item in group)
                {
                    report.AppendLine($"  {item.Message} ({item.Exception.GetType().Name}: {item.Exception.Message})");
                }
            }
        }

        // Drops the line break after the last line.
        return report.ToString().TrimEnd();
    }

    private List<string> BuildCounterLines(TimeSpan runDuration, int speedTasksCount)
    {
        var minutes = runDuration.TotalMinutes;
        // Speed uses the count passed in, not the processed counter: 10 tasks over 2 minutes gives
        // 5. A zero duration gives 0 instead of dividing by zero.
        var speed = minutes > 0 ? speedTasksCount / minutes : 0;
        int failures;
        lock (_sync)
        {
            failures = _exceptions.Count;
        }

        return
        [
            $"Duration={runDuration:hh\\:mm\\:ss}",
            $"Links={Volatile.Read(ref _linksCount)}",
            $"PagesDownloaded={Volatile.Read(ref _pagesDownloaded)}",
            $"PagesUpdated={Volatile.Read(ref _pagesUpdated)}",
            $"ImagesFound={Volatile.Read(ref _imagesFound)}",
            $"ImagesDownloaded={Volatile.Read(ref _imagesDownloaded)}",
            $"ImagesUpdated={Volatile.Read(ref _imagesUpdated)}",
            $"TasksProcessed={GetProcessedTasksForSpeed()}",
            $"Failures={failures}",
            $"Speed={speed.ToString("0.##", CultureInfo.InvariantCulture)} tasks/min"
        ];
    }

    private sealed record RegisteredException(string Operation, Exception Exception, string Message);

    public sealed class DictionaryColumnValues
    {
        public string TableName { get; init; } = string.Empty;
        public string ColumnName { get; init; } = string.Empty;
        public string[] Values { get; init; } = [];
    }
}
