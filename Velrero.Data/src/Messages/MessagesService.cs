/*
 * Publishes and receives messages over PostgreSQL LISTEN/NOTIFY. A single long-lived connection
 * listens on the requested channels and raises NotificationReceived for each payload, while
 * NotifyAsync opens a fresh connection for every send. StartAsync and StopAsync swap the shared
 * listener fields under one semaphore, and StopAsync detaches and cancels before it awaits the
 * loop and disposes. Outgoing messages are copied, given a default Action, serialized to JSON, and
 * have Sender overwritten by the server. Failures in the wait loop or the notification handler are
 * passed to ListenerError rather than thrown.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

using Velrero.Data.Database;

using Npgsql;

namespace Velrero.Data.Messages;

public sealed class MessagesService : IAsyncDisposable
{
    public const string GlobalMessagesChannel = "global";
    /// <summary>
    /// GetInstanceChannel trims and lowercases the id after this prefix, so " Node1 " becomes
    /// "instance_node1".
    /// </summary>
    private const string InstanceChannelPrefix = "instance_";

    /// <summary>
    /// Case-insensitive matching lets the server-inserted "Sender" key and other keys bind whatever
    /// their casing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    /// <summary>
    /// Guards _cts, _listenerTask and _listenerConnection; StartAsync holds it across the LISTEN
    /// commands, so concurrent starts run one after another.
    /// </summary>
    private readonly SemaphoreSlim _sync = new(1, 1);
    private CancellationTokenSource? _cts;
    private Task? _listenerTask;
    private NpgsqlConnection? _listenerConnection;

    public event EventHandler<MessageEventArgs>? NotificationReceived;
    public event EventHandler<Exception>? ListenerError;

    /// <summary>
    /// This is false once the loop has faulted or been cancelled, which lets StartAsync build a new
    /// listener after a failure.
    /// </summary>
    public bool IsRunning => _listenerTask is { IsCompleted: false };

    public async Task StartAsync(params string[] channels)
    {
        if (channels == null || channels.Length == 0)
            throw new ArgumentException("At least one channel is required.", nameof(channels));

        await _sync.WaitAsync().ConfigureAwait(false);
        try
        {
            if (IsRunning)
                return;

            // What a faulted loop or a failed start left behind is released before it is replaced.
            if (_listenerConnection is not null)
            {
                _listenerConnection.Notification -= ListenerConnection_Notification;
                await _listenerConnection.DisposeAsync().ConfigureAwait(false);
            }

            _cts?.Dispose();
            _cts = new CancellationTokenSource();
            _listenerConnection = DB.OpenNpgsqlConnection();
            _listenerConnection.Notification += ListenerConnection_Notification;

            // Blank names are skipped, and of names equal ignoring case only the first is listened
            // to; if every name is blank the loop still starts with no subscriptions.
            foreach (string channel in channels
                         .Where(x => !string.IsNullOrWhiteSpace(x))
                         .Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // LISTEN takes an identifier, not a parameter, so the name is quoted;
                // QuoteIdentifier doubles embedded quotes.
                await using var command = new NpgsqlCommand($"LISTEN {QuoteIdentifier(channel)};", _listenerConnection);

                await command.ExecuteNonQueryAsync(_cts.Token).ConfigureAwait(false);
            }

            // The loop is not awaited here; the stored task is what IsRunning and StopAsync
            // observe.
            _listenerTask = RunListenerLoopAsync(_listenerConnection, _cts.Token);
        }
        finally
        {
            _sync.Release();
        }
    }

    public async Task StopAsync()
    {
        await _sync.WaitAsync().ConfigureAwait(false);
        Task? listenerTask;
        CancellationTokenSource? cts;
        NpgsqlConnection? connection;

        try
        {
            // The fields are copied and cleared under the lock, and teardown happens after
            // release, so awaiting the loop never blocks other Start or Stop calls.
            listenerTask = _listenerTask;
            cts = _cts;
            connection = _listenerConnection;

            _listenerTask = null;
            _cts = null;
            _listenerConnection = null;
        }
        finally
        {
            _sync.Release();
        }

        if (connection is not null)
            connection.Notification -= ListenerConnection_Notification;

        // Cancelling wakes WaitAsync; the loop swallows that cancellation, so the await below
        // normally completes without throwing.
        cts?.Cancel();

        if (listenerTask is not null)
        {
            try
            {
                await listenerTask.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Normal shutdown path.
            }
        }

        // Disposal waits until the loop has finished, so the connection is never disposed while
        // WaitAsync is still using it.
        if (connection is not null)
            await connection.DisposeAsync().ConfigureAwait(false);

        cts?.Dispose();
    }

    public Task NotifyInstanceAsync(string instanceId, Message notification, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);
        ArgumentNullException.ThrowIfNull(notification);

        return NotifyAsync(GetInstanceChannel(instanceId), notification, ct);
    }

    public static string GetInstanceChannel(string instanceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(instanceId);

        return $"{InstanceChannelPrefix}{instanceId.Trim().ToLowerInvariant()}";
    }

    public async Task NotifyAsync(string channel, Message notification, CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(channel);
        ArgumentNullException.ThrowIfNull(notification);

        string payload = JsonSerializer.Serialize(PrepareOutgoing(notification), JsonOptions);

        await using var connection = DB.OpenNpgsqlConnection();
        // jsonb_set replaces any caller-supplied Sender with the database role name before the
        // text is sent.
        await using var command = new NpgsqlCommand("SELECT pg_notify(@channel, jsonb_set(@payload::jsonb, '{Sender}', to_jsonb(current_user::text))::text);", connection);

        command.Parameters.AddWithValue("channel", channel);
        command.Parameters.AddWithValue("payload", payload);

        await command.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync().ConfigureAwait(false);
        // StopAsync runs first because it needs the semaphore; any call after this point fails on
        // the disposed semaphore.
        _sync.Dispose();
    }

    private async Task RunListenerLoopAsync(NpgsqlConnection connection, CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                await connection.WaitAsync(ct).ConfigureAwait(false);

                // Notification events are raised by Npgsql's internal wait loop.
                // We keep this explicit WaitAsync call so cancellation/disposal behaves predictably.
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Normal shutdown path.
        }
        catch (Exception ex)
        {
            // The task then completes normally, so IsRunning becomes false and the next StartAsync
            // disposes this connection.
            ListenerError?.Invoke(this, ex);
        }
    }

    private void ListenerConnection_Notification(object? sender, NpgsqlNotificationEventArgs args)
    {
        try
        {
            // Exceptions from parsing or from subscribers are reported here so they do not escape
            // into the wait loop.
            Message notification = Deserialize(args.Payload);

            NotificationReceived?.Invoke(
                this,
                new MessageEventArgs(
                    channel: args.Channel,
                    processId: args.PID,
                    rawPayload: args.Payload,
                    notification: notification
                )
            );
        }
        catch (Exception ex)
        {
            ListenerError?.Invoke(this, ex);
        }
    }

    private static Message Deserialize(string payload)
    {
        if (string.IsNullOrWhiteSpace(payload))
            return new Message();

        try
        {
            // A JSON "null" payload yields an empty Message; text that is not valid JSON is kept
            // whole in Text.
            return JsonSerializer.Deserialize<Message>(payload, JsonOptions) ?? new Message();
        }
        catch
        {
            return new Message
            {
                Text = payload,
            };
        }
    }

    private static Message PrepareOutgoing(Message notification)
    {
        // The copy keeps the caller's Message unchanged when Action is defaulted.
        var outgoing = Clone(notification);

        if (string.IsNullOrWhiteSpace(outgoing.Action))
            outgoing.Action = "message";

        return outgoing;
    }

    private static Message Clone(Message source)
    {
        return new Message
        {
            Action = source.Action,
            Title = source.Title,
            Text = source.Text,
            Sender = source.Sender,
        };
    }

    private static string QuoteIdentifier(string value)
    {
        // For example, a"b becomes "a""b".
        return "\"" + value.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
    }
}
