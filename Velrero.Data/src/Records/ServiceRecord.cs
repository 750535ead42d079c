/*
 * Reads Windows-style service details from database functions in the velrero schema and calls the
 * control functions that start, continue, pause or stop a service by name. The three readers all
 * select the same seventeen columns: Get filters services_get() by exact name, GetByServiceName
 * passes a trimmed name to get_service_by_name, and GetAll adds optional caller-supplied filter
 * text, a fixed sort and a limit. The four control wrappers route through ExecuteServiceAction,
 * which runs the chosen function and turns its success and output row into a
 * DB.SingleResult<bool>. No state is shared between calls apart from the constant column list.
 */
using System.Text;
using Dapper;
using Velrero.Data.Database;

namespace Velrero.Data.Records;

/// <summary>
/// Maps one row from the service functions in velrero. Name is the only column that is not
/// nullable.
/// </summary>
public sealed class ServiceRecord
{
    /// <summary>
    /// Ends with no WHERE, ORDER BY or semicolon so that GetAll can append them.
    /// </summary>
    private const string SelectColumns = """
                                         SELECT
                                             caption,
                                             description,
                                             name,
                                             status,
                                             started,
                                             start_mode,
                                             accept_pause,
                                             accept_stop,
                                             display_name,
                                             error_control,
                                             exit_code,
                                             path_name,
                                             service_specific_exit_code,
                                             start_name,
                                             state,
                                             delayed_auto_start,
                                             process_id
                                         FROM velrero.services_get()
                                         """;

    /// <summary>
    /// Underscored columns such as start_mode fill these PascalCase properties only when Dapper
    /// matches names with underscores ignored.
    /// </summary>
    public string? Caption { get; set; }

    public string? Description { get; set; }

    public string Name { get; set; } = string.Empty;

    public string? Status { get; set; }

    public bool? Started { get; set; }

    public string? StartMode { get; set; }

    public bool? AcceptPause { get; set; }

    public bool? AcceptStop { get; set; }

    public string? DisplayName { get; set; }

    public string? ErrorControl { get; set; }

    public int? ExitCode { get; set; }

    public string? PathName { get; set; }

    public int? ServiceSpecificExitCode { get; set; }

    public string? StartName { get; set; }

    public string? State { get; set; }

    public bool? DelayedAutoStart { get; set; }

    public int? ProcessId { get; set; }

    /// <summary>
    /// The name is matched exactly as given, without trimming, unlike GetByServiceName. The filter
    /// runs over all rows from services_get().
    /// </summary>
    public static Task<DB.SingleResult<ServiceRecord>> Get(string name, CancellationToken ct = default)
    {
        // Without ORDER BY, LIMIT 1 returns whichever matching row the function yields first if
        // several share the name.
        const string sql = """
                           SELECT
                               caption,
                               description,
                               name,
                               status,
                               started,
                               start_mode,
                               accept_pause,
                               accept_stop,
                               display_name,
                               error_control,
                               exit_code,
                               path_name,
                               service_specific_exit_code,
                               start_name,
                               state,
                               delayed_auto_start,
                               process_id
                           FROM velrero.services_get()
                           WHERE name = @name
                           LIMIT 1;
                           """;

        // The anonymous property name must stay "name" to bind @name.
        var parameters = new
        {
            name
        };

        // The task is returned without awaiting, so failures come back inside the result that
        // DB.QuerySingleAsync produces.
        return DB.QuerySingleAsync<ServiceRecord>(sql, parameters, ct: ct);
    }

    /// <summary>
    /// A blank name returns a failure without touching the database. Otherwise the trimmed name is
    /// passed to get_service_by_name.
    /// </summary>
    public static Task<DB.SingleResult<ServiceRecord>> GetByServiceName(string serviceName, CancellationToken ct = default)
    {
        // Null, empty and whitespace-only names all take this early return.
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            // Task.FromResult keeps the non-async signature, and Item stays null on this failure.
            return Task.FromResult(new DB.SingleResult<ServiceRecord>
            {
                Success = false,
                ErrorMessage = "Service name cannot be empty."
            });
        }

        // LIMIT 1 keeps only the first row if get_service_by_name returns more than one.
        const string sql = """
                           SELECT
                               caption,
                               description,
                               name,
                               status,
                               started,
                               start_mode,
                               accept_pause,
                               accept_stop,
                               display_name,
                               error_control,
                               exit_code,
                               path_name,
                               service_specific_exit_code,
                               start_name,
                               state,
                               delayed_auto_start,
                               process_id
                           FROM velrero.get_service_by_name(@serviceName)
                           LIMIT 1;
                           """;

        // Trimming turns "  svc1 " into "svc1" before it is bound.
        var parameters = new
        {
            serviceName = serviceName.Trim()
        };

        return DB.QuerySingleAsync<ServiceRecord>(sql, parameters, ct: ct);
    }

    /// <summary>
    /// Runs with no filter, so every row from services_get() is sorted and cut to the limit.
    /// </summary>
    public static Task<DB.Result<ServiceRecord>> GetAll(int limit, CancellationToken ct = default)
    {
        return GetAll(limit, null, null, ct);
    }

    /// <summary>
    /// whereSql is pasted into the query text after WHERE, and any placeholders it uses must be
    /// supplied by whereParameters.
    /// </summary>
    public static Task<DB.Result<ServiceRecord>> GetAll(
        int limit,
        string? whereSql,
        IReadOnlyDictionary<string, object>? whereParameters,
        CancellationToken ct = default)
    {
        var query = new StringBuilder();
        query.AppendLine(SelectColumns);

        // A null or blank whereSql leaves the query without a WHERE clause.
        if (!string.IsNullOrWhiteSpace(whereSql))
        {
            query.AppendLine();
            query.Append("WHERE ");
            query.AppendLine(whereSql.Trim());
        }

        // Rows with a NULL display_name sort after all named ones, and name breaks ties.
        query.AppendLine("""
                         ORDER BY display_name ASC NULLS LAST, name ASC NULLS LAST
                         LIMIT @limit;
                         """);

        // DynamicParameters is used because the filter's parameter names are known only at run
        // time.
        var parameters = new DynamicParameters();
        // In PostgreSQL, a limit of 0 returns no rows and a negative limit makes the query fail.
        parameters.Add("limit", limit);

        // A key named "limit" here replaces the value added above, because Add keeps one value per
        // name.
        if (whereParameters is not null)
        {
            foreach (var parameter in whereParameters)
            {
                parameters.Add(parameter.Key, parameter.Value);
            }
        }

        return DB.QueryListAsync<ServiceRecord>(query.ToString(), parameters, ct: ct);
    }

    /// <summary>
    /// Each wrapper fixes the function name, so callers can pass only the service name.
    /// </summary>
    public static Task<DB.SingleResult<bool>> StartByServiceName(string serviceName, CancellationToken ct = default)
    {
        return ExecuteServiceAction("velrero.start_service_by_name", serviceName, ct);
    }

    public static Task<DB.SingleResult<bool>> ContinueByServiceName(string serviceName, CancellationToken ct = default)
    {
        return ExecuteServiceAction("velrero.continue_service_by_name", serviceName, ct);
    }

    public static Task<DB.SingleResult<bool>> PauseByServiceName(string serviceName, CancellationToken ct = default)
    {
        return ExecuteServiceAction("velrero.pause_service_by_name", serviceName, ct);
    }

    public static Task<DB.SingleResult<bool>> StopByServiceName(string serviceName, CancellationToken ct = default)
    {
        return ExecuteServiceAction("velrero.stop_service_by_name", serviceName, ct);
    }

    /// <summary>
    /// functionName becomes part of the SQL text. The four wrappers pass fixed names, and
    /// serviceName stays a bound, trimmed parameter. A blank name fails before any query runs.
    /// </summary>
    private static async Task<DB.SingleResult<bool>> ExecuteServiceAction(string functionName, string serviceName, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(serviceName))
        {
            return new DB.SingleResult<bool>
            {
                Success = false,
                Item = false,
                ErrorMessage = "Service name cannot be empty."
            };
        }

        // Only functionName is interpolated, and serviceName stays a bound parameter.
        var sql = $"""
                   SELECT
                       success,
                       output
                   FROM {functionName}(@serviceName)
                   LIMIT 1;
                   """;

        // The trim happens only after the blank check, so a name like " x " is sent as "x".
        var parameters = new { serviceName = serviceName.Trim() };

        // The function's success and output columns fill ServiceActionResult, and a missing row
        // leaves Item null.
        var actionResult = await DB.QuerySingleAsync<ServiceActionResult>(sql, parameters, ct: ct).ConfigureAwait(false);

        // When the query itself fails, its error details are passed through unchanged.
        if (!actionResult.Success)
        {
            return new DB.SingleResult<bool>
            {
                Success = false,
                Item = false,
                ErrorMessage = actionResult.ErrorMessage,
                ErrorType = actionResult.ErrorType,
                ErrorStackTrace = actionResult.ErrorStackTrace,
                ErrorData = actionResult.ErrorData
            };
        }

        // An empty result from the function is reported as a failure, not as success.
        if (actionResult.Item is null)
        {
            return new DB.SingleResult<bool>
            {
                Success = false,
                Item = false,
                ErrorMessage = "Service control function returned no result."
            };
        }

        // Item mirrors Success. The function's output is returned only as the error message on
        // failure and is dropped on success.
        return new DB.SingleResult<bool>
        {
            Success = actionResult.Item.Success,
            Item = actionResult.Item.Success,
            ErrorMessage = actionResult.Item.Success ? null : actionResult.Item.Output
        };
    }

    /// <summary>
    /// Holds the single row that a control function returns. Output defaults to empty text when the
    /// column is absent from the mapping.
    /// </summary>
    private sealed class ServiceActionResult
    {
        public bool Success { get; set; }

        public string Output { get; set; } = string.Empty;
    }
}
