using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.Builder;
using Velrero.Data.Database;
using Xunit;

// The tests share one database, the stand-in shop's ports and the worker's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Velrero.Tests;

/// <summary>
/// Runs when the test assembly loads, before any test touches Config or DB.
/// </summary>
internal static class ProcessStart
{
    public static DB.SingleResult<int>? ResultBeforeInit { get; private set; }
    public static Exception? ErrorRaisedBeforeInit { get; private set; }

    [ModuleInitializer]
    internal static void Run()
    {
        // Config reads config.cfg once per process, so its test lines are laid before that.
        File.WriteAllLines(Path.Combine(AppContext.BaseDirectory, "config.cfg"),
        [
            "TEST_SPLIT=a=b=c",
            "TEST_INT=not-a-number",
            "=orphan value",
            "a line without separator"
        ]);

        DB.OnError += RecordError;
        ResultBeforeInit = DB.ExecuteAsync("SELECT 1").GetAwaiter().GetResult();
        DB.OnError -= RecordError;
    }

    private static void RecordError(Exception exception) => ErrorRaisedBeforeInit = exception;
}

internal static class TestDatabase
{
    public static void Init() => DB.InitPostgreSQL("127.0.0.1", 5432, "velrero", "velrero", "velrero");

    public static void Execute(string sql, object? param = null)
    {
        Init();
        var result = DB.ExecuteAsync(sql, param).GetAwaiter().GetResult();
        Assert.True(result.Success, result.ErrorMessage);
    }

    public static List<T> Query<T>(string sql, object? param = null)
    {
        Init();
        var result = DB.QueryListAsync<T>(sql, param).GetAwaiter().GetResult();
        Assert.True(result.Success, result.ErrorMessage);
        return result.Items;
    }
}

/// <summary>
/// The stand-in shop (stubs/ShopSite serving stubs/shop) on the ports that its pages name,
/// started once for the whole test run.
/// </summary>
internal static class ShopServer
{
    public const string PagesUrl = "http://127.0.0.1:5180";
    public const string ImagesUrl = "http://127.0.0.1:5181";
    private static readonly Lazy<WebApplication> Server = new(() =>
    {
        var app = Velrero.Stubs.ShopSite.ShopSite.Build(Path.Combine(RepositoryRoot, "stubs", "shop"), 5180, 5181);
        app.StartAsync().GetAwaiter().GetResult();
        return app;
    });

    public static string RepositoryRoot
    {
        get
        {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "Velrero.sln")))
            {
                directory = directory.Parent ?? throw new InvalidOperationException("Velrero.sln not found.");
            }

            return directory.FullName;
        }
    }

    public static void EnsureStarted() => _ = Server.Value;

    public static ValueTask NoPause(CancellationToken cancellationToken) => ValueTask.CompletedTask;

    public static string CreateTempFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "velrero-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
