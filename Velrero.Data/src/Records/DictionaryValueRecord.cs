/*
 * Reads and rewrites the configured allowed values for table/column pairs in
 * velrero.dictionary_values, with instances of the class serving as the query row shape.
 * GetValuesMap loads every row for a table and folds them into a case-insensitive map from
 * lowercased column name to a trimmed, deduplicated, sorted value array. ReplaceColumnValues opens
 * its own connection and, in one transaction, deletes a column's rows and inserts the new set.
 * Both methods trim names and match them case-insensitively in SQL. Empty names and failures they
 * detect or catch come back as a SingleResult with Success false, with BuildErrorData turning
 * exception Data into text for that result.
 */
using System.Data;
using System.Text;
using Dapper;
using Velrero.Data.Database;

namespace Velrero.Data.Records;

/// <summary>
/// Represents one configured distinct value for a supported table/column pair.
/// </summary>
public sealed class DictionaryValueRecord
{
    /// <summary>
    /// Loads configured dictionary values grouped by column name.
    /// </summary>
    public static async Task<DB.SingleResult<Dictionary<string, string[]>>> GetValuesMap(
        string tableName,
        CancellationToken ct = default)
    {
        // A blank name fails before any query runs.
        if (string.IsNullOrWhiteSpace(tableName))
        {
            return new DB.SingleResult<Dictionary<string, string[]>>
            {
                Success = false,
                Item = null,
                ErrorMessage = "TableName cannot be empty."
            };
        }

        var normalizedTableName = tableName.Trim();
        const string sql = """
            SELECT
                table_name,
                column_name,
                value
            FROM velrero.dictionary_values
            WHERE lower(table_name) = lower(@tableName)
            ORDER BY column_name ASC,
                     value ASC;
            """;

        var queryResult = await DB.QueryListAsync<DictionaryValueRecord>(sql, new
        {
            tableName = normalizedTableName
        }, ct: ct).ConfigureAwait(false);

        if (!queryResult.Success)
        {
            return new DB.SingleResult<Dictionary<string, string[]>>
            {
                Success = false,
                Item = null,
                ErrorMessage = queryResult.ErrorMessage,
                ErrorType = queryResult.ErrorType,
                ErrorStackTrace = queryResult.ErrorStackTrace,
                ErrorData = queryResult.ErrorData
            };
        }

        // Rows with a blank column name are dropped, and blank values are removed, so a column can
        // map to an empty array. For example, rows ("Status","Open"), ("status"," open "),
        // ("STATUS","Closed") give key "status" mapped to ["Closed","Open"]: the first trimmed
        // casing of a duplicate is kept. The in-memory ordering is what callers get, whatever
        // order the SQL returned after trimming.
        var valueMap = queryResult.Items
            .Where(row => !string.IsNullOrWhiteSpace(row.ColumnName))
            .GroupBy(
                row => row.ColumnName.Trim().ToLowerInvariant(),
                StringComparer.OrdinalIgnoreCase)
            .ToDictionary(
                group => group.Key,
                group => group
                    .Select(row => row.Value?.Trim())
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value!)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                    .ToArray(),
                StringComparer.OrdinalIgnoreCase);

        return new DB.SingleResult<Dictionary<string, string[]>>
        {
            Success = true,
            Item = valueMap
        };
    }

    /// <summary>
    /// Replaces all configured values for one supported table/column pair.
    /// </summary>
    public static async Task<DB.SingleResult<int>> ReplaceColumnValues(
        string tableName,
        string columnName,
        IReadOnlyCollection<string> values,
        CancellationToken ct = default)
    {
        // A null collection throws, unlike blank names, which return a failure result.
        if (values is null)
        {
            throw new ArgumentNullException(nameof(values));
        }

        if (string.IsNullOrWhiteSpace(tableName))
        {
            return new DB.SingleResult<int>
            {
                Success = false,
                Item = 0,
                ErrorMessage = "TableName cannot be empty."
            };
        }

        if (string.IsNullOrWhiteSpace(columnName))
        {
            return new DB.SingleResult<int>
            {
                Success = false,
                Item = 0,
                ErrorMessage = "ColumnName cannot be empty."
            };
        }

        var normalizedTableName = tableName.Trim();
        var normalizedColumnName = columnName.Trim();
        // Blanks are dropped and the first-seen casing of each duplicate is kept. For example,
        // ["A", " a ", "", "b"] becomes ["A", "b"], and the method reports 2.
        var normalizedValues = values
            .Where(value => !string.IsNullOrWhiteSpace(value))
            .Select(value => value.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();

        try
        {
            // Each using disposes the transaction before the connection. If an exception skips
            // Commit, disposing the uncommitted transaction rolls back, so the delete never takes
            // effect without the inserts.
            using var connection = DB.Open();
            using var transaction = connection.BeginTransaction();

            const string deleteSql = """
                DELETE FROM velrero.dictionary_values
                WHERE lower(table_name) = lower(@tableName)
                  AND lower(column_name) = lower(@columnName);
                """;

            // Case-insensitive matching removes existing rows for the pair even when they were
            // stored with different casing than the new names.
            await connection.ExecuteAsync(new CommandDefinition(deleteSql, new
            {
                tableName = normalizedTableName,
                columnName = normalizedColumnName
            }, transaction, cancellationToken: ct)).ConfigureAwait(false);

            // An empty list leaves just the delete, which clears the column and reports 0.
            if (normalizedValues.Length > 0)
            {
                var rows = normalizedValues.Select(value => new
                {
                    TableName = normalizedTableName,
                    ColumnName = normalizedColumnName,
                    Value = value
                }).ToArray();

                const string insertSql = """
                    INSERT INTO velrero.dictionary_values
                    (
                        table_name,
                        column_name,
                        value
                    )
                    VALUES
                    (
                        @TableName,
                        @ColumnName,
                        @Value
                    );
                    """;

                // Dapper runs the insert once for each element of the rows array, all inside the
                // same transaction.
                await connection.ExecuteAsync(new CommandDefinition(insertSql, rows, transaction, cancellationToken: ct))
                    .ConfigureAwait(false);
            }

            transaction.Commit();

            return new DB.SingleResult<int>
            {
                Success = true,
                Item = normalizedValues.Length
            };
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers see it as cancellation rather than as a failure
            // result, and the transaction is rolled back on disposal.
            throw;
        }
        catch (Exception ex)
        {
            // Any other exception becomes a failure result, including the exception type, stack
            // trace and flattened Data.
            return new DB.SingleResult<int>
            {
                Success = false,
                Item = 0,
                ErrorMessage = ex.Message,
                ErrorType = ex.GetType().FullName,
                ErrorStackTrace = ex.StackTrace,
                ErrorData = BuildErrorData(ex)
            };
        }
    }

    /// <summary>
    /// Builds structured exception data.
    /// </summary>
    internal static string? BuildErrorData(Exception exception)
    {
        // Returning null leaves ErrorData unset when the exception carries no extra data.
        if (exception.Data == null || exception.Data.Count == 0)
        {
            return null;
        }

        var sb = new StringBuilder();

        foreach (System.Collections.DictionaryEntry entry in exception.Data)
        {
            // Each Data entry becomes one "key: value" line.
            sb.AppendLine($"{entry.Key}: {entry.Value}");
        }

        return sb.ToString();
    }

    /// <summary>
    /// These properties receive query rows in GetValuesMap and are otherwise unused by these
    /// methods.
    /// </summary>
    public string TableName { get; set; } = string.Empty;
    public string ColumnName { get; set; } = string.Empty;
    public string Value { get; set; } = string.Empty;
}
