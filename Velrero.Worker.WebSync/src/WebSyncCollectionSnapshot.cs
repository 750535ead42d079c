/*
 * Holds three case-insensitive sets of article numbers, which callers fill through the exposed
 * sets, and answers a membership check for each.
 */
namespace Velrero.Worker.WebSync;

/// <summary>
/// Snapshot of live collection article numbers for trending, nieuw, and acties.
/// </summary>
internal sealed class WebSyncCollectionSnapshot
{
    public HashSet<string> TrendingArticleNumbers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> NieuwArticleNumbers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public HashSet<string> ActiesArticleNumbers { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    public bool IsTrending(string articleNumber) => Contains(TrendingArticleNumbers, articleNumber);

    public bool IsNieuw(string articleNumber) => Contains(NieuwArticleNumbers, articleNumber);

    public bool IsActies(string articleNumber) => Contains(ActiesArticleNumbers, articleNumber);

    /// <summary>
    /// Null or blank input is never a member; other input is trimmed before lookup, so " 001234"
    /// matches a stored 001234, while stored values are compared exactly as added.
    /// </summary>
    private static bool Contains(HashSet<string> source, string articleNumber)
    {
        if (string.IsNullOrWhiteSpace(articleNumber))
        {
            return false;
        }

        return source.Contains(articleNumber.Trim());
    }
}
