/*
 * Turns one product page URL into a stored product record and, optionally, synchronized images.
 * ExecuteWithRetryAsync runs the whole task under a per-attempt timeout and retries it. Each
 * attempt downloads the HTML and parses it with AngleSharp. It merges values read from the visible
 * markup with JSON embedded in catalog product elements, upserts the record through the shared
 * database retry helper, and then passes the article number and image URLs to the image
 * synchronizer. The caller's pause callback is awaited before every stage, and one run report
 * collects counters, dictionary values and the final failure. For most fields the markup value
 * wins and the embedded JSON fills in only when the markup value is blank.
 */
using System.Net.Http;
using System.Net;
using System.Text;
using System.Text.Json;
using AngleSharp;
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Velrero.Data.Database;
using Velrero.Data.Records;
using Velrero.Library.WorkersCore;

namespace Velrero.Worker.WebSync;

/// <summary>
/// Holds no per-product state between calls. The only instance field is the image synchronizer, so
/// one runner can process many URLs one after another.
/// </summary>
internal sealed class WebSyncProductTaskRunner
{
    /// <summary>
    /// Default operation name for a final failure that is not a WebSyncOperationException, such as
    /// a timeout on the last attempt or a parse error.
    /// </summary>
    private const string OperationProductTaskExecution = "ProductTaskExecution";
    private const string OperationPageDownload = "PageDownload";
    private const string OperationProductUpsert = "ProductUpsert";
    /// <summary>
    /// Table name under which the text fields of every upserted product are passed to the run
    /// report's dictionary.
    /// </summary>
    private const string DictionaryTableProducts = "products";
    /// <summary>
    /// The specification keys are matched exactly and case-sensitively against the first span of
    /// each specification row.
    /// </summary>
    private const string ArticleNumberKey = "Artikelnummer";
    private const string OnlineOnlyKey = "Online Only";
    private const string MaterialKey = "Materiaal";
    private const string ColorKey = "Kleur";
    private readonly WebSyncImageSynchronizer _imageSynchronizer = new();
    /// <summary>
    /// Static, so every runner instance in the process sends its page requests through the same
    /// client.
    /// </summary>
    private static readonly HttpClient ProductHttpClient = new();
    /// <summary>
    /// Image URLs whose path ends in any other extension are dropped, compared case-insensitively,
    /// so ".JPG" is accepted.
    /// </summary>
    private static readonly HashSet<string> SupportedImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".jpg",
        ".jpeg",
        ".png",
        ".webp"
    };

    public async Task ExecuteWithRetryAsync(
        string productUrl,
        string targetImagesPath,
        bool updateImages,
        WebSyncCollectionSnapshot collectionSnapshot,
        int retryCount,
        int downloadTimeoutSeconds,
        int retryDelaySeconds,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        // The first try is not counted as a retry: retryCount 2 gives 3 attempts, and a negative
        // retryCount still gives one attempt.
        var attempts = Math.Max(1, retryCount + 1);
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await waitIfPaused(cancellationToken).ConfigureAwait(false);

            try
            {
                // Each attempt gets a fresh linked source, so the timeout covers that attempt's
                // download, parsing, upsert and image sync together, while the caller's token
                // still cancels everything.
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(downloadTimeoutSeconds));
                await ExecuteSingleTaskAsync(
                        productUrl,
                        targetImagesPath,
                        updateImages,
                        collectionSnapshot,
                        runReport,
                        waitIfPaused,
                        timeoutCts.Token)
                    .ConfigureAwait(false);
                // A product page that yields no article number or title also ends here as a
                // success, with nothing reported.
                return;
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && attempt < attempts)
            {
                await waitIfPaused(cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception) when (attempt < attempts)
            {
                await waitIfPaused(cancellationToken).ConfigureAwait(false);
                await Task.Delay(TimeSpan.FromSeconds(retryDelaySeconds), cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
            {
                // Download and upsert failures carry their operation name; any other exception is
                // reported under the general task operation. The caller's cancellation is not a
                // failure and goes on to the caller.
                var operationException = exception as WebSyncOperationException;
                var operation = operationException?.Operation ?? OperationProductTaskExecution;
                var message = $"Task failed for {productUrl} after {attempts} attempts. Details={exception.Message}";
                PrintTaskConsoleError(productUrl, attempt, attempts, exception);
                runReport.RegisterException(operation, exception, message);
                Velrero.Library.WorkersCore.Worker.LogError(message, exception, operation);
                // After the failure is recorded the loop stops and the method returns normally, so
                // one failed product does not stop the caller's run.
                break;
            }
        }
    }

    private async Task ExecuteSingleTaskAsync(
        string productUrl,
        string targetImagesPath,
        bool updateImages,
        WebSyncCollectionSnapshot collectionSnapshot,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        // Pause checks sit between the stages, so a paused run stops at the next stage boundary
        // rather than in the middle of a request or upsert.
        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        var downloadedPage = await DownloadPageHtmlAsync(productUrl, runReport, cancellationToken).ConfigureAwait(false);
        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        var product = await ExtractProductResultAsync(downloadedPage.FinalUrl, downloadedPage.Html, cancellationToken).ConfigureAwait(false);
        // Pages without a usable article number or title are skipped silently: nothing is upserted
        // and nothing is counted.
        if (product is null) return;

        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        await UpsertProductAsync(product, collectionSnapshot, runReport, cancellationToken).ConfigureAwait(false);

        // Images are synced only after a successful upsert. A failure in the image stage sends the
        // whole task back through the retry loop.
        if (updateImages)
        {
            await waitIfPaused(cancellationToken).ConfigureAwait(false);
            await _imageSynchronizer.UpdateAsync(
                    product.ArticleNumber,
                    product.ImageUrls,
                    targetImagesPath,
                    runReport,
                    waitIfPaused,
                    cancellationToken)
                .ConfigureAwait(false);
        }

    }
    private static async Task UpsertProductAsync(
        ProductPageData product,
        WebSyncCollectionSnapshot collectionSnapshot,
        WebSyncRunReport runReport,
        CancellationToken cancellationToken)
    {
        // The three collection flags are looked up by article number in the snapshot the caller
        // passes in, not read from the page.
        var isTrending = collectionSnapshot.IsTrending(product.ArticleNumber);
        var isNieuw = collectionSnapshot.IsNieuw(product.ArticleNumber);
        var isActies = collectionSnapshot.IsActies(product.ArticleNumber);

        var productRecord = new ProductWebInfoRecord
        {
            Artnr = product.ArticleNumber,
            Url = product.Url,
            Title = product.Title,
            Keywords = product.Keywords,
            Notification = product.Notification,
            PromoText = product.PromoText,
            StockMessage = product.StockMessage,
            Category = product.Category,
            RootCategory = product.RootCategory,
            LastCategory = product.LastCategory,
            Description = product.Description,
            Material = product.Material,
            Color = product.Color,
            Series = product.Series,
            MinimumOrderQuantity = product.MinimumOrderQuantity,
            OnlineOnly = product.OnlineOnly,
            CanOrder = product.CanOrder,
            IsTrending = isTrending,
            IsNieuw = isNieuw,
            IsActies = isActies
        };

        // The helper's result reports success separately from the upsert's own boolean Item. A
        // false Item is treated as a failure here as well.
        var upsertResult = await Velrero.Library.WorkersCore.Worker.ExecuteDatabaseSingleWithRetryAsync(
                ct => productRecord.Upsert(ct),
                OperationProductUpsert,
                cancellationToken)
            .ConfigureAwait(false);

        if (!upsertResult.Success || !upsertResult.Item)
        {
            // A cancellation that arrives as a database error result becomes an
            // OperationCanceledException again. The retry loop can then treat it as a timeout or
            // caller cancellation instead of an upsert failure. The error type and message are
            // checked as well as the token.
            if (cancellationToken.IsCancellationRequested || IsCancellationError(upsertResult.ErrorType, upsertResult.ErrorMessage))
            {
                throw new OperationCanceledException(upsertResult.ErrorMessage ?? "The operation was canceled.", cancellationToken);
            }

            var message = upsertResult.ErrorMessage ?? $"Unknown database error for article {product.ArticleNumber}.";
            var errorType = string.IsNullOrWhiteSpace(upsertResult.ErrorType) ? "Unknown" : upsertResult.ErrorType;
            // The wrapper carries the ProductUpsert operation name, so a final failure is reported
            // under that operation. The inner exception carries the database message.
            throw new WebSyncOperationException(
                OperationProductUpsert,
                $"Product upsert failed for article {product.ArticleNumber}. DbErrorType={errorType}. Message={message}",
                new InvalidOperationException(message));
        }

        // Counters and dictionary values are recorded only after the upsert succeeded, so a failed
        // upsert leaves them untouched.
        runReport.IncrementPageUpdated();
        RegisterDictionaryValues(product, runReport);
    }

    /// <summary>
    /// Registers the twelve free-text fields, including empty ones, under the products table. Url,
    /// article number, quantity and the boolean flags are not registered.
    /// </summary>
    private static void RegisterDictionaryValues(ProductPageData product, WebSyncRunReport runReport)
    {
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "title", product.Title);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "keywords", product.Keywords);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "notification", product.Notification);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "promo_text", product.PromoText);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "stock_message", product.StockMessage);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "category", product.Category);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "root_category", product.RootCategory);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "last_category", product.LastCategory);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "description", product.Description);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "material", product.Material);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "color", product.Color);
        runReport.RegisterDictionaryValue(DictionaryTableProducts, "series", product.Series);
    }

    /// <summary>
    /// Returns the page HTML and the URL it was finally fetched from. That URL is used later to
    /// match embedded JSON and to resolve relative image links.
    /// </summary>
    private static async Task<DownloadPageResult> DownloadPageHtmlAsync(
        string productUrl,
        WebSyncRunReport runReport,
        CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead returns once the headers arrive, so the status is checked before
            // the body is read. The body is still read in full below.
            using var response = await ProductHttpClient
                .GetAsync(productUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status throws here and is wrapped as a PageDownload failure by the
            // catch below.
            response.EnsureSuccessStatusCode();

            var html = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Uses the request URI recorded on the response and falls back to the URL that was
            // requested.
            var finalUrl = response.RequestMessage?.RequestUri?.AbsoluteUri ?? productUrl;
            // Counted per successful download. A task retried after a later stage failed counts
            // its page again.
            runReport.IncrementPageDownloaded();

            return new DownloadPageResult
            {
                Html = html,
                FinalUrl = finalUrl
            };
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new WebSyncOperationException(
                OperationPageDownload,
                $"Page download failed for {productUrl}.",
                exception);
        }
    }

    /// <summary>
    /// Returns null when neither the specification table nor the embedded JSON gives an article
    /// number, or when neither the heading nor the JSON gives a title. Specifications are read
    /// first because their article number is used to choose the matching JSON block.
    /// </summary>
    private static async Task<ProductPageData?> ExtractProductResultAsync(string finalUrl, string html, CancellationToken cancellationToken)
    {
        var parser = new HtmlParser();
        var document = await parser.ParseDocumentAsync(html, cancellationToken).ConfigureAwait(false);
        var specifications = ExtractSpecifications(document);
        var catalogData = ExtractCatalogProductData(document, finalUrl, specifications.ArticleNumber);
        var articleNumber = FirstNotEmpty(specifications.ArticleNumber, catalogData?.ArticleNumber);
        if (string.IsNullOrWhiteSpace(articleNumber)) return null;

        var headingTitle = NormalizeText(document.QuerySelector("div.product__header h1")?.TextContent);
        var title = FirstNotEmpty(headingTitle, catalogData?.Title);
        if (string.IsNullOrWhiteSpace(title)) return null;

        var categoryNames = catalogData?.CategoryNames ?? new List<string>();
        var categoryData = ExtractCategoryData(document, categoryNames);
        var stockMessage = NormalizeText(document.QuerySelector("div.stock__message span")?.TextContent);
        var canOrder = ResolveCanOrder(document, stockMessage, catalogData);
        // A specification row for online-only wins even when its value parses as false. The JSON
        // flag is used only when that row is missing, and false is the default.
        var onlineOnly = specifications.HasOnlineOnly
            ? specifications.OnlineOnly
            : catalogData?.OnlineOnly ?? false;
        var minimumOrderQuantity = ResolveMinimumOrderQuantity(document, catalogData);

        return new ProductPageData
        {
            Url = FirstNotEmpty(finalUrl, catalogData?.Url),
            ArticleNumber = articleNumber,
            Title = title,
            Keywords = FirstNotEmpty(ExtractKeywords(document), catalogData?.Keywords),
            StockMessage = stockMessage,
            Notification = NormalizeText(document.QuerySelector("div.product__notifications p")?.TextContent),
            PromoText = ExtractPromoText(document),
            Category = categoryData.FullCategory,
            RootCategory = categoryData.RootCategory,
            LastCategory = categoryData.LastCategory,
            Description = ResolveDescription(document, catalogData?.DescriptionHtml),
            Material = specifications.Material,
            Color = specifications.Color,
            Series = specifications.Series,
            MinimumOrderQuantity = minimumOrderQuantity,
            OnlineOnly = onlineOnly,
            CanOrder = canOrder,
            ImageUrls = ExtractImageUrls(finalUrl, document, catalogData?.ImageGalleryPlaceholders)
        };
    }

    /// <summary>
    /// Gathers JSON from two element types and picks one candidate. The order of preference is: a
    /// match on both article number and URL path, then article number only, then URL path only,
    /// then the first candidate found. For example, if the specification article number is empty,
    /// the first two stages match nothing and the URL decides.
    /// </summary>
    private static CatalogProductData? ExtractCatalogProductData(
        IDocument document,
        string finalUrl,
        string articleNumberFromSpecifications)
    {
        var catalogData = new List<CatalogProductData>();

        foreach (var element in document.QuerySelectorAll("catalog-product-configuration"))
        {
            // The attribute names include the leading colon as they appear in the markup. A
            // candidate whose JSON does not parse is skipped.
            var parsedData = ParseCatalogProductJson(element.GetAttribute(":product-data"));
            if (parsedData is not null) catalogData.Add(parsedData);
        }

        foreach (var element in document.QuerySelectorAll("catalog-product-family-products"))
        {
            var parsedData = ParseCatalogProductJson(element.GetAttribute(":parent-product"));
            if (parsedData is not null) catalogData.Add(parsedData);
        }

        // With no embedded JSON at all, every later fallback in ExtractProductResultAsync uses
        // markup values only.
        if (catalogData.Count == 0) return null;

        var normalizedArticleNumber = NormalizeArticleNumber(articleNumberFromSpecifications);
        var normalizedFinalUrlPath = NormalizeComparableUrlPath(finalUrl);

        var bestMatch = catalogData.FirstOrDefault(candidate =>
            IsArticleNumberMatch(candidate.ArticleNumber, normalizedArticleNumber) &&
            IsUrlMatch(candidate.Url, normalizedFinalUrlPath));
        if (bestMatch is not null) return bestMatch;

        var articleNumberMatch = catalogData.FirstOrDefault(candidate =>
            IsArticleNumberMatch(candidate.ArticleNumber, normalizedArticleNumber));
        if (articleNumberMatch is not null) return articleNumberMatch;

        var urlMatch = catalogData.FirstOrDefault(candidate => IsUrlMatch(candidate.Url, normalizedFinalUrlPath));
        return urlMatch ?? catalogData[0];
    }

    private static CatalogProductData? ParseCatalogProductJson(string? rawJson)
    {
        if (string.IsNullOrWhiteSpace(rawJson)) return null;

        // The attribute value is HTML-decoded once more before parsing. If decoding leaves only
        // whitespace, the candidate is skipped.
        var decodedJson = WebUtility.HtmlDecode(rawJson);
        if (string.IsNullOrWhiteSpace(decodedJson)) return null;

        try
        {
            using var jsonDocument = JsonDocument.Parse(decodedJson);
            var root = jsonDocument.RootElement;
            return new CatalogProductData
            {
                ArticleNumber = NormalizeText(GetJsonString(root, "sku")),
                Title = NormalizeText(GetJsonString(root, "name")),
                Url = NormalizeText(GetJsonString(root, "url")),
                Keywords = NormalizeText(GetJsonString(root, "meta_keywords")),
                DescriptionHtml = GetJsonString(root, "description"),
                IsSalable = GetJsonBool(root, "is_salable"),
                OnlineOnly = GetJsonBool(root, "online_only"),
                InStock = GetJsonBool(root, "in_stock"),
                StatusInStock = GetJsonBool(root, "status_in_stock"),
                FrontendStock = GetJsonInt(root, "frontend_stock"),
                NotSaleable = GetJsonBool(root, "not_saleable"),
                XenosMinBestelhoeveelheid = GetJsonInt(root, "xenos_min_bestelhoeveelheid"),
                MinimumQtyAllowedIncrement = GetMinimumQtyAllowedIncrement(root),
                CategoryNames = GetJsonStringArray(root, "category_names"),
                ImageGalleryPlaceholders = GetJsonStringArray(root, "image_gallery_placeholders")
            };
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Absent properties and null, object or array values become empty strings. A numeric sku is
    /// kept as its raw text, so 12345 becomes "12345", and booleans become "true" or "false".
    /// </summary>
    private static string GetJsonString(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value)) return string.Empty;

        return value.ValueKind switch
        {
            JsonValueKind.String => value.GetString() ?? string.Empty,
            JsonValueKind.Number => value.GetRawText(),
            JsonValueKind.True => bool.TrueString.ToLowerInvariant(),
            JsonValueKind.False => bool.FalseString.ToLowerInvariant(),
            _ => string.Empty
        };
    }

    /// <summary>
    /// Returns null when the value is missing or not recognized, so callers can tell "not stated"
    /// from false. Integers map nonzero to true. The strings "true", "1" and "ja" give true, and
    /// "false", "0" and "nee" give false. A fractional number such as 1.5 returns null.
    /// </summary>
    private static bool? GetJsonBool(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value)) return null;

        if (value.ValueKind == JsonValueKind.True) return true;
        if (value.ValueKind == JsonValueKind.False) return false;
        if (value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var numeric)) return numeric != 0;

        if (value.ValueKind == JsonValueKind.String)
        {
            var text = NormalizeText(value.GetString());
            if (string.IsNullOrWhiteSpace(text)) return null;
            if (bool.TryParse(text, out var boolValue)) return boolValue;
            if (int.TryParse(text, out var intValue)) return intValue != 0;
            if (string.Equals(text, "ja", StringComparison.OrdinalIgnoreCase)) return true;
            if (string.Equals(text, "nee", StringComparison.OrdinalIgnoreCase)) return false;
        }

        return null;
    }

    /// <summary>
    /// A JSON number is returned as is when it fits in an int, so zero or negative stock stays
    /// visible to ResolveCanOrder. A string goes through TryParsePositiveInteger, so "0" gives
    /// null.
    /// </summary>
    private static int? GetJsonInt(JsonElement root, string propertyName)
    {
        if (!root.TryGetProperty(propertyName, out var value)) return null;
        if (value.ValueKind == JsonValueKind.Number)
        {
            return value.TryGetInt32(out var numeric) ? numeric : null;
        }

        if (value.ValueKind == JsonValueKind.String && TryParsePositiveInteger(value.GetString(), out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Reads the nested minimum_qty_allowed.increment value. A numeric increment is returned
    /// without a range check, and ResolveMinimumOrderQuantity later ignores values that are not
    /// positive.
    /// </summary>
    private static int? GetMinimumQtyAllowedIncrement(JsonElement root)
    {
        if (!root.TryGetProperty("minimum_qty_allowed", out var minimumQty)) return null;
        if (minimumQty.ValueKind != JsonValueKind.Object) return null;
        if (!minimumQty.TryGetProperty("increment", out var increment)) return null;

        if (increment.ValueKind == JsonValueKind.Number && increment.TryGetInt32(out var numeric))
        {
            return numeric;
        }

        if (increment.ValueKind == JsonValueKind.String && TryParsePositiveInteger(increment.GetString(), out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Never returns null. A missing or non-array property gives an empty list, and non-string or
    /// blank entries are skipped.
    /// </summary>
    private static List<string> GetJsonStringArray(JsonElement root, string propertyName)
    {
        var values = new List<string>();
        if (!root.TryGetProperty(propertyName, out var value) || value.ValueKind != JsonValueKind.Array)
        {
            return values;
        }

        foreach (var item in value.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String) continue;
            var normalized = NormalizeText(item.GetString());
            if (string.IsNullOrWhiteSpace(normalized)) continue;
            values.Add(normalized);
        }

        return values;
    }

    /// <summary>
    /// Both results are trimmed. When both inputs are blank the result is an empty string, which
    /// callers test to skip the page or leave the field empty.
    /// </summary>
    private static string FirstNotEmpty(string first, string? second)
    {
        if (!string.IsNullOrWhiteSpace(first)) return first.Trim();
        return string.IsNullOrWhiteSpace(second) ? string.Empty : second.Trim();
    }

    private static string NormalizeArticleNumber(string? articleNumber)
    {
        return string.IsNullOrWhiteSpace(articleNumber) ? string.Empty : articleNumber.Trim();
    }

    /// <summary>
    /// An empty expected value never matches, so a page without a specification article number
    /// cannot select a JSON candidate by article number.
    /// </summary>
    private static bool IsArticleNumberMatch(string candidateArticleNumber, string normalizedExpectedArticleNumber)
    {
        if (string.IsNullOrWhiteSpace(normalizedExpectedArticleNumber)) return false;

        var normalizedCandidate = NormalizeArticleNumber(candidateArticleNumber);
        if (string.IsNullOrWhiteSpace(normalizedCandidate)) return false;
        return string.Equals(normalizedCandidate, normalizedExpectedArticleNumber, StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsUrlMatch(string candidateUrl, string normalizedFinalUrlPath)
    {
        if (string.IsNullOrWhiteSpace(normalizedFinalUrlPath)) return false;

        var normalizedCandidate = NormalizeComparableUrlPath(candidateUrl);
        if (string.IsNullOrWhiteSpace(normalizedCandidate)) return false;
        return string.Equals(normalizedCandidate, normalizedFinalUrlPath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reduces a URL to a lowercase path for comparison. The host, query and fragment are ignored,
    /// and escaped slashes from JSON are unescaped first. For example, "\/Foo\/Bar\/?x=1#top"
    /// becomes "/foo/bar".
    /// </summary>
    private static string NormalizeComparableUrlPath(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return string.Empty;

        var decodedUrl = WebUtility.HtmlDecode(url).Replace(@"\/", "/", StringComparison.Ordinal).Trim();
        if (Uri.TryCreate(decodedUrl, UriKind.Absolute, out var absoluteUri))
        {
            return NormalizeUrlPath(absoluteUri.AbsolutePath);
        }

        if (Uri.TryCreate(decodedUrl, UriKind.Relative, out var relativeUri))
        {
            return NormalizeUrlPath(relativeUri.OriginalString);
        }

        return NormalizeUrlPath(decodedUrl);
    }

    /// <summary>
    /// The query is cut before the fragment. A leading slash is ensured and trailing slashes are
    /// removed, so "Foo/Bar/" and "/foo/bar" compare equal. A bare "/" first becomes empty and is
    /// then restored to "/".
    /// </summary>
    private static string NormalizeUrlPath(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var normalized = value;
        var queryIndex = normalized.IndexOf('?');
        if (queryIndex >= 0) normalized = normalized[..queryIndex];

        var hashIndex = normalized.IndexOf('#');
        if (hashIndex >= 0) normalized = normalized[..hashIndex];

        normalized = normalized.Trim();
        if (!normalized.StartsWith("/", StringComparison.Ordinal)) normalized = "/" + normalized;
        normalized = normalized.TrimEnd('/');
        if (normalized.Length == 0) normalized = "/";
        return normalized.ToLowerInvariant();
    }

    /// <summary>
    /// The page's own description wins. The JSON description HTML is used only when the page's
    /// description is missing or blank.
    /// </summary>
    private static string ResolveDescription(IDocument document, string? descriptionHtml)
    {
        var descriptionFromDocument = ExtractDescriptionFromDocument(document);
        if (!string.IsNullOrWhiteSpace(descriptionFromDocument)) return descriptionFromDocument;
        return ExtractDescriptionFromHtml(descriptionHtml);
    }

    private static string ExtractDescriptionFromHtml(string? descriptionHtml)
    {
        if (string.IsNullOrWhiteSpace(descriptionHtml)) return string.Empty;

        var decodedHtml = WebUtility.HtmlDecode(descriptionHtml);
        // Wrapping the fragment means the first div in the parsed document is the wrapper, so its
        // text covers all of the fragment even when the fragment has no single root element.
        var wrappedHtml = $"<div>{decodedHtml}</div>";
        var parser = new HtmlParser();
        var document = parser.ParseDocument(wrappedHtml);
        var descriptionNode = document.QuerySelector("div");
        if (descriptionNode is null) return string.Empty;

        // Whitespace is collapsed here, so paragraph breaks in the JSON HTML become single spaces,
        // unlike the line-separated paragraphs read from the page.
        return NormalizeText(descriptionNode.TextContent);
    }

    private static string ExtractDescriptionFromDocument(IDocument document)
    {
        // The inner content block is preferred and the whole description container is the
        // fallback.
        var descriptionRoot = document.QuerySelector("div.product__description div._content")
            ?? document.QuerySelector("div.product__description");
        if (descriptionRoot is null) return string.Empty;

        var paragraphs = descriptionRoot.QuerySelectorAll("p");
        var paragraphTexts = new List<string>();

        foreach (var paragraph in paragraphs)
        {
            var paragraphText = NormalizeText(paragraph.TextContent);
            if (!string.IsNullOrWhiteSpace(paragraphText)) paragraphTexts.Add(paragraphText);
        }

        // Non-empty paragraphs are kept on separate lines. Text outside p elements is used only
        // when no paragraph has text.
        if (paragraphTexts.Count > 0) return string.Join(Environment.NewLine, paragraphTexts);

        return NormalizeText(descriptionRoot.TextContent);
    }

    /// <summary>
    /// A stock message with an unavailable phrase always means false. With JSON data, any explicit
    /// false, not_saleable true, or frontend_stock of zero or less means false; flags that are
    /// absent are ignored.
    /// </summary>
    private static bool ResolveCanOrder(IDocument document, string stockMessage, CatalogProductData? catalogData)
    {
        if (IsUnavailableStockMessage(stockMessage)) return false;

        if (catalogData is not null)
        {
            if (catalogData.IsSalable.HasValue && catalogData.IsSalable.Value == false) return false;
            if (catalogData.NotSaleable.HasValue && catalogData.NotSaleable.Value) return false;
            if (catalogData.StatusInStock.HasValue && catalogData.StatusInStock.Value == false) return false;
            if (catalogData.InStock.HasValue && catalogData.InStock.Value == false) return false;
            if (catalogData.FrontendStock.HasValue && catalogData.FrontendStock.Value <= 0) return false;
            return true;
        }

        // This branch and the fallback below both return true, so without JSON data only the stock
        // message can mark a product as not orderable.
        if (HasAddToCartButton(document)) return true;

        // Prefer treating unknown availability as orderable to avoid false negatives.
        return true;
    }

    private static bool HasAddToCartButton(IDocument document) => document.QuerySelector("div.add-to-cart__holder button") is not null;

    private static bool IsUnavailableStockMessage(string stockMessage)
    {
        if (string.IsNullOrWhiteSpace(stockMessage)) return false;

        // The message was normalized by NormalizeText, so a phrase split over several lines or
        // spaces in the HTML still matches as one space-separated substring.
        var normalized = stockMessage.ToLowerInvariant();
        return normalized.Contains("uitverkocht", StringComparison.Ordinal)
            || normalized.Contains("niet verkoopbaar", StringComparison.Ordinal)
            || normalized.Contains("niet online", StringComparison.Ordinal)
            || normalized.Contains("alleen verkrijgbaar in onze winkels", StringComparison.Ordinal)
            || normalized.Contains("verschijnt binnenkort online", StringComparison.Ordinal);
    }

    private static string ExtractKeywords(IDocument document)
    {
        // Only the first keywords meta tag counts, even if its content is blank. In that case
        // FirstNotEmpty falls back to the JSON keywords.
        foreach (var meta in document.QuerySelectorAll("meta[name][content]"))
        {
            var name = meta.GetAttribute("name") ?? string.Empty;
            if (!name.Equals("keywords", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            var content = meta.GetAttribute("content") ?? string.Empty;
            return NormalizeText(content);
        }

        return string.Empty;
    }

    /// <summary>
    /// Builds the category path from breadcrumbs, or from the JSON category names when the
    /// breadcrumbs yield none. For example, breadcrumbs Home, Living, Candles, Candles give "Living
    /// &gt; Candles", with root Living and last Candles. Both sources are never mixed.
    /// </summary>
    private static CategoryData ExtractCategoryData(IDocument document, IReadOnlyList<string> categoryNamesFromProductData)
    {
        var categoryNames = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var span in document.QuerySelectorAll("div.breadcrumbs [property='name']"))
        {
            var breadcrumbText = NormalizeText(span.TextContent);
            // A back-link crumb is reduced to the category name that follows the prefix. If
            // nothing follows, the crumb is dropped.
            if (breadcrumbText.StartsWith("Terug naar", StringComparison.OrdinalIgnoreCase))
            {
                breadcrumbText = NormalizeText(breadcrumbText["Terug naar".Length..]);
            }

            if (string.IsNullOrWhiteSpace(breadcrumbText)) continue;
            if (string.Equals(breadcrumbText, "Home", StringComparison.OrdinalIgnoreCase)) continue;
            // Duplicates are removed case-insensitively and the first spelling is kept.
            if (seen.Add(breadcrumbText)) categoryNames.Add(breadcrumbText);
        }

        if (categoryNames.Count == 0)
        {
            foreach (var fallbackCategoryName in categoryNamesFromProductData)
            {
                if (string.IsNullOrWhiteSpace(fallbackCategoryName)) continue;

                var normalizedFallbackCategoryName = NormalizeText(fallbackCategoryName);
                if (seen.Add(normalizedFallbackCategoryName)) categoryNames.Add(normalizedFallbackCategoryName);
            }
        }

        // With no names at all, the three category fields stay empty strings.
        if (categoryNames.Count == 0) return new CategoryData();

        return new CategoryData
        {
            FullCategory = string.Join(" > ", categoryNames),
            RootCategory = categoryNames[0],
            LastCategory = categoryNames[^1]
        };
    }

    private static string ExtractPromoText(IDocument document)
    {
        var promoNode = document.QuerySelector("div.product__promo");
        if (promoNode is null) return string.Empty;
        return NormalizeText(promoNode.TextContent);
    }

    private static ProductSpecifications ExtractSpecifications(IDocument document)
    {
        var specifications = new ProductSpecifications();

        foreach (var specItem in document.QuerySelectorAll("div.product__specifications ul li"))
        {
            // A row needs at least two spans: the first is the key and the second is the value.
            // Rows with fewer spans or a blank key are skipped, and a later row with the same key
            // overwrites an earlier one.
            var nodes = specItem.QuerySelectorAll("span").Take(2).ToArray();
            if (nodes.Length < 2) continue;

            var key = NormalizeText(nodes[0].TextContent);
            if (string.IsNullOrWhiteSpace(key)) continue;
            var value = NormalizeText(nodes[1].TextContent);

            switch (key)
            {
                case ArticleNumberKey:
                    specifications.ArticleNumber = value;
                    break;
                case OnlineOnlyKey:
                    // HasOnlineOnly records that the row was present, even when its value is blank
                    // or unrecognized and parses as false.
                    specifications.HasOnlineOnly = true;
                    specifications.OnlineOnly = ParseOnlineOnly(value);
                    break;
                case MaterialKey:
                    specifications.Material = value;
                    break;
                case ColorKey:
                    specifications.Color = value;
                    break;
                default:
                    // Any other key that contains "serie", in any case, fills the series field.
                    // The last such row wins.
                    if (key.Contains("serie", StringComparison.OrdinalIgnoreCase))
                    {
                        specifications.Series = value;
                    }

                    break;
            }
        }

        return specifications;
    }

    /// <summary>
    /// The first positive value wins, in this order: the smallest quantity in the page's select
    /// list, the JSON minimum order quantity, then the JSON increment. For example, options 6, 12
    /// and 18 give 6. Returns null when none is positive.
    /// </summary>
    private static int? ResolveMinimumOrderQuantity(IDocument document, CatalogProductData? catalogData)
    {
        var minimumQtyFromForm = ExtractMinimumOrderQuantityFromSelect(document);
        if (minimumQtyFromForm is > 0) return minimumQtyFromForm;
        if (catalogData?.XenosMinBestelhoeveelheid is > 0) return catalogData.XenosMinBestelhoeveelheid;
        if (catalogData?.MinimumQtyAllowedIncrement is > 0) return catalogData.MinimumQtyAllowedIncrement;
        return null;
    }

    private static int? ExtractMinimumOrderQuantityFromSelect(IDocument document)
    {
        int? min = null;
        var options = document.QuerySelectorAll("div.product__qty select option, select[name='qty'] option");

        foreach (var option in options)
        {
            // The option's value attribute is tried first and its visible text second. Options
            // with no positive number in either are ignored.
            if (!TryParsePositiveInteger(option.GetAttribute("value"), out var optionValue)
                && !TryParsePositiveInteger(option.TextContent, out optionValue))
            {
                continue;
            }

            if (min is null || optionValue < min.Value) min = optionValue;
        }

        return min;
    }

    /// <summary>
    /// Takes the first run of digits and ignores anything before it. "min. 6 stuks" gives 6 and
    /// "12-24" gives 12. Fails when there are no digits, when the run overflows an int, or when the
    /// result is zero.
    /// </summary>
    private static bool TryParsePositiveInteger(string? rawValue, out int value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(rawValue)) return false;

        var normalized = NormalizeText(rawValue);
        if (normalized.Length == 0) return false;

        var digits = new StringBuilder(normalized.Length);
        foreach (var character in normalized)
        {
            if (char.IsDigit(character))
            {
                digits.Append(character);
            }
            else if (digits.Length > 0)
            {
                break;
            }
        }

        if (digits.Length == 0) return false;
        if (!int.TryParse(digits.ToString(), out value)) return false;
        return value > 0;
    }

    /// <summary>
    /// Recognizes Ja/Nee in any case and true/false. "1" gives true, and every other value,
    /// including blank, gives false.
    /// </summary>
    private static bool ParseOnlineOnly(string value)
    {
        var normalized = NormalizeText(value);

        if (string.Equals(normalized, "Ja", StringComparison.OrdinalIgnoreCase)) return true;
        if (string.Equals(normalized, "Nee", StringComparison.OrdinalIgnoreCase)) return false;
        if (bool.TryParse(normalized, out var boolValue)) return boolValue;
        return string.Equals(normalized, "1", StringComparison.Ordinal);
    }

    /// <summary>
    /// Image URLs come from gallery zoom attributes in page order. The JSON placeholders are used
    /// only when no gallery URL survived filtering. Duplicates are dropped case-insensitively, and
    /// the first occurrence keeps its position.
    /// </summary>
    private static List<string> ExtractImageUrls(
        string pageUrl,
        IDocument document,
        IReadOnlyList<string>? placeholdersFromProductData)
    {
        var imageUrls = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var card in document.QuerySelectorAll("div.product__media-gallery [data-zoom], div[class*='--gallery'] [data-zoom]"))
        {
            AddImageUrl(pageUrl, card.GetAttribute("data-zoom"), imageUrls, seen);
        }

        if (imageUrls.Count == 0 && placeholdersFromProductData is { Count: > 0 })
        {
            foreach (var placeholder in placeholdersFromProductData)
            {
                AddImageUrl(pageUrl, placeholder, imageUrls, seen);
            }
        }

        return imageUrls;
    }

    private static void AddImageUrl(string pageUrl, string? rawUrl, List<string> urls, HashSet<string> seen)
    {
        if (!TryNormalizeImageUrl(pageUrl, rawUrl, out var normalizedUrl)) return;
        if (seen.Add(normalizedUrl)) urls.Add(normalizedUrl);
    }

    /// <summary>
    /// Relative URLs resolve against the page URL, so a page URL that is not absolute rejects every
    /// image. Only http and https URLs under /pub/cdn/ with a supported extension pass. The
    /// extension is read from the path, so a query string does not affect it, but the query is kept
    /// in the returned URL.
    /// </summary>
    private static bool TryNormalizeImageUrl(string pageUrl, string? rawUrl, out string imageUrl)
    {
        imageUrl = string.Empty;
        if (string.IsNullOrWhiteSpace(rawUrl)) return false;
        if (!Uri.TryCreate(pageUrl, UriKind.Absolute, out var pageUri)) return false;

        var decodedUrl = WebUtility.HtmlDecode(rawUrl.Trim()).Replace(@"\/", "/", StringComparison.Ordinal);
        if (!Uri.TryCreate(pageUri, decodedUrl, out var fullUri)) return false;
        if (!string.Equals(fullUri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !string.Equals(fullUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!fullUri.AbsolutePath.Contains("/pub/cdn/", StringComparison.OrdinalIgnoreCase)) return false;

        var extension = Path.GetExtension(fullUri.AbsolutePath);
        if (!SupportedImageExtensions.Contains(extension)) return false;

        imageUrl = fullUri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// Every extracted text goes through here. It HTML-decodes, turns non-breaking spaces into
    /// normal spaces, collapses whitespace runs and trims. Null or whitespace input gives an empty
    /// string, never null.
    /// </summary>
    private static string NormalizeText(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return string.Empty;

        var decoded = WebUtility.HtmlDecode(value).Replace('\u00A0', ' ');
        return CollapseWhitespace(decoded).Trim();
    }

    /// <summary>
    /// The output can never be longer than the input, so a buffer of the input's length is enough.
    /// For example, "a \t\n b" becomes "a b".
    /// </summary>
    private static string CollapseWhitespace(string value)
    {
        if (string.IsNullOrEmpty(value)) return string.Empty;

        var buffer = new char[value.Length];
        var writeIndex = 0;
        var previousWasWhitespace = false;

        for (var i = 0; i < value.Length; i++)
        {
            var current = value[i];
            var isWhitespace = char.IsWhiteSpace(current);
            if (isWhitespace)
            {
                if (previousWasWhitespace) continue;
                buffer[writeIndex++] = ' ';
                previousWasWhitespace = true;
                continue;
            }

            buffer[writeIndex++] = current;
            previousWasWhitespace = false;
        }

        return new string(buffer, 0, writeIndex);
    }

    private static void PrintTaskConsoleError(string productUrl, int attempt, int totalAttempts, Exception exception)
    {
        // Writes a local-time header line, then the full exception text, including the stack
        // trace, to standard error.
        Console.Error.WriteLine(
            $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{OperationProductTaskExecution}] Task failed for {productUrl}. Attempt {attempt}/{totalAttempts}. ExceptionType={exception.GetType().Name}");
        Console.Error.WriteLine(exception);
    }

    /// <summary>
    /// Database errors arrive as text, so cancellation is recognized by exception type names or by
    /// common cancellation phrases in the message. The message is checked only when the type name
    /// did not match.
    /// </summary>
    private static bool IsCancellationError(string? errorType, string? errorMessage)
    {
        if (!string.IsNullOrWhiteSpace(errorType))
        {
            if (errorType.Contains("OperationCanceledException", StringComparison.Ordinal)
                || errorType.Contains("TaskCanceledException", StringComparison.Ordinal))
            {
                return true;
            }
        }

        if (!string.IsNullOrWhiteSpace(errorMessage))
        {
            return errorMessage.Contains("operation was canceled", StringComparison.OrdinalIgnoreCase)
                || errorMessage.Contains("operation cancelled", StringComparison.OrdinalIgnoreCase);
        }

        return false;
    }

    /// <summary>
    /// The result of one successful page parse. Every string defaults to empty, so the record and
    /// dictionary registration never receive null.
    /// </summary>
    private sealed class ProductPageData
    {
        public string Url { get; init; } = string.Empty;
        public string ArticleNumber { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Keywords { get; init; } = string.Empty;
        public string StockMessage { get; init; } = string.Empty;
        public string Notification { get; init; } = string.Empty;
        public string PromoText { get; init; } = string.Empty;
        public string Category { get; init; } = string.Empty;
        public string RootCategory { get; init; } = string.Empty;
        public string LastCategory { get; init; } = string.Empty;
        public string Description { get; init; } = string.Empty;
        public string Material { get; init; } = string.Empty;
        public string Color { get; init; } = string.Empty;
        public string Series { get; init; } = string.Empty;
        public int? MinimumOrderQuantity { get; init; }
        public bool OnlineOnly { get; init; }
        public bool CanOrder { get; init; }
        public List<string> ImageUrls { get; init; } = new();
    }

    private sealed class DownloadPageResult
    {
        public string Html { get; init; } = string.Empty;
        public string FinalUrl { get; init; } = string.Empty;
    }

    /// <summary>
    /// Mutable because ExtractSpecifications fills it row by row.
    /// </summary>
    private sealed class ProductSpecifications
    {
        public string ArticleNumber { get; set; } = string.Empty;
        /// <summary>
        /// Separates a missing online-only row from a row that says no, so the JSON flag is used
        /// only when the row is missing.
        /// </summary>
        public bool HasOnlineOnly { get; set; }
        public bool OnlineOnly { get; set; }
        public string Material { get; set; } = string.Empty;
        public string Color { get; set; } = string.Empty;
        public string Series { get; set; } = string.Empty;
    }

    /// <summary>
    /// Values from one embedded JSON block. A null flag or number means the property was absent or
    /// unreadable, and ResolveCanOrder then ignores it.
    /// </summary>
    private sealed class CatalogProductData
    {
        public string ArticleNumber { get; init; } = string.Empty;
        public string Title { get; init; } = string.Empty;
        public string Url { get; init; } = string.Empty;
        public string Keywords { get; init; } = string.Empty;
        public string DescriptionHtml { get; init; } = string.Empty;
        public bool? IsSalable { get; init; }
        public bool? OnlineOnly { get; init; }
        public bool? InStock { get; init; }
        public bool? StatusInStock { get; init; }
        public int? FrontendStock { get; init; }
        public bool? NotSaleable { get; init; }
        public int? XenosMinBestelhoeveelheid { get; init; }
        public int? MinimumQtyAllowedIncrement { get; init; }
        public List<string> CategoryNames { get; init; } = new();
        public List<string> ImageGalleryPlaceholders { get; init; } = new();
    }

    /// <summary>
    /// Defaults to empty strings when no category name was found.
    /// </summary>
    private sealed class CategoryData
    {
        public string FullCategory { get; init; } = string.Empty;
        public string RootCategory { get; init; } = string.Empty;
        public string LastCategory { get; init; } = string.Empty;
    }
}
