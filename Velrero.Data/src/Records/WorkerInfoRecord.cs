/*
 * Reads and writes rows of velrero.worker_info, one row per worker name, through the DB query
 * helpers. Every name and text value is trimmed, and blanks become empty strings or nulls, both
 * before sending and after reading. Get and GetAll map query rows into records and parse the
 * stored parameters JSON. RegisterAsync upserts a whole row after merging the incoming parameter
 * list with the stored one, and the Update methods upsert only their own columns. The void
 * wrappers start these writes without waiting, and status writes share a static task chain so they
 * reach the database in call order.
 */
using Velrero.Data.Database;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using static Velrero.Data.Database.DB;

namespace Velrero.Data.Records
{
    /// <summary>
    /// One row of velrero.worker_info keyed by name; the static members read it or upsert into it
    /// by trimmed name.
    /// </summary>
    public sealed class WorkerInfoRecord
    {
        /// <summary>
        /// Lets parameter JSON bind regardless of key case, so a stored "parametr" key fills
        /// Parametr. With no naming policy set, serialized keys keep the C# property names.
        /// </summary>
        private static readonly JsonSerializerOptions ParameterJsonOptions = new()
        {
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Guards the read and replacement of _lastStatusWrite, so two threads calling
        /// UpdateStatusAsync at once cannot both chain onto the same earlier write.
        /// </summary>
        private static readonly object StatusWriteLock = new();
        /// <summary>
        /// Tail of the status write chain: the task of the most recent UpdateStatusAsync call,
        /// which the next call waits for.
        /// </summary>
        private static Task _lastStatusWrite = Task.CompletedTask;

        /// <summary>
        /// Holds column values as read, nullable and untrimmed, until MapFromRow normalizes them.
        /// Parameters arrive as text through the parameters::text cast.
        /// </summary>
        private sealed class WorkerInfoQueryRow
        {
            public string? Name { get; set; }
            public string? Title { get; set; }
            public string? Description { get; set; }
            public string? AppVersion { get; set; }
            public string? ExePath { get; set; }
            public string? WorkType { get; set; }
            public string? Status { get; set; }
            public string? Activity { get; set; }
            public string? Progress { get; set; }
            public string? ProgressInfo { get; set; }
            public string? ParametersJson { get; set; }
        }

        /// <summary>
        /// Shared column list for Get and GetAll, each of which appends its own WHERE or ORDER BY
        /// and LIMIT. Casting the jsonb column to text lets ParseParametersJson parse it.
        /// </summary>
        private const string SelectColumns =
@"SELECT
    name,
    title,
    description,
    app_version,
    exe_path,
    work_type,
    status,
    activity,
    progress,
    progress_info,
    parameters::text AS parameters_json
FROM velrero.worker_info";

        public string Name { get; set; } = string.Empty;

        public string Title { get; set; } = string.Empty;

        public string? Description { get; set; }

        public string? AppVersion { get; set; }

        public string ExePath { get; set; } = string.Empty;

        public string WorkType { get; set; } = string.Empty;

        public string Status { get; set; } = string.Empty;

        public string Activity { get; set; } = string.Empty;

        public string Progress { get; set; } = string.Empty;

        public string ProgressInfo { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to an empty JSON array, the same shape that ToJson writes for an undefined
        /// element.
        /// </summary>
        public JsonElement Parameters { get; set; } = JsonSerializer.SerializeToElement(new List<object>());

        /// <summary>
        /// Загрузить worker_info по имени.
        /// </summary>
        public static async Task<SingleResult<WorkerInfoRecord>> Get(string name, CancellationToken ct = default)
        {
            const string sql = SelectColumns + "\nWHERE name = @name\nLIMIT 1;";

            // The lookup name is trimmed the same way the writes store it, so " Alpha " finds the
            // row saved as "Alpha".
            var rowResult = await DB.QuerySingleAsync<WorkerInfoQueryRow>(sql, new { name = Normalize(name) }, ct: ct).ConfigureAwait(false);
            // Failure details are copied field by field because the row result and the record
            // result are different generic types.
            if (!rowResult.Success)
            {
                return new SingleResult<WorkerInfoRecord>
                {
                    Success = false,
                    ErrorMessage = rowResult.ErrorMessage,
                    ErrorType = rowResult.ErrorType,
                    ErrorStackTrace = rowResult.ErrorStackTrace,
                    ErrorData = rowResult.ErrorData
                };
            }

            // A null row item yields success with a null Item, so callers must check Item as well
            // as Success.
            return new SingleResult<WorkerInfoRecord>
            {
                Success = true,
                Item = rowResult.Item == null ? null : MapFromRow(rowResult.Item)
            };
        }

        /// <summary>
        /// Загрузить все worker_info.
        /// </summary>
        public static async Task<Result<WorkerInfoRecord>> GetAll(int limit = 1000, CancellationToken ct = default)
        {
            // A zero or negative limit falls back to 1000, so GetAll(0) returns up to 1000 rows.
            var normalizedLimit = limit <= 0 ? 1000 : limit;
            // Rows sort by title, then by name, with nulls in either column placed last.
            const string sql =
                SelectColumns + @"
ORDER BY title ASC NULLS LAST, name ASC NULLS LAST
LIMIT @limit;";

            var rowResult = await DB.QueryListAsync<WorkerInfoQueryRow>(sql, new { limit = normalizedLimit }, ct: ct).ConfigureAwait(false);
            if (!rowResult.Success)
            {
                return new Result<WorkerInfoRecord>
                {
                    Success = false,
                    ErrorMessage = rowResult.ErrorMessage,
                    ErrorType = rowResult.ErrorType,
                    ErrorStackTrace = rowResult.ErrorStackTrace,
                    ErrorData = rowResult.ErrorData
                };
            }

            return new Result<WorkerInfoRecord>
            {
                Success = true,
                Items = rowResult.Items.Select(MapFromRow).ToList()
            };
        }

        /// <summary>
        /// Starts RegisterAsync and discards its task, so the caller learns neither the result nor
        /// any exception stored in that task, including the one from the null check.
        /// </summary>
        public static void Register(WorkerInfoRecord workerInfo)
        {
            _ = RegisterAsync(workerInfo);
        }

        /// <summary>
        /// RegisterInternalAsync is async, so its null check throws into the returned task rather
        /// than at this call.
        /// </summary>
        public static Task<SingleResult<bool>> RegisterAsync(WorkerInfoRecord workerInfo, CancellationToken ct = default)
        {
            return RegisterInternalAsync(workerInfo, ct);
        }

        private static async Task<SingleResult<bool>> RegisterInternalAsync(WorkerInfoRecord workerInfo, CancellationToken ct)
        {
            ArgumentNullException.ThrowIfNull(workerInfo);
            // A blank name is rejected before any query runs, since trimming would turn it into an
            // empty key.
            if (string.IsNullOrWhiteSpace(workerInfo.Name))
            {
                return Failed("Worker name cannot be empty.");
            }

            // Reads the stored parameters first so their values survive re-registration. If that
            // read fails, the upsert is skipped and the read's error details are returned.
            var mergedParametersResult = await MergeParametersAsync(workerInfo.Name, workerInfo.Parameters, ct).ConfigureAwait(false);
            if (!mergedParametersResult.Success)
            {
                return new SingleResult<bool>
                {
                    Success = false,
                    Item = false,
                    ErrorMessage = mergedParametersResult.ErrorMessage,
                    ErrorType = mergedParametersResult.ErrorType,
                    ErrorStackTrace = mergedParametersResult.ErrorStackTrace,
                    ErrorData = mergedParametersResult.ErrorData
                };
            }

            var mergedParameters = mergedParametersResult.Item;
            // The merged list is written back onto the caller's record, so after the call
            // workerInfo.Parameters holds the stored values rather than the ones passed in.
            workerInfo.Parameters = mergedParameters.ValueKind == JsonValueKind.Undefined
                ? JsonSerializer.SerializeToElement(new List<WorkerParameter>())
                : mergedParameters;

            // Inserts a new worker or overwrites every listed column of an existing one. RETURNING
            // TRUE makes a successful write yield Item true, and the parameters travel as JSON
            // text cast to jsonb.
            const string sql =
@"INSERT INTO velrero.worker_info (
    name,
    title,
    description,
    app_version,
    exe_path,
    work_type,
    status,
    activity,
    progress,
    progress_info,
    parameters
)
VALUES (
    @Name,
    @Title,
    @Description,
    @AppVersion,
    @ExePath,
    @WorkType,
    @Status,
    @Activity,
    @Progress,
    @ProgressInfo,
    CAST(@Parameters AS jsonb)
)
ON CONFLICT (name) DO UPDATE
SET
    title = EXCLUDED.title,
    description = EXCLUDED.description,
    app_version = EXCLUDED.app_version,
    exe_path = EXCLUDED.exe_path,
    work_type = EXCLUDED.work_type,
    status = EXCLUDED.status,
    activity = EXCLUDED.activity,
    progress = EXCLUDED.progress,
    progress_info = EXCLUDED.progress_info,
    parameters = EXCLUDED.parameters
RETURNING TRUE;";

            // Description and AppVersion become NULL when blank, while the other text columns
            // become empty strings.
            return await DB.QuerySingleAsync<bool>(
                sql,
                new
                {
                    Name = Normalize(workerInfo.Name),
                    Title = Normalize(workerInfo.Title),
                    Description = NormalizeNullable(workerInfo.Description),
                    AppVersion = NormalizeNullable(workerInfo.AppVersion),
                    ExePath = Normalize(workerInfo.ExePath),
                    WorkType = Normalize(workerInfo.WorkType),
                    Status = Normalize(workerInfo.Status),
                    Activity = Normalize(workerInfo.Activity),
                    Progress = Normalize(workerInfo.Progress),
                    ProgressInfo = Normalize(workerInfo.ProgressInfo),
                    Parameters = ToJson(workerInfo.Parameters)
                },
                ct: ct).ConfigureAwait(false);
        }

        /// <summary>
        /// Nothing awaits this task, but it still joins the status chain, so its place in the write
        /// order holds.
        /// </summary>
        public static void UpdateStatus(string workerName, string status, string activity, string progress, string progressInfo)
        {
            _ = UpdateStatusAsync(workerName, status, activity, progress, progressInfo);
        }

        public static Task<SingleResult<bool>> UpdateStatusAsync(
            string workerName,
            string status,
            string activity,
            string progress,
            string progressInfo,
            CancellationToken ct = default)
        {
            // A blank name returns a failed result before the lock, so it never joins the status
            // chain.
            if (string.IsNullOrWhiteSpace(workerName))
            {
                return Task.FromResult(Failed("Worker name cannot be empty."));
            }

            // On insert, only the name and these four columns are set. On conflict, the columns
            // not listed here keep their stored values.
            const string sql =
@"INSERT INTO velrero.worker_info (
    name,
    status,
    activity,
    progress,
    progress_info
)
VALUES (
    @Name,
    @Status,
    @Activity,
    @Progress,
    @ProgressInfo
)
ON CONFLICT (name) DO UPDATE
SET
    status = EXCLUDED.status,
    activity = EXCLUDED.activity,
    progress = EXCLUDED.progress,
    progress_info = EXCLUDED.progress_info
RETURNING TRUE;";

            // Status writes run one after another in call order, so a helper whose task is not
            // awaited never lands after a later status.
            lock (StatusWriteLock)
            {
                // Reading the tail and storing the new task inside the same lock makes each call
                // chain onto exactly the call before it: if A is called and then B, B waits for A.
                var write = WriteAfterAsync(_lastStatusWrite);
                _lastStatusWrite = write;
                return write;
            }

            async Task<SingleResult<bool>> WriteAfterAsync(Task previous)
            {
                // WhenAny completes when the earlier write ends, whether it succeeded, failed or
                // was cancelled, and it does not throw, so one failed write neither blocks nor
                // fails later ones. This wait ignores ct; only the query receives it.
                await Task.WhenAny(previous).ConfigureAwait(false);
                return await DB.QuerySingleAsync<bool>(
                    sql,
                    new
                    {
                        Name = Normalize(workerName),
                        Status = Normalize(status),
                        Activity = Normalize(activity),
                        Progress = Normalize(progress),
                        ProgressInfo = Normalize(progressInfo)
                    },
                    ct: ct).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// This write is not part of the status chain, so it may land before or after a status
        /// write started earlier.
        /// </summary>
        public static void UpdateActivity(string workerName, string activity, string progress, string progressInfo)
        {
            _ = UpdateActivityAsync(workerName, activity, progress, progressInfo);
        }

        public static Task<SingleResult<bool>> UpdateActivityAsync(
            string workerName,
            string activity,
            string progress,
            string progressInfo,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(workerName))
            {
                return Task.FromResult(Failed("Worker name cannot be empty."));
            }

            // Leaves status unchanged on an existing row; a missing row is created with only these
            // columns set.
            const string sql =
@"INSERT INTO velrero.worker_info (
    name,
    activity,
    progress,
    progress_info
)
VALUES (
    @Name,
    @Activity,
    @Progress,
    @ProgressInfo
)
ON CONFLICT (name) DO UPDATE
SET
    activity = EXCLUDED.activity,
    progress = EXCLUDED.progress,
    progress_info = EXCLUDED.progress_info
RETURNING TRUE;";

            return DB.QuerySingleAsync<bool>(
                sql,
                new
                {
                    Name = Normalize(workerName),
                    Activity = Normalize(activity),
                    Progress = Normalize(progress),
                    ProgressInfo = Normalize(progressInfo)
                },
                ct: ct);
        }

        public static void UpdateProgress(string workerName, string progress, string progressInfo)
        {
            _ = UpdateProgressAsync(workerName, progress, progressInfo);
        }

        public static Task<SingleResult<bool>> UpdateProgressAsync(
            string workerName,
            string progress,
            string progressInfo,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(workerName))
            {
                return Task.FromResult(Failed("Worker name cannot be empty."));
            }

            // Touches only progress and progress_info, so status and activity stay as stored.
            const string sql =
@"INSERT INTO velrero.worker_info (
    name,
    progress,
    progress_info
)
VALUES (
    @Name,
    @Progress,
    @ProgressInfo
)
ON CONFLICT (name) DO UPDATE
SET
    progress = EXCLUDED.progress,
    progress_info = EXCLUDED.progress_info
RETURNING TRUE;";

            return DB.QuerySingleAsync<bool>(
                sql,
                new
                {
                    Name = Normalize(workerName),
                    Progress = Normalize(progress),
                    ProgressInfo = Normalize(progressInfo)
                },
                ct: ct);
        }

        public static void UpdateParameters(string workerName, JsonElement parameters)
        {
            _ = UpdateParametersAsync(workerName, parameters);
        }

        public static Task<SingleResult<bool>> UpdateParametersAsync(
            string workerName,
            JsonElement parameters,
            CancellationToken ct = default)
        {
            if (string.IsNullOrWhiteSpace(workerName))
            {
                return Task.FromResult(Failed("Worker name cannot be empty."));
            }

            // A default, undefined element is replaced by an empty list, so the column receives
            // "[]".
            var normalizedParameters = parameters.ValueKind == JsonValueKind.Undefined
                ? JsonSerializer.SerializeToElement(new List<object>())
                : parameters;

            // Unlike RegisterAsync, this replaces the stored list wholesale, without merging to
            // keep stored values.
            const string sql =
@"INSERT INTO velrero.worker_info (
    name,
    parameters
)
VALUES (
    @Name,
    CAST(@Parameters AS jsonb)
)
ON CONFLICT (name) DO UPDATE
SET
    parameters = EXCLUDED.parameters
RETURNING TRUE;";

            return DB.QuerySingleAsync<bool>(
                sql,
                new
                {
                    Name = Normalize(workerName),
                    Parameters = ToJson(normalizedParameters)
                },
                ct: ct);
        }

        /// <summary>
        /// Отметить запуск worker.
        /// </summary>
        public static void WorkerStarted(string workerName)
        {
            // Starting sets status to Running and clears activity, progress and progress info to
            // empty strings.
            _ = UpdateStatusAsync(workerName, "Running", string.Empty, string.Empty, string.Empty);
        }

        /// <summary>
        /// Отметить паузу worker.
        /// </summary>
        public static void WorkerPaused(string workerName, string activity, string progress, string progressInfo)
        {
            _ = UpdateStatusAsync(workerName, "Paused", activity, progress, progressInfo);
        }

        /// <summary>
        /// Отметить возобновление worker.
        /// </summary>
        public static void WorkerResumed(string workerName, string activity, string progress, string progressInfo)
        {
            _ = UpdateStatusAsync(workerName, "Running", activity, progress, progressInfo);
        }

        /// <summary>
        /// Отметить завершение worker.
        /// </summary>
        public static void WorkerFinished(string workerName, string progress, string progressInfo)
        {
            // Finishing sets status to Stopped and clears activity but keeps the given progress
            // text.
            _ = UpdateStatusAsync(workerName, "Stopped", string.Empty, progress, progressInfo);
        }

        /// <summary>
        /// Отметить worker с ошибкой.
        /// </summary>
        public static void WorkerError(string workerName, string activity, string progress, string progressInfo)
        {
            // Like the other status markers, this goes through UpdateStatusAsync, so it is ordered
            // with them.
            _ = UpdateStatusAsync(workerName, "Error", activity, progress, progressInfo);
        }

        /// <summary>
        /// Failed results carry only a message; the error type, stack trace and data stay unset.
        /// </summary>
        private static SingleResult<bool> Failed(string errorMessage)
        {
            return new SingleResult<bool>
            {
                Success = false,
                Item = false,
                ErrorMessage = errorMessage
            };
        }

        /// <summary>
        /// Turns null or whitespace into an empty string and trims everything else, so " Alpha "
        /// gives "Alpha".
        /// </summary>
        private static string Normalize(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
        }

        /// <summary>
        /// Applies the same trimming but turns blanks into null. It is used for the nullable
        /// columns and for parameter keys.
        /// </summary>
        private static string? NormalizeNullable(string? value)
        {
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }

        /// <summary>
        /// default(JsonElement) has kind Undefined and no raw text, so it is written as an empty
        /// array.
        /// </summary>
        private static string ToJson(JsonElement value)
        {
            return value.ValueKind == JsonValueKind.Undefined ? "[]" : value.GetRawText();
        }

        /// <summary>
        /// Returns the incoming parameter list in its own order, with each item's Value replaced by
        /// the stored value of the parameter that has the same key. Stored parameters absent from
        /// the input are dropped, and input items with a blank Parametr are skipped.
        /// </summary>
        private static async Task<SingleResult<JsonElement>> MergeParametersAsync(
            string workerName,
            JsonElement inputParameters,
            CancellationToken ct)
        {
            // Input goes through the same text round trip as stored data, so an input that is not
            // a JSON array of parameter objects parses to an empty list.
            var input = ParseParameters(ToJson(inputParameters));
            var normalizedWorkerName = Normalize(workerName);

            const string readSql = @"SELECT parameters::text
FROM velrero.worker_info
WHERE name = @Name
LIMIT 1;";

            var existingJsonResult = await DB.QuerySingleAsync<string>(readSql, new { Name = normalizedWorkerName }, ct: ct).ConfigureAwait(false);
            if (!existingJsonResult.Success)
            {
                return new SingleResult<JsonElement>
                {
                    Success = false,
                    ErrorMessage = existingJsonResult.ErrorMessage,
                    ErrorType = existingJsonResult.ErrorType,
                    ErrorStackTrace = existingJsonResult.ErrorStackTrace,
                    ErrorData = existingJsonResult.ErrorData
                };
            }

            // A null, blank or unparsable stored value gives an empty list, so every input value
            // is kept as passed.
            var existing = ParseParameters(existingJsonResult.Item);
            // Keys match after trimming and ignore case. If the stored data repeats a key, the
            // later item wins.
            var existingByKey = new Dictionary<string, WorkerParameter>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in existing)
            {
                var key = NormalizeNullable(item.Parametr);
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                existingByKey[key] = item;
            }

            var merged = new List<WorkerParameter>();
            foreach (var item in input)
            {
                var key = NormalizeNullable(item.Parametr);
                if (string.IsNullOrWhiteSpace(key))
                    continue;

                // For example, stored [{Parametr:"Limit",Value:"5"}] with input
                // [{Parametr:"limit",Value:"10"},{Parametr:"Mode",Value:"a"}] gives limit with
                // Value "5" and Mode with "a". The item keeps the input's own key text "limit".
                if (existingByKey.TryGetValue(key, out var existingItem))
                {
                    item.Value = existingItem.Value;
                }

                // If the input repeats a key, every copy is kept.
                merged.Add(item);
            }

            return new SingleResult<JsonElement>
            {
                Success = true,
                Item = JsonSerializer.SerializeToElement(merged, ParameterJsonOptions)
            };
        }

        /// <summary>
        /// Any JSON error, such as an object where an array is expected, yields an empty list
        /// instead of an exception. A JSON null deserializes to null, which is replaced by an empty
        /// list.
        /// </summary>
        private static List<WorkerParameter> ParseParameters(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
                return new List<WorkerParameter>();

            try
            {
                var parsed = JsonSerializer.Deserialize<List<WorkerParameter>>(json, ParameterJsonOptions);
                return parsed ?? new List<WorkerParameter>();
            }
            catch (JsonException)
            {
                return new List<WorkerParameter>();
            }
        }

        /// <summary>
        /// Trims every text column the way the write methods do. Blank description and version
        /// values become null, and the other columns become empty strings.
        /// </summary>
        private static WorkerInfoRecord MapFromRow(WorkerInfoQueryRow row)
        {
            return new WorkerInfoRecord
            {
                Name = Normalize(row.Name),
                Title = Normalize(row.Title),
                Description = NormalizeNullable(row.Description),
                AppVersion = NormalizeNullable(row.AppVersion),
                ExePath = Normalize(row.ExePath),
                WorkType = Normalize(row.WorkType),
                Status = Normalize(row.Status),
                Activity = Normalize(row.Activity),
                Progress = Normalize(row.Progress),
                ProgressInfo = Normalize(row.ProgressInfo),
                Parameters = ParseParametersJson(row.ParametersJson)
            };
        }

        /// <summary>
        /// Keeps stored parameters as raw JSON of any shape, unlike ParseParameters, which requires
        /// a list of WorkerParameter. Blank or unparsable text gives an empty array.
        /// </summary>
        private static JsonElement ParseParametersJson(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return JsonSerializer.SerializeToElement(new List<object>());
            }

            try
            {
                using var document = JsonDocument.Parse(json);
                // Clone is needed because the document is disposed on return, which would
                // invalidate its RootElement.
                return document.RootElement.Clone();
            }
            catch (JsonException)
            {
                return JsonSerializer.SerializeToElement(new List<object>());
            }
        }
    }

    /// <summary>
    /// One entry of a worker's parameter list. Parametr is the key that MergeParametersAsync
    /// matches on.
    /// </summary>
    public sealed class WorkerParameter
    {
        public string Parametr { get; set; } = string.Empty;
        public string Title { get; set; } = string.Empty;
        public string ValueType { get; set; } = string.Empty;
        [JsonConverter(typeof(ValueTextConverter))]
        public string? Value { get; set; }
        public string? Description { get; set; }

        /// <summary>
        /// A value stored as a JSON number or boolean is read as its text, e.g. 7 gives "7".
        /// </summary>
        private sealed class ValueTextConverter : JsonConverter<string>
        {
            /// <summary>
            /// Numbers and booleans are taken as their raw UTF-8 token text, so true gives "true".
            /// String tokens go through GetString.
            /// </summary>
            public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
                reader.TokenType is JsonTokenType.Number or JsonTokenType.True or JsonTokenType.False
                    ? Encoding.UTF8.GetString(reader.ValueSpan)
                    : reader.GetString();

            /// <summary>
            /// Writes a JSON string, so a value read from the number 7 is saved back as "7".
            /// </summary>
            public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value);
        }
    }
}
