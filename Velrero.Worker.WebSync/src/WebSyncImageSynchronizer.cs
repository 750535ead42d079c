/*
 * Turns one article's CDN image URLs into size templates. It then makes sure each template has a
 * local file under the 95 folder and the 290 folder, downloading one when it is missing or its
 * length differs from the remote Content-Length. After that it deletes files no template accounts
 * for and replaces the article's product_web_images rows through a retried database call. Control
 * runs from UpdateAsync through UpdateSingleImageAsync and EnsureImageFileAsync to the header read
 * or the download. Every request uses one static HTTP/2-only client, and waitIfPaused is awaited
 * before each step. Failures other than cancellation surface as WebSyncOperationException tagged
 * with an operation name.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using Velrero.Data.Records;

namespace Velrero.Worker.WebSync;

/// <summary>
/// Synchronizira lokalne slike proizvoda prema URL obrascu koji sadrži {size}.
/// </summary>
internal sealed class WebSyncImageSynchronizer
{
    /// <summary>
    /// These operation names tag log entries and WebSyncOperationException.Operation, so each
    /// failure can be traced to the stage that raised it.
    /// </summary>
    private const string OperationImageTemplateParsing = "ImageTemplateParsing";
    private const string OperationImageHeadersRead = "ImageHeadersRead";
    private const string OperationImageDownload = "ImageDownload";
    private const string OperationImageMetadataUpdate = "ImageMetadataUpdate";
    /// <summary>
    /// Each size value has two uses: it replaces {size} in the template URL, and it names the first
    /// folder level under the target root.
    /// </summary>
    private const int SourceSize = 290;
    private const int ThumbnailSize = 95;
    /// <summary>
    /// One static client is shared by every instance and every call, so connections are pooled and
    /// the client is never disposed.
    /// </summary>
    private static readonly HttpClient ImageHttpClient = CreateImageHttpClient();

    /// <summary>
    /// Usklađuje lokalne fajlove i product_web_images za jedan artikl.
    /// </summary>
    public async Task UpdateAsync(
        string articleNumber,
        IReadOnlyList<string> imageUrls,
        string targetImagesPath,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        // A blank article number makes the call return at once, with no log entry, no file changes
        // and no database write.
        string normalizedArticleNumber = NormalizeArticleNumber(articleNumber);
        if (string.IsNullOrWhiteSpace(normalizedArticleNumber))
        {
            return;
        }

        // Relative paths are resolved against the process's current directory. A blank path
        // returns early, like a blank article number.
        string targetRootPath = NormalizeTargetRootPath(targetImagesPath);
        if (string.IsNullOrWhiteSpace(targetRootPath))
        {
            return;
        }

        List<ImageTemplateInfo> templates = [];
        // The index advances for every input URL, including ones that fail parsing, so ImageNo
        // keeps list position. For the input [bad, good], the good URL gets ImageNo 2 and the file
        // name suffix _2.
        int imageIndex = 0;
        foreach (string imageUrl in imageUrls)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await waitIfPaused(cancellationToken).ConfigureAwait(false);
            imageIndex++;
            if (!TryBuildTemplate(imageUrl, imageIndex, out ImageTemplateInfo? template))
            {
                continue;
            }

            templates.Add(template!);
        }

        // Some unparseable URLs are skipped silently. Only when none parse does the method log and
        // return, and it then leaves files and metadata untouched without throwing. An empty list
        // passes this check and goes on to clean up and write an empty record set.
        if (imageUrls.Count > 0 && templates.Count == 0)
        {
            string message = $"Image template parsing failed for article {normalizedArticleNumber}.";
            Velrero.Library.WorkersCore.Worker.LogError(message, new InvalidOperationException(message), OperationImageTemplateParsing);
            return;
        }

        // This counts parsed templates, not input URLs.
        runReport.IncrementImageFound(templates.Count);

        // Matching ignores case, so a file on disk that differs from the expected name only in
        // letter case is kept during cleanup.
        HashSet<string> expectedSourceFiles = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> expectedThumbnailFiles = new(StringComparer.OrdinalIgnoreCase);

        foreach (ImageTemplateInfo template in templates)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await waitIfPaused(cancellationToken).ConfigureAwait(false);
            // Both paths share one file name in different size folders. For example,
            // root/290/A1/A1_2.jpg and root/95/A1/A1_2.jpg.
            string sourceFilePath = BuildImagePath(targetRootPath, SourceSize, normalizedArticleNumber, template.ImageNo, template.Extension);
            string thumbnailFilePath = BuildImagePath(targetRootPath, ThumbnailSize, normalizedArticleNumber, template.ImageNo, template.Extension);
            expectedSourceFiles.Add(Path.GetFileName(sourceFilePath));
            expectedThumbnailFiles.Add(Path.GetFileName(thumbnailFilePath));

            await UpdateSingleImageAsync(
                    template,
                    sourceFilePath,
                    thumbnailFilePath,
                    runReport,
                    waitIfPaused,
                    cancellationToken)
                .ConfigureAwait(false);
        }

        cancellationToken.ThrowIfCancellationRequested();
        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        // Cleanup runs after all downloads, so a download exception ends the method before any
        // stale file is cleaned up or metadata is replaced.
        CleanupStaleFiles(targetRootPath, SourceSize, normalizedArticleNumber, expectedSourceFiles);
        CleanupStaleFiles(targetRootPath, ThumbnailSize, normalizedArticleNumber, expectedThumbnailFiles);

        // Records store the template URL with its literal {size} placeholder, not a resolved size
        // URL.
        ProductWebImageRecord[] imageRecords = templates
            .Select(template => new ProductWebImageRecord
            {
                ArticleNumber = normalizedArticleNumber,
                ImageNo = template.ImageNo,
                ImageUrlTemplate = template.TemplateUrl
            })
            .ToArray();

        // The retry wrapper reports failure through the result instead of throwing, so Success has
        // to be checked below.
        Velrero.Data.Database.DB.SingleResult<bool> replaceResult = await Velrero.Library.WorkersCore.Worker
            .ExecuteDatabaseSingleWithRetryAsync(
                ct => ProductWebImageRecord.ReplaceArticle(normalizedArticleNumber, imageRecords, ct),
                OperationImageMetadataUpdate,
                cancellationToken)
            .ConfigureAwait(false);

        // Unlike a parsing failure, a metadata failure throws. Downloads and cleanup that already
        // ran stay on disk.
        if (!replaceResult.Success)
        {
            string error = replaceResult.ErrorMessage ?? "Unknown image metadata update error.";
            throw new WebSyncOperationException(
                OperationImageMetadataUpdate,
                $"Failed to update product_web_images for {normalizedArticleNumber}. Error={error}",
                new InvalidOperationException(error));
        }
    }

    /// <summary>
    /// The thumbnail acts as the change signal for the pair. The source is fetched only when the
    /// thumbnail was rewritten or the source file is absent. A remote source that changed while its
    /// thumbnail kept the same length stays as it is.
    /// </summary>
    private static async Task UpdateSingleImageAsync(
        ImageTemplateInfo template,
        string sourceFilePath,
        string thumbnailFilePath,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        bool thumbnailChanged = await EnsureImageFileAsync(
                template.ThumbnailUrl,
                thumbnailFilePath,
                runReport,
                waitIfPaused,
                cancellationToken)
            .ConfigureAwait(false);

        // Ako source fali, uvijek se preuzima bez obzira na promjenu thumbnail fajla.
        if (thumbnailChanged || !File.Exists(sourceFilePath))
        {
            await waitIfPaused(cancellationToken).ConfigureAwait(false);
            try
            {
                await EnsureImageFileAsync(
                        template.SourceUrl,
                        sourceFilePath,
                        runReport,
                        waitIfPaused,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // Without its thumbnail the pair counts as changed, so the next run checks the
                // source again instead of keeping a stale or cut-off one.
                File.Delete(thumbnailFilePath);
                throw;
            }
        }
    }

    /// <summary>
    /// Poređi lokalni content-length sa remote headerom.
    /// Ako se razlikuje, preuzima novu verziju i prepisuje lokalni fajl.
    /// </summary>
    private static async Task<bool> EnsureImageFileAsync(
        string imageUrl,
        string destinationFilePath,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        // The return value is true whenever a download was written and false only when an existing
        // file matched the remote length.
        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        if (File.Exists(destinationFilePath))
        {
            long localLength = new FileInfo(destinationFilePath).Length;
            long? remoteLength = await GetRemoteContentLengthAsync(imageUrl, waitIfPaused, cancellationToken).ConfigureAwait(false);
            // A missing or zero Content-Length counts as a mismatch and forces a download. For
            // example, a 1200-byte local file with a 1200 header is kept, while the same file with
            // no header is fetched again.
            if (remoteLength.HasValue && remoteLength.Value > 0 && localLength == remoteLength.Value)
            {
                return false;
            }
        }

        await DownloadImageAsync(imageUrl, destinationFilePath, runReport, waitIfPaused, cancellationToken).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// A full GET is sent but only its headers are awaited. Disposing the response drops the unread
    /// body, so a changed file costs a second GET in DownloadImageAsync.
    /// </summary>
    private static async Task<long?> GetRemoteContentLengthAsync(
        string imageUrl,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        try
        {
            await waitIfPaused(cancellationToken).ConfigureAwait(false);
            using HttpRequestMessage request = CreateGetRequest(imageUrl);
            using HttpResponseMessage response = await ImageHttpClient
                .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A non-success status throws here and is wrapped as an ImageHeadersRead failure
            // below.
            response.EnsureSuccessStatusCode();

            return response.Content.Headers.ContentLength;
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new WebSyncOperationException(
                OperationImageHeadersRead,
                $"Image headers read failed for {imageUrl}.",
                exception);
        }
    }

    private static async Task DownloadImageAsync(
        string imageUrl,
        string destinationFilePath,
        WebSyncRunReport runReport,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        try
        {
            await waitIfPaused(cancellationToken).ConfigureAwait(false);
            byte[] bytes = await DownloadImageBytesAsync(imageUrl, waitIfPaused, cancellationToken).ConfigureAwait(false);
            await SaveImageAsync(destinationFilePath, bytes, cancellationToken).ConfigureAwait(false);

            // Both counters rise only after the file is saved, once per file. A pair where both
            // files are fetched adds two to each.
            runReport.IncrementImageDownloaded();
            runReport.IncrementImageUpdated();
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            throw new WebSyncOperationException(
                OperationImageDownload,
                $"Image download failed for {imageUrl}.",
                exception);
        }
    }

    /// <summary>
    /// The whole response body is buffered in memory before anything is written to disk.
    /// </summary>
    private static async Task<byte[]> DownloadImageBytesAsync(
        string imageUrl,
        Func<CancellationToken, ValueTask> waitIfPaused,
        CancellationToken cancellationToken)
    {
        await waitIfPaused(cancellationToken).ConfigureAwait(false);
        using HttpRequestMessage request = CreateGetRequest(imageUrl);
        using HttpResponseMessage response = await ImageHttpClient
            .SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
            .ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        return await response.Content
            .ReadAsByteArrayAsync(cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The article's size folder is created on first write. WriteAllBytesAsync replaces any
    /// existing file at that path.
    /// </summary>
    private static async Task SaveImageAsync(string destinationFilePath, byte[] bytes, CancellationToken cancellationToken)
    {
        string? directoryPath = Path.GetDirectoryName(destinationFilePath);
        if (!string.IsNullOrWhiteSpace(directoryPath))
        {
            Directory.CreateDirectory(directoryPath);
        }

        await File.WriteAllBytesAsync(destinationFilePath, bytes, cancellationToken).ConfigureAwait(false);
    }

    private static HttpClient CreateImageHttpClient()
    {
        // With RequestVersionExact, a server that cannot speak HTTP/2 makes the request fail
        // instead of downgrading.
        return new HttpClient
        {
            DefaultRequestVersion = HttpVersion.Version20,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
    }

    /// <summary>
    /// Each request repeats the client's version settings explicitly.
    /// </summary>
    private static HttpRequestMessage CreateGetRequest(string imageUrl)
    {
        return new HttpRequestMessage(HttpMethod.Get, imageUrl)
        {
            Version = HttpVersion.Version20,
            VersionPolicy = HttpVersionPolicy.RequestVersionExact
        };
    }

    /// <summary>
    /// Only top-level files in the article folder are examined, and subfolders are never touched.
    /// Delete failures are swallowed, so a locked file just stays until a later run.
    /// </summary>
    private static void CleanupStaleFiles(string targetRootPath, int size, string articleNumber, HashSet<string> expectedFileNames)
    {
        string articleDirPath = Path.Combine(targetRootPath, size.ToString(), articleNumber);
        if (!Directory.Exists(articleDirPath))
        {
            return;
        }

        foreach (string existingFilePath in Directory.GetFiles(articleDirPath))
        {
            string fileName = Path.GetFileName(existingFilePath);
            if (expectedFileNames.Contains(fileName))
            {
                continue;
            }

            try
            {
                File.Delete(existingFilePath);
            }
            catch
            {
                // Cleanup je best-effort i ne rusi cijeli run.
            }
        }

        // The folder is removed only when no image is expected and nothing is left in it. A folder
        // that still holds files or subfolders stays.
        if (expectedFileNames.Count == 0 && !Directory.EnumerateFileSystemEntries(articleDirPath).Any())
        {
            try
            {
                Directory.Delete(articleDirPath);
            }
            catch
            {
                // Cleanup je best-effort i ne rusi cijeli run.
            }
        }
    }

    /// <summary>
    /// The extension already carries its dot from Path.GetExtension. For example, article A1, image
    /// 2 and .png give A1_2.png.
    /// </summary>
    private static string BuildImagePath(
        string targetRootPath,
        int size,
        string articleNumber,
        int imageNo,
        string extension)
    {
        string fileName = $"{articleNumber}_{imageNo}{extension}";
        return Path.Combine(targetRootPath, size.ToString(), articleNumber, fileName);
    }

    /// <summary>
    /// GetFullPath can throw on malformed paths, in which case the trimmed text is used as is.
    /// </summary>
    private static string NormalizeTargetRootPath(string targetImagesPath)
    {
        if (string.IsNullOrWhiteSpace(targetImagesPath))
        {
            return string.Empty;
        }

        string trimmed = targetImagesPath.Trim();
        try
        {
            return Path.GetFullPath(trimmed);
        }
        catch
        {
            return trimmed;
        }
    }

    private static string NormalizeArticleNumber(string articleNumber)
    {
        return string.IsNullOrWhiteSpace(articleNumber) ? string.Empty : articleNumber.Trim();
    }

    private static bool TryBuildTemplate(
        string imageUrl,
        int imageNo,
        out ImageTemplateInfo? templateInfo)
    {
        templateInfo = null;
        // Only absolute URLs qualify, and a relative one is skipped and counted as unparseable.
        if (!Uri.TryCreate(imageUrl, UriKind.Absolute, out Uri? uri))
        {
            return false;
        }

        // Because only the path is read, any query string or fragment is dropped. Segments past
        // the fifth are ignored, and AbsolutePath keeps percent-escapes as they were.
        string[] segments = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        // Očekivani format je /pub/cdn/{catalogId}/{size}/{fileName}
        if (segments.Length < 5)
        {
            return false;
        }

        if (!string.Equals(segments[0], "pub", StringComparison.OrdinalIgnoreCase)
            || !string.Equals(segments[1], "cdn", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // The incoming size segment is discarded, so a URL at any size yields the same template.
        string catalogId = segments[2];
        string sizePart = segments[3];
        string fileNamePart = segments[4];
        if (string.IsNullOrWhiteSpace(catalogId) || string.IsNullOrWhiteSpace(sizePart) || string.IsNullOrWhiteSpace(fileNamePart))
        {
            return false;
        }

        // The .jpg default affects only the local file name. The URLs keep the file segment
        // exactly as received.
        string extension = Path.GetExtension(fileNamePart);
        if (string.IsNullOrWhiteSpace(extension))
        {
            extension = ".jpg";
        }

        const string relativeTemplatePath = "/pub/cdn/{0}/{{size}}/{1}";
        string sizePlaceholderPath = string.Format(relativeTemplatePath, catalogId, fileNamePart);
        string templateUrl = $"{uri.Scheme}://{uri.Authority}{sizePlaceholderPath}";
        string sourceUrl = templateUrl.Replace("{size}", SourceSize.ToString(), StringComparison.Ordinal);
        string thumbnailUrl = templateUrl.Replace("{size}", ThumbnailSize.ToString(), StringComparison.Ordinal);

        templateInfo = new ImageTemplateInfo
        {
            ImageNo = imageNo,
            TemplateUrl = templateUrl,
            SourceUrl = sourceUrl,
            ThumbnailUrl = thumbnailUrl,
            Extension = extension
        };

        return true;
    }

    /// <summary>
    /// This class holds one parsed URL with its precomputed size variants, so later steps never
    /// parse the URL again.
    /// </summary>
    private sealed class ImageTemplateInfo
    {
        public int ImageNo { get; init; }

        public string TemplateUrl { get; init; } = string.Empty;

        public string SourceUrl { get; init; } = string.Empty;

        public string ThumbnailUrl { get; init; } = string.Empty;

        public string Extension { get; init; } = ".jpg";
    }
}

/// <summary>
/// Standardizovana greška za operative dijelove WebSync workera.
/// </summary>
internal sealed class WebSyncOperationException : Exception
{
    public WebSyncOperationException(string operation, string message, Exception innerException)
        : base(message, innerException)
    {
        // A blank operation name becomes UnknownOperation, so Operation is never empty.
        Operation = string.IsNullOrWhiteSpace(operation) ? "UnknownOperation" : operation.Trim();
    }

    public string Operation { get; }
}
