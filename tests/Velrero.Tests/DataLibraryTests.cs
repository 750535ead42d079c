using System.Text.Json;
using Velrero.Data.Database;
using Velrero.Data.Messages;
using Velrero.Data.Records;
using Xunit;

namespace Velrero.Tests;

public class DataLibraryTests
{
    [Fact]
    public async Task Database_failures_come_back_as_failed_results()
    {
        // These were captured by a call made before TestDatabase.Init. That call must produce a
        // failed result and record an InvalidOperationException rather than let it escape.
        Assert.NotNull(ProcessStart.ResultBeforeInit);
        Assert.False(ProcessStart.ResultBeforeInit.Success);
        Assert.IsType<InvalidOperationException>(ProcessStart.ErrorRaisedBeforeInit);

        TestDatabase.Init();
        // A server-side SQL error comes back as a failed result with an empty list; it does not
        // throw.
        var result = await DB.QueryListAsync<int>("SELECT missing_column FROM velrero.products");
        Assert.False(result.Success);
        Assert.Equal("Npgsql.PostgresException", result.ErrorType);
        Assert.Empty(result.Items);
    }

    [Fact]
    public async Task Product_upsert_get_and_update()
    {
        // Deleting first makes the initial Upsert an insert on every run.
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr IN ('T-UP1', 'T-MISSING')");
        var record = new ProductWebInfoRecord
        {
            Artnr = " T-UP1 ",
            Url = "http://127.0.0.1/p/t-up1",
            Title = "Test product",
            Notification = "Thuisbezorgd voor 3,95",
            MinimumOrderQuantity = 4,
            CanOrder = true,
            IsTrending = true
        };

        // The padded article number is stored trimmed, so Get finds it as "T-UP1".
        Assert.True((await record.Upsert()).Item);
        var stored = (await ProductWebInfoRecord.Get("T-UP1")).Item!;
        Assert.Equal("Test product", stored.Title);
        Assert.Equal(4, stored.MinimumOrderQuantity);
        Assert.True(stored.IsTrending);
        Assert.NotNull(stored.WebInfoUpdatedAt);
        // The bk and dpd flags are derived from the notification text: the first text sets only
        // bk, the second only dpd.
        var flags = TestDatabase.Query<(bool Bk, bool Dpd)>("SELECT bk, dpd FROM velrero.products WHERE artnr = 'T-UP1'").Single();
        Assert.Equal((true, false), flags);

        record.Notification = "Bezorging met de pakketdienst";
        Assert.True((await record.Upsert()).Item);
        flags = TestDatabase.Query<(bool Bk, bool Dpd)>("SELECT bk, dpd FROM velrero.products WHERE artnr = 'T-UP1'").Single();
        Assert.Equal((false, true), flags);

        // The stored text is trimmed, and so is the text that the flags are read from.
        record.Notification = "  Thuisbezorgd voor 3,95";
        Assert.True((await record.Upsert()).Item);
        flags = TestDatabase.Query<(bool Bk, bool Dpd)>("SELECT bk, dpd FROM velrero.products WHERE artnr = 'T-UP1'").Single();
        Assert.Equal((true, false), flags);

        // Updating a missing row is a success with Item false, and it creates no row.
        var missing = await new ProductWebInfoRecord { Artnr = "T-MISSING" }.Update();
        Assert.True(missing.Success);
        Assert.False(missing.Item);
        Assert.Null((await ProductWebInfoRecord.Get("T-MISSING")).Item);
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr LIKE 'T-%'");
    }

    [Fact]
    public async Task Product_cutoffs_split_stale_updated_and_cleared_rows()
    {
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr LIKE 'T-CUT%'");
        // One row sits one minute before the cutoff and one exactly at it.
        var cutoff = new DateTime(2001, 1, 1, 10, 0, 0);
        TestDatabase.Execute(
            """
            INSERT INTO velrero.products (artnr, url, web_info_updated_at) VALUES
                ('T-CUT-BEFORE', 'http://127.0.0.1/before', @Before),
                ('T-CUT-AT', 'http://127.0.0.1/at', @At),
                ('T-CUT-NOURL', '', @Before)
            """,
            new { Before = cutoff.AddMinutes(-1), At = cutoff });

        var stale = (await ProductWebInfoRecord.GetStaleCandidates(cutoff)).Items.Where(item => item.Artnr.StartsWith("T-CUT"));
        var updated = (await ProductWebInfoRecord.GetUpdatedCandidates(cutoff)).Items.Where(item => item.Artnr.StartsWith("T-CUT"));
        // Stale means strictly before the cutoff and updated means at or after it. A row with an
        // empty url is in neither list.
        Assert.Equal(["T-CUT-BEFORE"], stale.Select(item => item.Artnr));
        Assert.Equal(["T-CUT-AT"], updated.Select(item => item.Artnr));

        // Both old rows are cleared, including the one without a url. The second call finds none
        // because clearing also nulls the timestamp.
        Assert.Equal(2, (await ProductWebInfoRecord.ClearOlderThan(cutoff)).Item);
        Assert.Equal(0, (await ProductWebInfoRecord.ClearOlderThan(cutoff)).Item);
        var before = (await ProductWebInfoRecord.Get("T-CUT-BEFORE")).Item!;
        Assert.Equal(string.Empty, before.Url);
        Assert.Null(before.WebInfoUpdatedAt);
        Assert.Equal("http://127.0.0.1/at", (await ProductWebInfoRecord.Get("T-CUT-AT")).Item!.Url);
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr LIKE 'T-%'");
    }

    [Fact]
    public async Task Collection_flags_are_null_where_the_url_is_empty()
    {
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr LIKE 'T-FLAG%'");
        TestDatabase.Execute(
            "INSERT INTO velrero.products (artnr, url) VALUES ('T-FLAG-A', 'http://127.0.0.1/a'), ('T-FLAG-B', '')");

        // A is in the first list and B in the third. B has an empty url, so all three of its flags
        // end up null.
        var result = await ProductWebInfoRecord.UpdateCategoryCollectionFlags(["T-FLAG-A"], [], ["T-FLAG-B"]);

        Assert.True(result.Success);
        var a = (await ProductWebInfoRecord.Get("T-FLAG-A")).Item!;
        var b = (await ProductWebInfoRecord.Get("T-FLAG-B")).Item!;
        Assert.Equal((true, false, false), (a.IsTrending, a.IsNieuw, a.IsActies));
        Assert.Equal((null, null, null), (b.IsTrending, b.IsNieuw, b.IsActies));
        TestDatabase.Execute("DELETE FROM velrero.products WHERE artnr LIKE 'T-%'");
    }

    [Fact]
    public async Task Dictionary_values_are_replaced_and_read_normalized()
    {
        // A blank table name is refused, both for writing and for reading.
        Assert.False((await DictionaryValueRecord.ReplaceColumnValues(" ", "color", ["x"])).Success);
        Assert.False((await DictionaryValueRecord.GetValuesMap("")).Success);

        await DictionaryValueRecord.ReplaceColumnValues("test_table", "Color", ["Old"]);
        // Table and column names match ignoring case. Values are trimmed, blanks are dropped and
        // case duplicates merge: four inputs store 2, and the earlier "Old" is gone.
        var replaced = await DictionaryValueRecord.ReplaceColumnValues("TEST_TABLE", "color", [" Rood", "rood", "", "Blauw "]);
        Assert.Equal(2, replaced.Item);

        var map = (await DictionaryValueRecord.GetValuesMap("test_table")).Item!;
        // The lookup by "COLOR" finds the column written as "Color" and "color", and the values
        // come back as "Blauw", "Rood".
        Assert.Equal(["Blauw", "Rood"], map["COLOR"]);
    }

    [Fact]
    public async Task Product_web_images_are_replaced_per_article()
    {
        TestDatabase.Init();
        ProductWebImageRecord Image(int number) => new() { ArticleNumber = "T-IMG", ImageNo = number, ImageUrlTemplate = $"http://127.0.0.1/pub/cdn/T-IMG/{{size}}/{number}.png" };

        Assert.True((await ProductWebImageRecord.ReplaceArticle("T-IMG", [Image(1), Image(2), Image(3)])).Item);
        // The second replace removes images 1 and 3 and keeps only 2.
        Assert.True((await ProductWebImageRecord.ReplaceArticle("T-IMG", [Image(2)])).Item);
        Assert.Equal([2], TestDatabase.Query<int>("SELECT image_no FROM velrero.product_web_images WHERE artnr = 'T-IMG'"));

        // A duplicate image number fails the insert, and the delete before it is not committed.
        var failed = await ProductWebImageRecord.ReplaceArticle("T-IMG", [Image(5), Image(5)]);
        Assert.False(failed.Success);
        Assert.NotNull(failed.ErrorType);
        // The rows committed by the earlier replace are unchanged.
        Assert.Equal([2], TestDatabase.Query<int>("SELECT image_no FROM velrero.product_web_images WHERE artnr = 'T-IMG'"));
    }

    [Fact]
    public async Task Worker_registration_keeps_stored_values_and_drops_unlisted_parameters()
    {
        // The stored parameters must exist before registration for the merge to be tested.
        TestDatabase.Execute(
            "INSERT INTO velrero.worker_info (name, parameters) VALUES ('T-Register', CAST(@Json AS jsonb)) ON CONFLICT (name) DO UPDATE SET parameters = EXCLUDED.parameters",
            new { Json = """[{"Parametr":"KEEP","Value":"stored"},{"Parametr":"GONE","Value":"old"}]""" });
        var record = new WorkerInfoRecord
        {
            Name = "T-Register",
            Title = "Registration test",
            Parameters = JsonSerializer.SerializeToElement(new List<WorkerParameter>
            {
                new() { Parametr = "keep", Value = "default" },
                new() { Parametr = "NEW", Value = "fresh" }
            })
        };

        // Registration keeps the stored value of a parameter whose name matches ignoring case, but
        // uses the declared spelling. It drops GONE and adds NEW with its default.
        Assert.True((await WorkerInfoRecord.RegisterAsync(record)).Success);

        // Get trims the name before looking it up.
        var stored = (await WorkerInfoRecord.Get(" T-Register ")).Item!;
        var parameters = stored.Parameters.Deserialize<List<WorkerParameter>>()!;
        Assert.Equal(["keep=stored", "NEW=fresh"], parameters.Select(item => $"{item.Parametr}={item.Value}"));
        Assert.Equal("Registration test", stored.Title);
        TestDatabase.Execute("DELETE FROM velrero.worker_info WHERE name = 'T-Register'");
    }

    [Fact]
    public void Application_name_is_cut_at_63_characters()
    {
        var info = new DbClientSessionInfo
        {
            ApplicationName = new string('a', 30),
            ApplicationVersion = "1.2.3|beta-build-0000042",
            InstanceId = "HOST NAME WITH MANY PARTS",
            OsVersion = new string('o', 30)
        };

        var name = info.BuildDatabaseApplicationName();

        // The result is 63 characters: 20 + "|" + 18 + "|" + 12 + "|" + 10. The version loses its
        // "|", spaces become "-", and 63 is PostgreSQL's limit for application_name.
        Assert.Equal(new string('a', 20) + "|1.2.3beta-build-00|HOST-NAME-WI|" + new string('o', 10), name);
    }

    [Fact]
    public async Task Service_records_from_the_service_functions()
    {
        TestDatabase.Execute("DELETE FROM velrero.windows_services WHERE name LIKE 'T-%'");
        // The worker's service row is reset to Stopped, so Continue below is refused.
        TestDatabase.Execute("UPDATE velrero.windows_services SET state = 'Stopped' WHERE name = 'Velrero.Worker.WebSync'");
        TestDatabase.Execute(
            "INSERT INTO velrero.windows_services (name, display_name, state) VALUES ('T-Nameless', NULL, 'Stopped'), ('T-First', '  AAA', 'Stopped')");

        var all = (await ServiceRecord.GetAll(100)).Items.Select(item => item.Name).ToList();
        Assert.Equal("T-First", all[0]);
        Assert.Equal("T-Nameless", all[^1]);
        Assert.Single((await ServiceRecord.GetAll(1)).Items);

        Assert.Equal("Website Product Data Import", (await ServiceRecord.Get("Velrero.Worker.WebSync")).Item!.DisplayName);
        // Get matches the name exactly, while GetByServiceName trims and ignores case.
        Assert.Null((await ServiceRecord.Get("velrero.worker.websync")).Item);
        Assert.Equal("Velrero.Worker.WebSync", (await ServiceRecord.GetByServiceName(" velrero.worker.websync ")).Item!.Name);

        var errors = 0;
        void CountError(Exception _) => errors++;
        // A blank name is refused with a failed result before any database call, so OnError is
        // never raised.
        DB.OnError += CountError;
        var blank = await ServiceRecord.GetByServiceName("  ");
        DB.OnError -= CountError;
        Assert.False(blank.Success);
        Assert.Equal(0, errors);

        var refused = await ServiceRecord.ContinueByServiceName("Velrero.Worker.WebSync");
        Assert.False(refused.Success);
        // The refusal message names the current state.
        Assert.Contains("Stopped", refused.ErrorMessage);
        Assert.True((await ServiceRecord.StartByServiceName("Velrero.Worker.WebSync")).Success);
        Assert.Equal("Running", (await ServiceRecord.GetByServiceName("Velrero.Worker.WebSync")).Item!.State);
        TestDatabase.Execute("DELETE FROM velrero.windows_services WHERE name LIKE 'T-%'");
        // The worker's row is put back to Stopped and not started, for the other tests.
        TestDatabase.Execute("UPDATE velrero.windows_services SET state = 'Stopped', started = FALSE WHERE name = 'Velrero.Worker.WebSync'");
    }

    [Fact]
    public async Task Messages_are_listened_to_and_sent()
    {
        TestDatabase.Init();
        // Starting without any channel throws ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => new MessagesService().StartAsync());

        await using var listener = new MessagesService();
        var received = new List<MessageEventArgs>();
        var arrived = new SemaphoreSlim(0);
        listener.NotificationReceived += (_, args) =>
        {
            // The handler runs on another thread, so the list is guarded.
            lock (received) received.Add(args);
            arrived.Release();
        };
        // Both channels are listened to, so instance messages arrive here too.
        await listener.StartAsync("t_messages", "instance_node1");

        // The given sender is overwritten and arrives as "velrero".
        await new MessagesService().NotifyAsync("t_messages", new Message { Sender = "forged", Title = "Hi", Text = "Body" });
        // " Node1 " is trimmed and lowercased into channel "instance_node1". The empty action
        // arrives as "message".
        await new MessagesService().NotifyInstanceAsync(" Node1 ", new Message { Title = "To instance", Action = "" });
        // A payload that is not a message object arrives as the message text, with the raw payload
        // kept.
        TestDatabase.Execute("SELECT pg_notify('t_messages', 'plain text')");
        // Three notifications are expected, each within 10 seconds.
        for (var i = 0; i < 3; i++)
        {
            Assert.True(await arrived.WaitAsync(TimeSpan.FromSeconds(10)));
        }

        var first = received.Single(item => item.Notification.Title == "Hi");
        Assert.Equal("velrero", first.Notification.Sender);
        Assert.Equal("Body", first.Notification.Text);
        var toInstance = received.Single(item => item.Notification.Title == "To instance");
        Assert.Equal("instance_node1", toInstance.Channel);
        Assert.Equal("message", toInstance.Notification.Action);
        Assert.Equal("plain text", received.Single(item => item.RawPayload == "plain text").Notification.Text);
    }
}
