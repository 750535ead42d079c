using Dapper;
using Velrero.Data.Database;

namespace Velrero.Data.Records;

/// <summary>
/// Represents one web image of a product, stored with its URL template.
/// </summary>
public sealed class ProductWebImageRecord
{
    /// <summary>
    /// Replaces every stored image of one article with the given ones.
    /// </summary>
    public static async Task<DB.SingleResult<bool>> ReplaceArticle(
        string articleNumber,
        IReadOnlyCollection<ProductWebImageRecord> images,
        CancellationToken ct = default)
    {
        // A null collection throws, while a blank article number comes back as a failed result
        // with no database call.
        if (images is null)
        {
            throw new ArgumentNullException(nameof(images));
        }

        if (string.IsNullOrWhiteSpace(articleNumber))
        {
            return new DB.SingleResult<bool>
            {
                Success = false,
                Item = false,
                ErrorMessage = "ArticleNumber cannot be empty."
            };
        }

        // The trimmed number keys both the delete and every insert, so " T-1 " and "T-1" replace
        // the same rows.
        var normalizedArticleNumber = articleNumber.Trim();

        try
        {
            using var connection = DB.Open();
            using var transaction = connection.BeginTransaction();

            const string deleteSql = """
                DELETE FROM velrero.product_web_images
                WHERE artnr = @artnr;
                """;

            await connection.ExecuteAsync(new CommandDefinition(deleteSql, new
            {
                artnr = normalizedArticleNumber
            }, transaction, cancellationToken: ct)).ConfigureAwait(false);

            // With an empty collection only the delete runs, so the article is left with no
            // images.
            if (images.Count > 0)
            {
                // Every row is stored under the article being replaced.
                var rows = images.Select(image => new
                {
                    Artnr = normalizedArticleNumber,
                    image.ImageNo,
                    image.ImageUrlTemplate
                }).ToArray();

                const string insertSql = """
                    INSERT INTO velrero.product_web_images
                    (
                        artnr,
                        image_no,
                        image_url_template
                    )
                    VALUES
                    (
                        @Artnr,
                        @ImageNo,
                        @ImageUrlTemplate
                    );
                    """;

                // Dapper runs the insert once for each element of the array, all inside the same
                // transaction.
                await connection.ExecuteAsync(new CommandDefinition(insertSql, rows, transaction, cancellationToken: ct))
                    .ConfigureAwait(false);
            }

            // Without a commit, disposing the transaction discards the delete as well.
            transaction.Commit();

            return new DB.SingleResult<bool>
            {
                Success = true,
                Item = true
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation reaches the caller; the transaction is disposed uncommitted, so the
            // delete is undone.
            throw;
        }
        catch (Exception ex)
        {
            // Any other failure, such as a duplicate image number, returns a failed result after
            // the transaction rolls back, leaving the earlier rows in place.
            return new DB.SingleResult<bool>
            {
                Success = false,
                Item = false,
                ErrorMessage = ex.Message,
                ErrorType = ex.GetType().FullName,
                ErrorStackTrace = ex.StackTrace,
                ErrorData = DictionaryValueRecord.BuildErrorData(ex)
            };
        }
    }

    /// <summary>
    /// ReplaceArticle ignores this property and stores every row under its articleNumber argument.
    /// </summary>
    public string ArticleNumber { get; set; } = string.Empty;
    public int ImageNo { get; set; }
    public string ImageUrlTemplate { get; set; } = string.Empty;
}
