using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Velrero.Data.Database;
using Velrero.Data.Records;

namespace Velrero.Library.WorkersCore;

/// <summary>
/// How a worker works; stored in worker_info.work_type by its name.
/// </summary>
public enum WorkerWorkType
{
	Founder
}

/// <summary>
/// The worker framework: registration in velrero.worker_info, status, progress, logging and
/// database retries, for the one worker that a process runs.
/// </summary>
public static class Worker
{
	private const int DatabaseAttempts = 3;
	private static readonly TimeSpan DatabaseRetryDelay = TimeSpan.FromSeconds(1);

	private static readonly JsonSerializerOptions ParameterJsonOptions = new()
	{
		PropertyNameCaseInsensitive = true
	};

	public static string Name { get; set; } = string.Empty;

	public static string Title { get; set; } = string.Empty;

	public static string Description { get; set; } = string.Empty;

	public static WorkerWorkType WorkType { get; set; } = WorkerWorkType.Founder;

	public static List<WorkerParameter> Parameters { get; } = new();

	public static string Status { get; set; } = string.Empty;

	public static string Activity { get; set; } = string.Empty;

	public static string Progress { get; set; } = string.Empty;

	public static string ProgressInfo { get; set; } = string.Empty;

	/// <summary>
	/// Connects to the database named in config.cfg and registers the worker. Values already
	/// stored for its parameters win over the defaults in Parameters. A failure is logged and the
	/// run goes on with the defaults.
	/// </summary>
	public static void Registration(
		bool ConsoleMode,
		string StartMode,
		string Description
	)
	{
		try
		{
			var host = Config.GetStringValue("DB_HOST", "localhost");
			var port = Config.GetIntValue("DB_PORT", 5432);
			var database = Config.GetStringValue("DB_NAME", "velrero");
			var user = Config.GetStringValue("DB_USER", "velrero");
			var password = Config.GetStringValue("DB_PASSWORD", "velrero");

			// The session info must be set first: InitPostgreSQL bakes the application name into
			// the connection string.
			DB.SetClientSessionInfo(
				new DbClientSessionInfo
				{
					ApplicationName = Name,
					ApplicationVersion = GetAppVersion(),
					InstanceId = Environment.MachineName,
					OsVersion = Environment.OSVersion.VersionString
				}
			);
			DB.InitPostgreSQL(host, port, database, user, password);

			var record = new WorkerInfoRecord
			{
				Name = Name,
				Title = Title,
				Description = Description,
				AppVersion = GetAppVersion(),
				ExePath = Environment.ProcessPath ?? string.Empty,
				WorkType = WorkType.ToString(),
				Status = Status,
				Parameters = JsonSerializer.SerializeToElement(Parameters)
			};

			var result = WorkerInfoRecord.RegisterAsync(record).GetAwaiter().GetResult();
			if (!result.Success)
			{
				var error = result.ErrorMessage ?? "Unknown registration error.";
				LogError($"Worker registration failed. Error={error}", new InvalidOperationException(error), "Registration");
				return;
			}

			// RegisterAsync leaves the merged parameters on the record.
			var merged = JsonSerializer.Deserialize<List<WorkerParameter>>(record.Parameters.GetRawText(), ParameterJsonOptions);
			if (merged is not null)
			{
				Parameters.Clear();
				Parameters.AddRange(merged);
			}

			// No service manager here applies a start mode, so it is only reported.
			LogInfo($"Worker registered. ConsoleMode={ConsoleMode}, StartMode={StartMode}.", "Registration");
		}
		catch (Exception exception)
		{
			LogError("Worker registration failed.", exception, "Registration");
		}
	}

	public static void WorkerStarted()
	{
		Status = "Running";
		Activity = string.Empty;
		Progress = string.Empty;
		ProgressInfo = string.Empty;
		WorkerInfoRecord.WorkerStarted(Name);
	}

	public static void WorkerPaused()
	{
		Status = "Paused";
		WorkerInfoRecord.WorkerPaused(Name, Activity, Progress, ProgressInfo);
	}

	public static void WorkerResumed()
	{
		Status = "Running";
		WorkerInfoRecord.WorkerResumed(Name, Activity, Progress, ProgressInfo);
	}

	public static void WorkerFinished()
	{
		Status = "Stopped";
		Activity = string.Empty;
		WorkerInfoRecord.WorkerFinished(Name, Progress, ProgressInfo);
	}

	public static void WorkerError(string activity)
	{
		Status = "Error";
		Activity = activity;
		WorkerInfoRecord.WorkerError(Name, Activity, Progress, ProgressInfo);
	}

	/// <summary>
	/// Changes the value in memory only; UpdateStatus writes it.
	/// </summary>
	public static void UpdateActivity(string activity)
	{
		Activity = activity;
	}

	/// <summary>
	/// Changes the values in memory only: 3 of 4 gives Progress "75" and ProgressInfo "3/4 (75%)".
	/// </summary>
	public static void UpdateProgress(
		int done,
		int total
	)
	{
		var percent = total == 0 ? 0 : done * 100 / total;
		Progress = percent.ToString(CultureInfo.InvariantCulture);
		ProgressInfo = $"{done}/{total} ({percent}%)";
	}

	/// <summary>
	/// Writes status, activity and progress and waits for the write.
	/// </summary>
	public static void UpdateStatus()
	{
		WorkerInfoRecord.UpdateStatusAsync(Name, Status, Activity, Progress, ProgressInfo).GetAwaiter().GetResult();
	}

	public static void LogInfo(
		string message,
		string operation
	)
	{
		Console.WriteLine(FormatLogLine(message, operation));
	}

	public static void LogError(
		string message,
		Exception exception,
		string operation
	)
	{
		Console.Error.WriteLine(FormatLogLine(message, operation));
		Console.Error.WriteLine(exception);
	}

	public static Task<DB.SingleResult<T>> ExecuteDatabaseSingleWithRetryAsync<T>(
		Func<CancellationToken, Task<DB.SingleResult<T>>> action,
		string operation,
		CancellationToken cancellationToken
	) =>
		ExecuteWithRetryAsync(action, operation, cancellationToken);

	public static Task<DB.Result<T>> ExecuteDatabaseListWithRetryAsync<T>(
		Func<CancellationToken, Task<DB.Result<T>>> action,
		string operation,
		CancellationToken cancellationToken
	) =>
		ExecuteWithRetryAsync(action, operation, cancellationToken);

	/// <summary>
	/// Never throws for a failed result: the last one is returned, and the caller reads its
	/// error fields.
	/// </summary>
	private static async Task<TResult> ExecuteWithRetryAsync<TResult>(
		Func<CancellationToken, Task<TResult>> action,
		string operation,
		CancellationToken cancellationToken
	)
		where TResult : DB.Result
	{
		var attempt = 1;
		var result = await action(cancellationToken).ConfigureAwait(false);

		while (result.Failed)
		{
			LogError(
				$"Database attempt {attempt}/{DatabaseAttempts} failed. ErrorType={result.ErrorType}. Error={result.ErrorMessage}",
				new InvalidOperationException(result.ErrorMessage),
				operation
			);

			if (attempt >= DatabaseAttempts || cancellationToken.IsCancellationRequested)
			{
				break;
			}

			try
			{
				await Task.Delay(DatabaseRetryDelay, cancellationToken).ConfigureAwait(false);
			}
			catch (OperationCanceledException)
			{
				break;
			}

			attempt++;
			result = await action(cancellationToken).ConfigureAwait(false);
		}

		return result;
	}

	private static string FormatLogLine(
		string message,
		string operation
	) =>
		$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{operation}] {message}";

	private static string GetAppVersion() =>
		Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? string.Empty;
}
