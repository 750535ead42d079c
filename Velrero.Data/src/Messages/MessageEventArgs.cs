/*
 * Carries one message event to handlers: the channel, the process id, the raw payload text and a
 * parsed Message, all set once by the constructor and read-only afterwards.
 */
using System;

namespace Velrero.Data.Messages
{
    public sealed class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string channel, int processId, string rawPayload, Message notification)
        {
            Channel = channel;
            ProcessId = processId;
            RawPayload = rawPayload;
            Notification = notification;
        }

        public string Channel { get; }
        public int ProcessId { get; }
        public string RawPayload { get; }

        public Message Notification { get; }
    }
}
