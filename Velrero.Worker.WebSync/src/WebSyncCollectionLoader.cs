/*
 * Scans a paged product collection over HTTP and gathers two case-insensitive sets: product page
 * URLs and article numbers. DownloadCollectionAsync strips any query from the base URL, then
 * requests one page at a time through DownloadPageHtmlWithRetryAsync, which applies a per-attempt
 * timeout and fixed-delay retries. Each page's HTML is parsed with AngleSharp; product tile links
 * and embedded catalog JSON both feed the same per-page sets. Article numbers come from a CDN
 * image path, a numeric SKU or a slug's trailing digits. Pagination stops on an empty page, a
 * short page or the page cap.
 */
using System.Net;
using System.Text.Json;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;

namespace Velrero.Worker.WebSync;

/// <summary>
/// Loads collection listing pages and collects article numbers and product URLs.
/// </summary>
internal sealed class WebSyncCollectionLoader
{
    /// <summary>
    /// Static so every scan reuses one client and its connection pool; each request gets its own
    /// deadline through a linked cancellation token.
    /// </summary>
    private static readonly HttpClient CollectionHttpClient = new HttpClient();
    /// <summary>
    /// Sent as page_size on every page URL and also used as the last-page test: a page yielding
    /// fewer distinct product URLs than this ends the scan.
    /// </summary>
    private const int PageSize = 96;
    /// <summary>
    /// Upper bound on pages per scan, so at most 500 × 96 = 48,000 tiles are requested even if full
    /// pages keep coming.
    /// </summary>
    private const int MaxPages = 500;
    /// <summary>
    /// Operation name for wrapped parse failures, distinct from the caller-supplied download
    /// operation name.
    /// </summary>
    private const string OperationCollectionParsing = "CollectionParsing";

    /// <summary>
    /// Scans a collection URL with pagination until fewer than PageSize products are returned.
    /// </summary>
    public async Task<CollectionScanResult> DownloadCollectionAsync(
        string baseCollectionUrl,
        int retryCount,
        int downloadTimeoutSeconds,
        int retryDelaySeconds,
        string collectionOperation,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        // Accumulators across all pages; case-insensitive, so values differing only in letter case
        // are kept once.
        HashSet<string> articleNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        HashSet<string> productUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Any query on the input is dropped here, so page or page_size parameters from the caller
        // are replaced by the ones BuildPageUrl adds.
        string normalizedBaseUrl = NormalizeBaseCollectionUrl(baseCollectionUrl);

        for (int page = 1; page <= MaxPages; page++)
        {
            // Checked before each page so a cancellation or pause also takes effect between pages,
            // not only inside the download and parse steps.
            cancellationToken.ThrowIfCancellationRequested();
            await waitIfPaused(cancellationToken).ConfigureAwait(false);

            string pageUrl = BuildPageUrl(normalizedBaseUrl, page);
            string html = await DownloadPageHtmlWithRetryAsync(
                pageUrl,
                retryCount,
                downloadTimeoutSeconds,
                retryDelaySeconds,
                collectionOperation,
                runReport,
                waitIfPaused,
                cancellationToken).ConfigureAwait(false);

            CollectionPageItems pageItems = await ExtractCollectionPageItemsAsync(normalizedBaseUrl, html, waitIfPaused, cancellationToken).ConfigureAwait(false);
            // A page with neither URLs nor article numbers ends the scan, and nothing from it is
            // merged.
            if (pageItems.ArticleNumbers.Count == 0 && pageItems.ProductUrls.Count == 0)
            {
                break;
            }

            foreach (string articleNumber in pageItems.ArticleNumbers)
            {
                articleNumbers.Add(articleNumber);
            }

            foreach (string productUrl in pageItems.ProductUrls)
            {
                productUrls.Add(productUrl);
            }

            // The test uses this page's distinct product URLs only, not article numbers: with
            // PageSize 96, a page yielding 40 URLs ends the loop, while 96 moves on to the next
            // page.
            if (pageItems.ProductUrls.Count < PageSize)
            {
                break;
            }
        }

        return new CollectionScanResult
        {
            ArticleNumbers = articleNumbers,
            ProductUrls = productUrls
        };
    }

    /// <summary>
    /// Fetches one page's HTML with retryCount + 1 attempts, at least one, so a negative count
    /// still tries once; retryCount 2 gives 3 attempts separated by retryDelaySeconds. Timeouts and
    /// other failures are retried; after the last attempt the error is wrapped in
    /// WebSyncOperationException under collectionOperation, while cancellation of the caller's
    /// token propagates unwrapped. Only a successful, fully read response increments the run
    /// report's page counter.
    /// </summary>
    internal static async Task<string> DownloadPageHtmlWithRetryAsync(
        string pageUrl,
        int retryCount,
        int downloadTimeoutSeconds,
        int retryDelaySeconds,
        string collectionOperation,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        int attempts = Math.Max(1, retryCount + 1);
        for (int attempt = 1; attempt <= attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await waitIfPaused(cancellationToken).ConfigureAwait(false);

            try
            {
                using CancellationTokenSource timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                // The linked source fires on the caller's token or the per-attempt timeout; since
                // the body is read with the same token after ResponseHeadersRead, the timeout
                // covers headers and body together.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(downloadTimeoutSeconds));
                using HttpResponseMessage response = await CollectionHttpClient.GetAsync(
                    pageUrl,
                    HttpCompletionOption.ResponseHeadersRead,
                    timeoutCts.Token).ConfigureAwait(false);

                // Non-success status codes throw HttpRequestException here and take the same retry
                // path as network errors.
                response.EnsureSuccessStatusCode();
                string html = await response.Content.ReadAsStringAsync(timeoutCts.Token).ConfigureAwait(false);
                runReport.IncrementPageDownloaded();
                return html;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < attempts)
            {
                // Reached on a timeout while attempts remain, since the caller's token is not
                // cancelled; it waits out any pause, then delays, and the delay throws early if
                // the caller cancels.
                await waitIfPaused(cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (attempt < attempts)
            {
                // Any other failure with attempts left, such as an HTTP error or a failed body
                // read, is retried the same way.
                await waitIfPaused(cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception downloadException) when (downloadException is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Only the final attempt lands here; the filter lets a cancellation of the
                // caller's own token pass through unwrapped.
                string message = $"Collection page download failed for {pageUrl} after {attempts} attempts.";
                throw new WebSyncOperationException(collectionOperation, message, downloadException);
            }
        }

        throw new WebSyncOperationException(
            collectionOperation,
            $"Collection page download failed for {pageUrl}.",
            new InvalidOperationException("Unknown collection page download failure."));
    }

    /// <summary>
    /// Parses one page and fills per-page sets, first from product tile anchors, then from embedded
    /// catalog JSON. Any exception other than cancellation is wrapped as a CollectionParsing
    /// failure, so callers see one failure type for parse problems.
    /// </summary>
    private static async Task<CollectionPageItems> ExtractCollectionPageItemsAsync(
        string baseCollectionUrl,
        string html,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        try
        {
            HtmlParser parser = new HtmlParser();
            IDocument document = await parser.ParseDocumentAsync(html, cancellationToken).ConfigureAwait(false);
            HashSet<string> articleNumbers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            HashSet<string> productUrls = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            // Each tile's href becomes a product URL; its article number comes from the tile image
            // when possible and otherwise from the href.
            foreach (IElement productTile in document.QuerySelectorAll("a.product__tile"))
            {
                cancellationToken.ThrowIfCancellationRequested();
                await waitIfPaused(cancellationToken).ConfigureAwait(false);

                string? href = productTile.GetAttribute("href");
                if (TryExtractProductUrl(baseCollectionUrl, href, out string productUrl))
                {
                    productUrls.Add(productUrl);
                }

                // Uses the first img having data-src or src; its data-src is preferred, falling
                // back to src on that same element.
                string? imageUrl = productTile.QuerySelector("img[data-src], img[src]")?.GetAttribute("data-src")
                    ?? productTile.QuerySelector("img[data-src], img[src]")?.GetAttribute("src");

                // The image path wins; the href slug is tried only when the image URL doesn't
                // match the CDN layout.
                if (TryExtractArticleNumberFromImageUrl(baseCollectionUrl, imageUrl, out var fromImage))
                {
                    articleNumbers.Add(fromImage);
                }
                else if (TryExtractArticleNumberFromHref(baseCollectionUrl, href, out var fromHref))
                {
                    articleNumbers.Add(fromHref);
                }
            }

            // Runs after the tiles and adds to the same sets, so items found by both routes
            // collapse into one entry.
            ExtractFromCatalogData(document, baseCollectionUrl, articleNumbers, productUrls);
            return new CollectionPageItems
            {
                ArticleNumbers = articleNumbers,
                ProductUrls = productUrls
            };
        }
        catch (Exception parseException) when (parseException is not OperationCanceledException)
        {
            throw new WebSyncOperationException(
                OperationCollectionParsing,
                "Collection page parsing failed.",
                parseException);
        }
    }

    /// <summary>
    /// Resolves the image URL against the base after HTML-decoding it and turning JSON-style \/
    /// into /, then needs at least five path segments starting pub/cdn. Example:
    /// /pub/cdn/AB12/x/y.jpg splits into pub, cdn, AB12, x, y.jpg and yields AB12. The host isn't
    /// checked, and the segment is taken as is, without a digit check or padding.
    /// </summary>
    private static bool TryExtractArticleNumberFromImageUrl(string baseCollectionUrl, string? rawUrl, out string articleNumber)
    {
        articleNumber = string.Empty;
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            return false;
        }

        // A base that isn't an absolute URI makes this and the other extractors return false, so
        // nothing is collected from the page.
        if (!Uri.TryCreate(baseCollectionUrl, UriKind.Absolute, out Uri? baseUri))
        {
            return false;
        }

        string decodedUrl = WebUtility.HtmlDecode(rawUrl.Trim()).Replace("\\/", "/", StringComparison.Ordinal);
        if (!Uri.TryCreate(baseUri, decodedUrl, out Uri? absoluteUri))
        {
            return false;
        }

        // RemoveEmptyEntries drops the leading slash and any doubled slashes, so segment positions
        // don't shift.
        string[] segments = absoluteUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length < 5)
        {
            return false;
        }

        if (!string.Equals(segments[0], "pub", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[1], "cdn", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        string candidate = segments[2];
        if (string.IsNullOrWhiteSpace(candidate))
        {
            return false;
        }

        articleNumber = candidate.Trim();
        return articleNumber.Length > 0;
    }

    /// <summary>
    /// Takes the digits after the last dash in the final path segment and left-pads them to six.
    /// Examples: /products/blue-vase-1234 gives 001234; blue-vase-12345678 stays as is; blue-vase,
    /// blue-vase- and blue-vase-12a all fail.
    /// </summary>
    private static bool TryExtractArticleNumberFromHref(string baseCollectionUrl, string? href, out string articleNumber)
    {
        articleNumber = string.Empty;
        if (string.IsNullOrWhiteSpace(href))
        {
            return false;
        }

        if (!Uri.TryCreate(baseCollectionUrl, UriKind.Absolute, out Uri? baseUri))
        {
            return false;
        }

        if (!Uri.TryCreate(baseUri, href.Trim(), out Uri? absoluteUri))
        {
            return false;
        }

        string[] segments = absoluteUri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (segments.Length == 0)
        {
            return false;
        }

        string slug = segments[^1];
        if (string.IsNullOrWhiteSpace(slug))
        {
            return false;
        }

        int lastDash = slug.LastIndexOf('-');
        // Rejects slugs with no dash or ending in a dash, since nothing would follow it.
        if (lastDash < 0 || lastDash >= slug.Length - 1)
        {
            return false;
        }

        string rawDigits = slug[(lastDash + 1)..].Trim();
        if (rawDigits.Length == 0 || rawDigits.Any(ch => !char.IsDigit(ch)))
        {
            return false;
        }

        articleNumber = rawDigits.Length < 6 ? rawDigits.PadLeft(6, '0') : rawDigits;
        return articleNumber.Length > 0;
    }

    /// <summary>
    /// Resolves href against the base collection URL and accepts only http or https results, so
    /// other schemes such as mailto: are dropped, while relative hrefs like /p/item-1 become
    /// absolute. AbsoluteUri gives the escaped, normalized form, which is what the sets deduplicate
    /// on.
    /// </summary>
    private static bool TryExtractProductUrl(string baseCollectionUrl, string? href, out string productUrl)
    {
        productUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(href))
        {
            return false;
        }

        if (!Uri.TryCreate(baseCollectionUrl, UriKind.Absolute, out Uri? baseUri))
        {
            return false;
        }

        if (!Uri.TryCreate(baseUri, href.Trim(), out Uri? absoluteUri))
        {
            return false;
        }

        if (!string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(absoluteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        productUrl = absoluteUri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Reads JSON product data from the catalog-data attribute of catalog-page-builder-view
    /// elements, trying the three attribute spellings in order, and adds results straight into the
    /// caller's per-page sets.
    /// </summary>
    private static void ExtractFromCatalogData(
        IDocument document,
        string baseCollectionUrl,
        HashSet<string> articleNumbers,
        HashSet<string> productUrls)
    {
        foreach (IElement catalogView in document.QuerySelectorAll("catalog-page-builder-view"))
        {
            string? catalogDataRaw = catalogView.GetAttribute(":catalog-data")
                ?? catalogView.GetAttribute("catalog-data")
                ?? catalogView.GetAttribute("v-bind:catalog-data");

            if (string.IsNullOrWhiteSpace(catalogDataRaw))
            {
                continue;
            }

            string decoded = WebUtility.HtmlDecode(catalogDataRaw.Trim());
            if (decoded.Length == 0)
            {
                continue;
            }

            // Malformed JSON in one view is skipped without affecting other views or the tile
            // results.
            try
            {
                using JsonDocument jsonDocument = JsonDocument.Parse(decoded);
                // The root must carry an items array; any other shape skips this view.
                if (!jsonDocument.RootElement.TryGetProperty("items", out JsonElement itemsElement)
                    || itemsElement.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (JsonElement item in itemsElement.EnumerateArray())
                {
                    // The product URL comes from url, falling back to url_key when url is missing,
                    // not a string, or doesn't resolve to an http(s) URL.
                    string? itemUrl = ReadString(item, "url");
                    if (TryExtractProductUrl(baseCollectionUrl, itemUrl, out string productUrl))
                    {
                        productUrls.Add(productUrl);
                    }
                    else
                    {
                        string? urlKey = ReadString(item, "url_key");
                        if (TryExtractProductUrl(baseCollectionUrl, urlKey, out string urlKeyProductUrl))
                        {
                            productUrls.Add(urlKeyProductUrl);
                        }
                    }

                    // Per item, the first source that works wins: the CDN path in
                    // default_image.placeholder_url, then a digits-only sku padded to six, then
                    // url's trailing digits. The url_key is never used for article numbers.
                    string? imageUrl = ReadNestedString(item, "default_image", "placeholder_url");
                    if (TryExtractArticleNumberFromImageUrl(baseCollectionUrl, imageUrl, out string fromImage))
                    {
                        articleNumbers.Add(fromImage);
                        continue;
                    }

                    string? sku = ReadString(item, "sku");
                    if (TryNormalizeArticleNumber(sku, out string fromSku))
                    {
                        articleNumbers.Add(fromSku);
                        continue;
                    }

                    if (TryExtractArticleNumberFromHref(baseCollectionUrl, itemUrl, out string fromHref))
                    {
                        articleNumbers.Add(fromHref);
                    }
                }
            }
            catch (JsonException)
            {
                // Keep resilient parser when source shape changes.
            }
        }
    }

    /// <summary>
    /// Returns text only for an existing JSON string property; numbers, null and other kinds give
    /// null, so a numeric sku value is ignored.
    /// </summary>
    private static string? ReadString(JsonElement source, string propertyName)
    {
        if (!source.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }

        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Null unless the parent exists and is an object, so a default_image of null or a string
    /// yields null.
    /// </summary>
    private static string? ReadNestedString(JsonElement source, string parentPropertyName, string childPropertyName)
    {
        if (!source.TryGetProperty(parentPropertyName, out JsonElement parent) || parent.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        return ReadString(parent, childPropertyName);
    }

    /// <summary>
    /// Accepts only digits after trimming and left-pads to six: " 42 " gives 000042, 1234567 stays,
    /// 12-34 fails.
    /// </summary>
    private static bool TryNormalizeArticleNumber(string? rawValue, out string articleNumber)
    {
        articleNumber = string.Empty;
        if (string.IsNullOrWhiteSpace(rawValue))
        {
            return false;
        }

        string candidate = rawValue.Trim();
        if (candidate.Any(ch => !char.IsDigit(ch)))
        {
            return false;
        }

        articleNumber = candidate.Length < 6 ? candidate.PadLeft(6, '0') : candidate;
        return articleNumber.Length > 0;
    }

    /// <summary>
    /// Joins with ? or &amp; depending on whether the base already has a query, and pages below 1
    /// become 1. Example: page 3 appends ?page_size=96&amp;page=3 to a base with no query.
    /// </summary>
    private static string BuildPageUrl(string baseCollectionUrl, int page)
    {
        int resolvedPage = Math.Max(1, page);
        string separator = baseCollectionUrl.Contains('?', StringComparison.Ordinal) ? "&" : "?";
        return $"{baseCollectionUrl}{separator}page_size={PageSize}&page={resolvedPage}";
    }

    /// <summary>
    /// Trims and cuts at the first ?, so base?page=4 becomes base; null or blank input gives an
    /// empty string.
    /// </summary>
    private static string NormalizeBaseCollectionUrl(string? baseCollectionUrl)
    {
        if (string.IsNullOrWhiteSpace(baseCollectionUrl))
        {
            return string.Empty;
        }

        string value = baseCollectionUrl.Trim();
        int queryIndex = value.IndexOf('?');
        return queryIndex < 0 ? value : value[..queryIndex];
    }

    /// <summary>
    /// Article numbers and product URLs discovered by one collection scan.
    /// </summary>
    public sealed class CollectionScanResult
    {
        /// <summary>
        /// Case-insensitive like the scan accumulators; init lets the scan hand over its own sets,
        /// and a bare instance starts with empty ones.
        /// </summary>
        public HashSet<string> ArticleNumbers { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ProductUrls { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Kept per page so the scan can test one page's counts before merging into the totals.
    /// </summary>
    private sealed class CollectionPageItems
    {
        public HashSet<string> ArticleNumbers { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> ProductUrls { get; init; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }
}
