/*
 * Reads and writes the web-shop columns of one velrero.products row through the DB helper, keyed
 * by artnr, and runs bulk jobs over every row of that table. An instance carries one row: Get
 * fills it, and Update or Upsert send its values through BuildParameters, which trims text and
 * turns blank text into empty strings. ClearOlderThan blanks rows whose web_info_updated_at is
 * before a cutoff. GetStaleCandidates and GetUpdatedCandidates split rows that have a URL at the
 * same cutoff. UpdateCategoryCollectionFlags resets the three collection flags of all rows from
 * lists of article numbers.
 */
using System.Data;
using Dapper;
using Velrero.Data.Database;

namespace Velrero.Data.Records;

/// <summary>
/// Holds one product row as plain properties. The text properties start as empty strings, so a
/// fresh instance written by Update or Upsert stores empty text rather than NULL in those columns.
/// </summary>
public sealed class ProductWebInfoRecord
{
    public string Artnr { get; set; } = string.Empty;

    public string Url { get; set; } = string.Empty;

    public string Title { get; set; } = string.Empty;

    public string Keywords { get; set; } = string.Empty;

    public string Notification { get; set; } = string.Empty;

    public string PromoText { get; set; } = string.Empty;

    public string StockMessage { get; set; } = string.Empty;

    public string Category { get; set; } = string.Empty;

    public string RootCategory { get; set; } = string.Empty;

    public string LastCategory { get; set; } = string.Empty;

    public string Description { get; set; } = string.Empty;

    public string Material { get; set; } = string.Empty;

    public string Color { get; set; } = string.Empty;

    public string Series { get; set; } = string.Empty;

    /// <summary>
    /// Null is written as NULL, and ClearOlderThan also sets it back to NULL.
    /// </summary>
    public int? MinimumOrderQuantity { get; set; }

    public bool OnlineOnly { get; set; }

    public bool CanOrder { get; set; }

    /// <summary>
    /// Null appears for rows without a URL, since UpdateCategoryCollectionFlags writes NULL there
    /// and true or false everywhere else; IsNieuw and IsActies follow the same rule.
    /// </summary>
    public bool? IsTrending { get; set; }

    public bool? IsNieuw { get; set; }

    public bool? IsActies { get; set; }

    /// <summary>
    /// BK is computed from the Notification with leading white space dropped, as writes store the
    /// trimmed text, so " Thuisbezorgd voor" gives true. BK has no setter, so the bk column that Get
    /// reads is not kept; the value is always derived again from Notification.
    /// </summary>
    public bool BK => Notification.TrimStart().StartsWith("Thuisbezorgd voor", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Always the opposite of BK, and like BK it is sent to the dpd column on every write.
    /// </summary>
    public bool DPD => !BK;

    /// <summary>
    /// Set by the database to now() on each Update or Upsert; the value held here is never sent,
    /// only read back by Get.
    /// </summary>
    public DateTime? WebInfoUpdatedAt { get; set; }

    /// <summary>
    /// Looks up one row by article number. The key is trimmed first, and a null or blank key
    /// becomes an empty string, so the query still runs and matches only a row whose artnr is
    /// empty. LIMIT 1 caps the result at one row.
    /// </summary>
    public static Task<DB.SingleResult<ProductWebInfoRecord>> Get(string artnr, CancellationToken ct = default)
    {
        const string sql = """
                           SELECT
                               artnr,
                               url,
                               title,
                               keywords,
                               notification,
                               promo_text,
                               stock_message,
                               category,
                               root_category,
                               last_category,
                               description,
                               material,
                               color,
                               series,
                               minimum_order_quantity,
                               online_only,
                               can_order,
                               is_trending,
                               is_nieuw,
                               is_acties,
                               web_info_updated_at,
                               bk,
                               dpd
                           FROM velrero.products
                           WHERE artnr = @artnr
                           LIMIT 1;
                           """;

        var parameters = new
        {
            artnr = Normalize(artnr) ?? string.Empty
        };

        return DB.QuerySingleAsync<ProductWebInfoRecord>(sql, parameters, ct: ct);
    }

    /// <summary>
    /// Overwrites the web columns of the row whose artnr equals the trimmed Artnr. RETURNING TRUE
    /// gives a row only when such a row exists; with no match the statement changes nothing and
    /// returns no row, because this method never inserts.
    /// </summary>
    public async Task<DB.SingleResult<bool>> Update(CancellationToken ct = default)
    {
        // artnr is only in the WHERE clause, so the key itself is never changed;
        // web_info_updated_at comes from the database clock, not from the instance.
        const string sql = """
                           UPDATE velrero.products
                           SET
                               url = @Url,
                               title = @Title,
                               category = @Category,
                               root_category = @RootCategory,
                               last_category = @LastCategory,
                               keywords = @Keywords,
                               description = @Description,
                               material = @Material,
                               color = @Color,
                               series = @Series,
                               minimum_order_quantity = @MinimumOrderQuantity,
                               online_only = @OnlineOnly,
                               can_order = @CanOrder,
                               is_trending = @IsTrending,
                               is_nieuw = @IsNieuw,
                               is_acties = @IsActies,
                               notification = @Notification,
                               promo_text = @PromoText,
                               bk = @BK,
                               dpd = @DPD,
                               stock_message = @StockMessage,
                               web_info_updated_at = now()
                           WHERE artnr = @Artnr
                           RETURNING TRUE;
                           """;

        var parameters = BuildParameters();
        return await DB.QuerySingleAsync<bool>(sql, parameters, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Blanks the web fields of every row last written before the cutoff and returns how many rows
    /// it touched. artnr is left as it is.
    /// </summary>
    public static async Task<DB.SingleResult<int>> ClearOlderThan(DateTime updatedOlderThan, CancellationToken ct = default)
    {
        // The CTE emits one row per updated product and the outer SELECT counts them, so three
        // matching rows give 3. Rows with a NULL timestamp never match, because NULL < cutoff is
        // not true, and this statement sets the timestamp to NULL, so a second run with the same
        // cutoff counts those rows no more.
        const string sql = """
                           WITH updated AS (
                               UPDATE velrero.products
                               SET
                                   url = '',
                                   title = '',
                                   category = '',
                                   root_category = '',
                                   last_category = '',
                                   keywords = '',
                                   description = '',
                                   material = '',
                                   color = '',
                                   series = '',
                                   minimum_order_quantity = NULL,
                                   online_only = FALSE,
                                   can_order = FALSE,
                                   is_trending = NULL,
                                   is_nieuw = NULL,
                                   is_acties = NULL,
                                   notification = '',
                                   promo_text = '',
                                   stock_message = '',
                                   dpd = NULL,
                                   bk = NULL,
                                   web_info_updated_at = NULL
                               WHERE web_info_updated_at < @UpdatedOlderThan
                               RETURNING 1
                           )
                           SELECT COUNT(*)::int
                           FROM updated;
                           """;

        var parameters = new
        {
            UpdatedOlderThan = updatedOlderThan
        };

        return await DB.QuerySingleAsync<int>(sql, parameters, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Inserts the row, or updates it when a row with the same artnr exists; ON CONFLICT (artnr)
    /// needs a unique constraint or index on artnr.
    /// </summary>
    public async Task<DB.SingleResult<bool>> Upsert(CancellationToken ct = default)
    {
        // EXCLUDED holds the values offered for insert, so on conflict every web column takes this
        // instance's value and the timestamp is renewed. RETURNING TRUE gives a row in both the
        // insert and the update case.
        const string sql = """
                           INSERT INTO velrero.products
                           (
                               artnr,
                               url,
                               title,
                               category,
                               root_category,
                               last_category,
                               keywords,
                               description,
                               material,
                               color,
                               series,
                               minimum_order_quantity,
                               online_only,
                               can_order,
                               is_trending,
                               is_nieuw,
                               is_acties,
                               notification,
                               promo_text,
                               bk,
                               dpd,
                               stock_message,
                               web_info_updated_at
                           )
                           VALUES
                           (
                               @Artnr,
                               @Url,
                               @Title,
                               @Category,
                               @RootCategory,
                               @LastCategory,
                               @Keywords,
                               @Description,
                               @Material,
                               @Color,
                               @Series,
                               @MinimumOrderQuantity,
                               @OnlineOnly,
                               @CanOrder,
                               @IsTrending,
                               @IsNieuw,
                               @IsActies,
                               @Notification,
                               @PromoText,
                               @BK,
                               @DPD,
                               @StockMessage,
                               now()
                           )
                           ON CONFLICT (artnr) DO UPDATE
                           SET
                               url = EXCLUDED.url,
                               title = EXCLUDED.title,
                               category = EXCLUDED.category,
                               root_category = EXCLUDED.root_category,
                               last_category = EXCLUDED.last_category,
                               keywords = EXCLUDED.keywords,
                               description = EXCLUDED.description,
                               material = EXCLUDED.material,
                               color = EXCLUDED.color,
                               series = EXCLUDED.series,
                               minimum_order_quantity = EXCLUDED.minimum_order_quantity,
                               online_only = EXCLUDED.online_only,
                               can_order = EXCLUDED.can_order,
                               is_trending = EXCLUDED.is_trending,
                               is_nieuw = EXCLUDED.is_nieuw,
                               is_acties = EXCLUDED.is_acties,
                               notification = EXCLUDED.notification,
                               promo_text = EXCLUDED.promo_text,
                               bk = EXCLUDED.bk,
                               dpd = EXCLUDED.dpd,
                               stock_message = EXCLUDED.stock_message,
                               web_info_updated_at = now()
                           RETURNING TRUE;
                           """;

        var parameters = BuildParameters();
        return await DB.QuerySingleAsync<bool>(sql, parameters, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Lists rows written before the cutoff that still have a non-empty URL. Oldest come first, and
    /// artnr breaks ties, so the order is the same on every call over the same data.
    /// </summary>
    public static Task<DB.Result<StaleWebInfoCandidateRecord>> GetStaleCandidates(DateTime updatedOlderThan, CancellationToken ct = default)
    {
        // Rows with a NULL timestamp are left out, as are rows whose URL is NULL or empty, as
        // COALESCE maps NULL to an empty string.
        const string sql = """
                           SELECT
                               artnr,
                               url,
                               web_info_updated_at
                           FROM velrero.products
                           WHERE web_info_updated_at < @UpdatedOlderThan
                             AND COALESCE(url, '') <> ''
                           ORDER BY web_info_updated_at ASC, artnr ASC;
                           """;

        var parameters = new
        {
            UpdatedOlderThan = updatedOlderThan
        };

        return DB.QueryListAsync<StaleWebInfoCandidateRecord>(sql, parameters, ct: ct);
    }

    /// <summary>
    /// Counterpart of GetStaleCandidates using &gt;= instead of &lt;. Called with the same cutoff,
    /// the two lists never share a row, and together they cover every row that has both a URL and a
    /// timestamp.
    /// </summary>
    public static Task<DB.Result<UpdatedWebInfoCandidateRecord>> GetUpdatedCandidates(DateTime updatedAtOrAfter, CancellationToken ct = default)
    {
        const string sql = """
                           SELECT
                               artnr,
                               url,
                               web_info_updated_at
                           FROM velrero.products
                           WHERE web_info_updated_at >= @UpdatedAtOrAfter
                             AND COALESCE(url, '') <> ''
                           ORDER BY web_info_updated_at ASC, artnr ASC;
                           """;

        var parameters = new
        {
            UpdatedAtOrAfter = updatedAtOrAfter
        };

        return DB.QueryListAsync<UpdatedWebInfoCandidateRecord>(sql, parameters, ct: ct);
    }

    /// <summary>
    /// Rewrites is_trending, is_nieuw and is_acties for every row of the table from three lists of
    /// article numbers and returns the number of rows updated, which is the row count of the table
    /// since the UPDATE has no WHERE clause.
    /// </summary>
    public static async Task<DB.SingleResult<int>> UpdateCategoryCollectionFlags(
        IReadOnlyCollection<string> trendingArticleNumbers,
        IReadOnlyCollection<string> nieuwArticleNumbers,
        IReadOnlyCollection<string> actiesArticleNumbers,
        CancellationToken ct = default)
    {
        // A null list throws at once, before any SQL runs; an empty list is accepted and sets that
        // flag to false on every row that has a URL.
        ArgumentNullException.ThrowIfNull(trendingArticleNumbers);
        ArgumentNullException.ThrowIfNull(nieuwArticleNumbers);
        ArgumentNullException.ThrowIfNull(actiesArticleNumbers);

        // Each list is cleaned before it is sent, so the same cleaning applies to all three flags.
        var trending = NormalizeDistinctArticleNumbers(trendingArticleNumbers);
        var nieuw = NormalizeDistinctArticleNumbers(nieuwArticleNumbers);
        var acties = NormalizeDistinctArticleNumbers(actiesArticleNumbers);

        // A row with no URL gets NULL for all three flags whatever the lists hold; any other row
        // gets true when its artnr is in the list and false when it is not. For example, with
        // Trending = {"A1"}, row A1 with a URL gets true, row B2 with a URL gets false, and row C3
        // without a URL gets NULL.
        const string sql = """
                           WITH updated AS (
                               UPDATE velrero.products
                               SET
                                   is_trending = CASE
                                       WHEN COALESCE(url, '') = '' THEN NULL
                                       ELSE artnr = ANY(@Trending)
                                   END,
                                   is_nieuw = CASE
                                       WHEN COALESCE(url, '') = '' THEN NULL
                                       ELSE artnr = ANY(@Nieuw)
                                   END,
                                   is_acties = CASE
                                       WHEN COALESCE(url, '') = '' THEN NULL
                                       ELSE artnr = ANY(@Acties)
                                   END
                               RETURNING 1
                           )
                           SELECT COUNT(*)::int
                           FROM updated;
                           """;

        var parameters = new
        {
            Trending = trending,
            Nieuw = nieuw,
            Acties = acties
        };

        return await DB.QuerySingleAsync<int>(sql, parameters, ct: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Builds the one parameter set that Update and Upsert share, so the same value reaches both
    /// statements. Text is trimmed and blank text becomes an empty string: "  Rood " is sent as
    /// "Rood", "   " as "". Numbers and flags go as they are, and BK and DPD are read here from the
    /// current Notification.
    /// </summary>
    private object BuildParameters()
    {
        return new
        {
            Artnr = Normalize(Artnr) ?? string.Empty,
            Url = Normalize(Url) ?? string.Empty,
            Title = Normalize(Title) ?? string.Empty,
            Category = Normalize(Category) ?? string.Empty,
            RootCategory = Normalize(RootCategory) ?? string.Empty,
            LastCategory = Normalize(LastCategory) ?? string.Empty,
            Keywords = Normalize(Keywords) ?? string.Empty,
            Description = Normalize(Description) ?? string.Empty,
            Material = Normalize(Material) ?? string.Empty,
            Color = Normalize(Color) ?? string.Empty,
            Series = Normalize(Series) ?? string.Empty,
            MinimumOrderQuantity,
            OnlineOnly,
            CanOrder,
            IsTrending,
            IsNieuw,
            IsActies,
            Notification = Normalize(Notification) ?? string.Empty,
            PromoText = Normalize(PromoText) ?? string.Empty,
            StockMessage = Normalize(StockMessage) ?? string.Empty,
            BK,
            DPD
        };
    }

    /// <summary>
    /// Drops null and blank entries, trims the rest and removes duplicates without regard to case,
    /// keeping the first spelling met. Given " A1", "a1" and "", only "A1" remains.
    /// </summary>
    private static string[] NormalizeDistinctArticleNumbers(IReadOnlyCollection<string> articleNumbers)
    {
        return articleNumbers
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
    }

    /// <summary>
    /// Returns null for null, empty or whitespace-only text and the trimmed text otherwise. Every
    /// caller here follows it with ?? string.Empty, so no NULL text reaches the database.
    /// </summary>
    private static string? Normalize(string? value)
    {
        return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }

    /// <summary>
    /// Filled from the artnr, url and web_info_updated_at columns that GetStaleCandidates selects.
    /// </summary>
    public sealed class StaleWebInfoCandidateRecord
    {
        public string Artnr { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public DateTime? WebInfoUpdatedAt { get; set; }
    }

    /// <summary>
    /// Same three columns as StaleWebInfoCandidateRecord, filled by GetUpdatedCandidates.
    /// </summary>
    public sealed class UpdatedWebInfoCandidateRecord
    {
        public string Artnr { get; set; } = string.Empty;

        public string Url { get; set; } = string.Empty;

        public DateTime? WebInfoUpdatedAt { get; set; }
    }
}
