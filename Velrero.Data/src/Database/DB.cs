/*
 * Holds a process-wide database gateway and runs SQL through Dapper, turning every exception into
 * a failed result object instead of throwing. Init or one of the InitPostgreSQL overloads must run
 * first, because the query methods get connections from the stored factory. Each query or execute
 * call either borrows the connection of the transaction it is given or opens its own and disposes
 * it afterwards. Failures raise OnError and carry the exception's message, type, stack trace and
 * Data entries back to the caller. DbClientSessionInfo builds a short, sanitized application name
 * that InitPostgreSQL falls back to when none is passed.
 */
using System.Data;
using System.Collections;
using System.Text;
using System.Diagnostics;
using Npgsql;
using Velrero.Data.Messages;
using Dapper;

namespace Velrero.Data.Database;

public static class DB
{
    /// <summary>
    /// Shared by Open and every query method; while it is null, IsInitialized is false and Open
    /// throws.
    /// </summary>
    private static Func<IDbConnection>? _connectionFactory;
    /// <summary>
    /// Only the InitPostgreSQL overloads set this factory, so OpenNpgsqlConnection works only after
    /// one of them has run.
    /// </summary>
    private static Func<NpgsqlConnection>? _npgsqlConnectionFactory;
    /// <summary>
    /// Invoked from inside the catch blocks before the failed result is built, so a handler that
    /// throws makes the returned task fault instead of yielding a result.
    /// </summary>
    public static event Action<Exception>? OnError; 
    public static DbClientSessionInfo? ClientSessionInfo { get; private set; }
    public static bool IsInitialized => _connectionFactory is not null;
    
    public static void Init(Func<IDbConnection> connectionFactory)
    {
        // This is a global Dapper setting, so it affects every Dapper mapping in the process; a
        // column such as created_at then fills a property named CreatedAt.
        DefaultTypeMap.MatchNamesWithUnderscores = true;
        _connectionFactory = connectionFactory ?? throw new ArgumentNullException(nameof(connectionFactory));
        // A plain Init call clears any earlier PostgreSQL factory, so OpenNpgsqlConnection throws
        // until InitPostgreSQL is called again.
        _npgsqlConnectionFactory = null;
    }

    public static void SetClientSessionInfo(DbClientSessionInfo clientSessionInfo)
    {
        ClientSessionInfo = clientSessionInfo ?? throw new ArgumentNullException(nameof(clientSessionInfo));
    }

    public static void InitPostgreSQL(string connectionString)
    {
        if (string.IsNullOrWhiteSpace(connectionString))
            throw new ArgumentException("Connection string cannot be null or empty.", nameof(connectionString));

        // Init has to run before the next line because Init resets the Npgsql factory to null, and
        // the reverse order would leave it unset.
        Init(() => new NpgsqlConnection(connectionString));
        _npgsqlConnectionFactory = () => new NpgsqlConnection(connectionString);
    }

    public static void InitPostgreSQL(
        string host,
        int port,
        string database,
        string username,
        string password,
        string? applicationName = null,
        int timeout = 15,
        int commandTimeout = 30,
        bool pooling = true,
        int minPoolSize = 0,
        int maxPoolSize = 100,
        bool includeErrorDetail = false)
    {
        if (string.IsNullOrWhiteSpace(host)) throw new ArgumentException("Host cannot be empty.", nameof(host));
        // Only zero and negative ports are rejected; the timeout and pool values are handed to the
        // builder unchecked.
        if (port <= 0) throw new ArgumentOutOfRangeException(nameof(port));
        if (string.IsNullOrWhiteSpace(database)) throw new ArgumentException("Database cannot be empty.", nameof(database));
        if (string.IsNullOrWhiteSpace(username)) throw new ArgumentException("Username cannot be empty.", nameof(username));
        if (string.IsNullOrWhiteSpace(password)) throw new ArgumentException("Password cannot be empty.", nameof(password));

        var builder = new NpgsqlConnectionStringBuilder
        {
            Host = host,
            Port = port,
            Database = database,
            Username = username,
            Password = password,
            Timeout = timeout,
            CommandTimeout = commandTimeout,
            Pooling = pooling,
            MinPoolSize = minPoolSize,
            MaxPoolSize = maxPoolSize,
            IncludeErrorDetail = includeErrorDetail
        };
        // ClientSessionInfo is read only at this moment, so SetClientSessionInfo has to be called
        // before this overload for its name to be used.
        var normalizedApplicationName = string.IsNullOrWhiteSpace(applicationName)
            ? ClientSessionInfo?.BuildDatabaseApplicationName()
            : applicationName;
        if (!string.IsNullOrWhiteSpace(normalizedApplicationName))
            builder.ApplicationName = normalizedApplicationName;

        // Both lambdas capture the builder and read its ConnectionString each time a connection is
        // created.
        Init(() => new NpgsqlConnection(builder.ConnectionString));
        _npgsqlConnectionFactory = () => new NpgsqlConnection(builder.ConnectionString);
    }

    /// <summary>
    /// The caller owns the returned open connection and must dispose it.
    /// </summary>
    public static IDbConnection Open()
    {
        if (_connectionFactory is null) throw new InvalidOperationException("DB.Init(...) must be called before using Velrero.Data.");

        var connection = _connectionFactory();
        connection.Open();
        return connection;
    }

    public static NpgsqlConnection OpenNpgsqlConnection()
    {
        if (_npgsqlConnectionFactory is null)
            throw new InvalidOperationException("DB.InitPostgreSQL(...) must be called before using PostgreSQL notifications.");

        var connection = _npgsqlConnectionFactory();
        connection.Open();
        return connection;
    }    
    public static async Task<SingleResult<int>> ExecuteAsync(
        string sql,
        object? param = null,
        IDbTransaction? tx = null,
        int? commandTimeout = null,
        CommandType? commandType = null,
        CancellationToken ct = default)
    {
        try
        {
            // This call sits inside the outer try, so a missing Init comes back as a failed result
            // and does not throw.
            var (connection, shouldDispose) = ResolveConnection(tx);
            try
            {
                var command = new CommandDefinition(
                    commandText: sql,
                    parameters: param,
                    transaction: tx,
                    commandTimeout: commandTimeout,
                    commandType: commandType,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct);

                var affectedRows = await connection.ExecuteAsync(command).ConfigureAwait(false);

                return new SingleResult<int>
                {
                    Success = true,
                    Item = affectedRows
                };
            }
            finally
            {
                // Only a connection this method opened is disposed, and a borrowed transaction
                // connection stays open for the caller.
                if (shouldDispose)
                    connection.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Errors from opening the connection, running the command or cancelling through ct all
            // end here as a failed SingleResult.
            return ToSingleError<int>(ex);
        }
    }

    public static async Task<Result<T>> QueryListAsync<T>(
        string sql,
        object? param = null,
        IDbTransaction? tx = null,
        int? commandTimeout = null,
        CommandType? commandType = null,
        CancellationToken ct = default)
    {
        try
        {
            var (connection, shouldDispose) = ResolveConnection(tx);
            try
            {
                var command = new CommandDefinition(
                    commandText: sql,
                    parameters: param,
                    transaction: tx,
                    commandTimeout: commandTimeout,
                    commandType: commandType,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct);

                // Buffered mode reads every row before the connection is disposed in the finally
                // block.
                var rows = await connection.QueryAsync<T>(command).ConfigureAwait(false);

                return new Result<T>
                {
                    Success = true,
                    Items = rows.AsList()
                };
            }
            finally
            {
                if (shouldDispose)
                    connection.Dispose();
            }
        }
        catch (Exception ex)
        {
            // Items stays an empty list on failure, so Count is 0 and never throws.
            return ToError<T>(ex);
        }
    }

    public static async Task<SingleResult<T>> QuerySingleAsync<T>(
        string sql,
        object? param = null,
        IDbTransaction? tx = null,
        int? commandTimeout = null,
        CommandType? commandType = null,
        CancellationToken ct = default)
    {
        try
        {
            var (connection, shouldDispose) = ResolveConnection(tx);
            try
            {
                var command = new CommandDefinition(
                    commandText: sql,
                    parameters: param,
                    transaction: tx,
                    commandTimeout: commandTimeout,
                    commandType: commandType,
                    flags: CommandFlags.Buffered,
                    cancellationToken: ct);

                // Zero rows gives Success true with Item set to default(T), while more than one
                // row makes Dapper throw, which becomes a failed result.
                var item = await connection.QuerySingleOrDefaultAsync<T>(command).ConfigureAwait(false);

                return new SingleResult<T>
                {
                    Success = true,
                    Item = item
                };
            }
            finally
            {
                if (shouldDispose)
                    connection.Dispose();
            }
        }
        catch (Exception ex)
        {
            return ToSingleError<T>(ex);
        }
    }

    private static (IDbConnection Connection, bool ShouldDispose) ResolveConnection(IDbTransaction? tx)
    {
        // Returns the transaction's own connection so the command runs inside that transaction,
        // and marks it not to be disposed.
        if (tx?.Connection is not null)
            return (tx.Connection, false);

        return (Open(), true);
    }

    /// <summary>
    /// Base for both result shapes; Failed is simply the negation of Success, and the error fields
    /// are set only by ToError and ToSingleError.
    /// </summary>
    public class Result
    {
        public bool Success { get; init; }
        public bool Failed => !Success;
        public string? ErrorMessage { get; init; }
        public string? ErrorType { get; init; }
        public string? ErrorStackTrace { get; init; }
        public string? ErrorData { get; init; }
    }
    public sealed class SingleResult<T> : Result
    {
        public T? Item { get; init; }
    }
    public sealed class Result<T> : Result
    {
        public int Count => Items.Count;
        /// <summary>
        /// Defaults to an empty list so a result that was never filled still reports Count 0.
        /// </summary>
        public List<T> Items { get; init; } = [];
    }

    private static Result<T> ToError<T>(Exception ex)
    {
        OnError?.Invoke(ex);
        return new Result<T>
        {
            Success = false,
            ErrorMessage = ex.Message,
            ErrorType = ex.GetType().FullName,
            ErrorStackTrace = ex.StackTrace,
            ErrorData = FormatErrorData(ex)
        };
    }

    private static SingleResult<T> ToSingleError<T>(Exception ex)
    {
        OnError?.Invoke(ex);
        return new SingleResult<T>
        {
            Success = false,
            ErrorMessage = ex.Message,
            ErrorType = ex.GetType().FullName,
            ErrorStackTrace = ex.StackTrace,
            ErrorData = FormatErrorData(ex)
        };
    }

    private static string? FormatErrorData(Exception ex)
    {
        // Returns null when the exception carries no Data entries, so ErrorData is null rather
        // than an empty string.
        if (ex.Data is null || ex.Data.Count == 0) return null;

        var sb = new StringBuilder();
        foreach (DictionaryEntry item in ex.Data)
        {
            // Each entry becomes one "key: value" line, and an entry whose formatting throws is
            // written with a placeholder so one bad value does not lose the rest.
            try { sb.AppendLine($"{item.Key}: {item.Value}"); }
            catch { sb.AppendLine($"{item.Key}: <ToString failed>"); }
        }

        return sb.ToString();
    }

    /// <summary>
    /// Created once with the class and shared by all callers.
    /// </summary>
    public static MessagesService Notifications { get; } = new();
}

public sealed class DbClientSessionInfo
{
    public string ApplicationName { get; set; } = string.Empty;
    public string ApplicationVersion { get; set; } = string.Empty;
    public string InstanceId { get; set; } = string.Empty;
    public string? OsVersion { get; set; }
    public string? OsVersionNumber { get; set; }
    public string? OsProductName { get; set; }
    public string? OsDisplayVersion { get; set; }

    /// <summary>
    /// Joins the application name, version, instance id and OS version with '|' and caps the result
    /// at 63 characters, which is PostgreSQL's limit for application_name. For example, "My App",
    /// "1.2.3", "abc" and a null OS version give "My-App|1.2.3|abc". At full lengths the parts
    /// reach 20+18+12+18 plus three separators, which is 71, so the final cut can shorten the last
    /// part.
    /// </summary>
    public string BuildDatabaseApplicationName()
    {
        var parts = new List<string>(4);

        AddPart(parts, ApplicationName, 20);
        AddPart(parts, ApplicationVersion, 18);
        AddPart(parts, InstanceId, 12);
        AddPart(parts, OsVersion, 18);

        var value = string.Join('|', parts);
        return value.Length <= 63 ? value : value.Substring(0, 63);
    }

    private static void AddPart(List<string> parts, string? value, int maxLength)
    {
        // A value left empty after cleaning is skipped, so it adds no empty segment or doubled
        // '|'.
        var normalized = Normalize(value, maxLength);
        if (!string.IsNullOrWhiteSpace(normalized))
            parts.Add(normalized);
    }

    private static string Normalize(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value))
            return string.Empty;

        var sb = new StringBuilder(value.Length);
        foreach (var ch in value)
        {
            // Keeps printable ASCII from space to '~' and drops '|' because it is the separator;
            // spaces become '-', so "Win 11\t" becomes "Win-11".
            if (ch is >= ' ' and <= '~' && ch != '|')
                sb.Append(ch == ' ' ? '-' : ch);
        }

        var normalized = sb.ToString();
        // Truncation happens after cleaning, so maxLength counts only the characters that were
        // kept.
        return normalized.Length <= maxLength ? normalized : normalized.Substring(0, maxLength);
    }
}
