namespace Velrero.Data.Messages
{
    /// <summary>
    /// Заготовка стандартного сообщения UI: Title + Text.
    /// </summary>
    public sealed class Message
    {
        public string Sender { get; set; } = string.Empty;
        /// <summary>
        /// Title and Text have no initializer and start as null; Action defaults to "message".
        /// </summary>
        public string Title { get; set; }
        public string Text { get; set; }
        public string Action { get; set; } = "message";
    }
}
