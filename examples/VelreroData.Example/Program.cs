// A short tour of the data library on the local database (bash scripts/local-db.sh): the services
// and one service's state changes, the workers, the products' dictionary values, and a message.
using Velrero.Data.Database;
using Velrero.Data.Messages;
using Velrero.Data.Records;

const string serviceName = "Velrero.Worker.WebSync";
DB.InitPostgreSQL("127.0.0.1", 5432, "velrero", "velrero", "velrero");

var services = await ServiceRecord.GetAll(100);
Console.WriteLine(services.Success ? $"Services ({services.Count}):" : $"Services failed: {services.ErrorMessage}");
foreach (var service in services.Items)
{
    Console.WriteLine($"  {service.Name} ({service.DisplayName}): {service.State}");
}

await ShowAction("Start", ServiceRecord.StartByServiceName(serviceName));
await ShowAction("Pause", ServiceRecord.PauseByServiceName(serviceName));
// Stopping again leaves the stand-in as it was, so the example can be run again.
await ShowAction("Stop", ServiceRecord.StopByServiceName(serviceName));

var workers = await WorkerInfoRecord.GetAll();
Console.WriteLine($"Workers ({workers.Count}):");
foreach (var worker in workers.Items)
{
    Console.WriteLine($"  {worker.Name}: {worker.Status} {worker.ProgressInfo}");
}

var values = await DictionaryValueRecord.GetValuesMap("products");
Console.WriteLine($"Dictionary values of products ({values.Item?.Count ?? 0} columns):");
foreach (var (column, columnValues) in values.Item ?? new Dictionary<string, string[]>())
{
    Console.WriteLine($"  {column}: {string.Join(" | ", columnValues)}");
}

var received = new TaskCompletionSource<MessageEventArgs>();
DB.Notifications.NotificationReceived += (_, args) => received.TrySetResult(args);
await DB.Notifications.StartAsync(MessagesService.GlobalMessagesChannel);
await DB.Notifications.NotifyAsync(MessagesService.GlobalMessagesChannel, new Message { Title = "Hello", Text = "Sent by the example." });
var message = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
Console.WriteLine($"Received on {message.Channel} from {message.Notification.Sender}: {message.Notification.Title}: {message.Notification.Text}");
await DB.Notifications.StopAsync();

async Task ShowAction(string verb, Task<DB.SingleResult<bool>> action)
{
    var result = await action;
    var state = (await ServiceRecord.GetByServiceName(serviceName)).Item?.State;
    Console.WriteLine($"{verb} {serviceName}: {(result.Success ? "done" : result.ErrorMessage)}; state {state}");
}
