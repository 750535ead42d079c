/*
 * Tests the static Worker helpers and Config against the shared database and the config.cfg that
 * ProcessStart writes before any test. Worker keeps its name, parameters and progress in static
 * members, so a test sets Worker.Name before acting and deletes its worker_info row at the end.
 * The retry tests pass delegates that count their calls, so the number of attempts can be checked.
 */
using Velrero.Data.Database;
using Velrero.Data.Records;
using Velrero.Library.WorkersCore;
using Xunit;

namespace Velrero.Tests;

using Worker = Velrero.Library.WorkersCore.Worker;

public class WorkersCoreTests
{
    [Fact]
    public async Task Registration_loads_values_stored_in_worker_info()
    {
        // The stored UPDATE_IMAGES value is a JSON boolean, not a string. The assertion below
        // expects it back as the text "false".
        TestDatabase.Execute(
            "INSERT INTO velrero.worker_info (name, parameters) VALUES ('T-Worker', CAST(@Json AS jsonb)) ON CONFLICT (name) DO UPDATE SET parameters = EXCLUDED.parameters",
            new { Json = """[{"Parametr":"RETRY_DELAY_SECONDS","Value":"7"},{"Parametr":"UPDATE_IMAGES","Value":false}]""" });
        Worker.Name = "T-Worker";
        Worker.Title = "Worker test";
        Worker.Parameters.Clear();
        // These in-code defaults, 120 and true, are expected to be replaced by the stored 7 and
        // false.
        Worker.Parameters.Add(new WorkerParameter { Parametr = "RETRY_DELAY_SECONDS", Value = "120", ValueType = "Integer" });
        Worker.Parameters.Add(new WorkerParameter { Parametr = "UPDATE_IMAGES", Value = "true", ValueType = "Boolean" });

        Worker.Registration(ConsoleMode: true, StartMode: "auto", Description: "Registered by a test.");

        Assert.Equal(["RETRY_DELAY_SECONDS=7", "UPDATE_IMAGES=false"], Worker.Parameters.Select(item => $"{item.Parametr}={item.Value}"));
        var stored = (await WorkerInfoRecord.Get("T-Worker")).Item!;
        Assert.Equal("Registered by a test.", stored.Description);
        // The test expects registration to store the work type "Founder".
        Assert.Equal("Founder", stored.WorkType);
        // Registration is expected to write a localhost entry into config.cfg.
        Assert.Contains("localhost", File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "config.cfg")));
        TestDatabase.Execute("DELETE FROM velrero.worker_info WHERE name = 'T-Worker'");
    }

    [Fact]
    public async Task Status_and_progress_are_written_by_UpdateStatus()
    {
        TestDatabase.Init();
        Worker.Name = "T-Status";
        Worker.UpdateActivity("Processing links");
        // One of three gives 33, with the fraction dropped in both Progress and ProgressInfo.
        Worker.UpdateProgress(1, 3);
        Worker.WorkerPaused();

        Worker.UpdateStatus();

        var stored = (await WorkerInfoRecord.Get("T-Status")).Item!;
        Assert.Equal(("Paused", "Processing links", "33", "1/3 (33%)"), (stored.Status, stored.Activity, stored.Progress, stored.ProgressInfo));
        // Zero of zero is expected to give 0%, not a division error.
        Worker.UpdateProgress(0, 0);
        Assert.Equal("0/0 (0%)", Worker.ProgressInfo);
        TestDatabase.Execute("DELETE FROM velrero.worker_info WHERE name = 'T-Status'");
    }

    [Fact]
    public async Task Database_retries_stop_after_three_attempts_or_a_cancellation()
    {
        var calls = 0;
        Task<DB.SingleResult<int>> Failing(CancellationToken _)
        {
            calls++;
            return Task.FromResult(new DB.SingleResult<int> { Success = false, ErrorMessage = "down" });
        }

        // The delegate always fails, so the helper is expected to stop after three calls and pass
        // on the last error message.
        var result = await Worker.ExecuteDatabaseSingleWithRetryAsync(Failing, "Test", CancellationToken.None);
        Assert.Equal(3, calls);
        Assert.Equal("down", result.ErrorMessage);

        calls = 0;
        using var cancellation = new CancellationTokenSource();
        // The delegate cancels the token on its first call, so no second attempt is expected.
        var listResult = await Worker.ExecuteDatabaseListWithRetryAsync(token =>
        {
            calls++;
            cancellation.Cancel();
            return Task.FromResult(new DB.Result<int> { Success = false, ErrorMessage = "cancelled" });
        }, "Test", cancellation.Token);
        Assert.Equal(1, calls);
        Assert.False(listResult.Success);
    }

    [Fact]
    public void Config_reads_and_repairs_its_file()
    {
        var file = Path.Combine(AppContext.BaseDirectory, "config.cfg");

        // Only the first '=' splits a line, so "TEST_SPLIT=a=b=c" gives "a=b=c".
        Assert.Equal("a=b=c", Config.GetStringValue("TEST_SPLIT"));
        // A value that is not a number falls back to the default. The file is then expected to
        // hold TEST_INT=7.
        Assert.Equal(7, Config.GetIntValue("TEST_INT", 7));
        Assert.Equal("fallback", Config.GetStringValue("TEST_MISSING", "fallback"));
        Assert.False(Config.TryGetStringValue("a line without separator", out _));

        var lines = File.ReadAllLines(file);
        Assert.Contains("TEST_INT=7", lines);
        Assert.Contains("TEST_MISSING=fallback", lines);
        // Rewriting the file drops the line with an empty key and the line without a separator.
        Assert.DoesNotContain(lines, line => line.Contains("orphan") || line.Contains("without separator"));

        // Threads that add keys at once each get their default, and every key reaches the file.
        Parallel.For(0, 50, i => Assert.Equal($"v{i}", Config.GetStringValue($"TEST_PARALLEL_{i}", $"v{i}")));
        // Exactly fifty lines must appear, so no concurrent key is lost or written twice.
        Assert.Equal(50, File.ReadAllLines(file).Count(line => line.StartsWith("TEST_PARALLEL_")));
    }
}
