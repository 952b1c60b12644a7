/*
 * Holds the data of one plain text mail, which SOLNOTECSmtp.Send validates and turns into headers
 * and a base64 body.
 */
using System.Collections.Generic;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A single plain text message.
    /// </summary>
    public class SOLNOTECSmtpMessage
    {
        private string from = string.Empty;
        private string fromName = string.Empty;
        /// <summary>
        /// Send issues RCPT TO for each entry and needs at least one accepted recipient.
        /// </summary>
        private List<string> to = new List<string>();
        private string replyTo = string.Empty;
        private string subject = string.Empty;
        private string body = string.Empty;
        /// <summary>
        /// buildMessage reads only the sign, so any positive value marks high and any negative
        /// value marks low.
        /// </summary>
        private int priority;

        public string From { get => from; set => from = value; }
        public string FromName { get => fromName; set => fromName = value; }
        public List<string> To { get => to; set => to = value; }
        public string ReplyTo { get => replyTo; set => replyTo = value; }
        public string Subject { get => subject; set => subject = value; }
        public string Body { get => body; set => body = value; }

        /// <summary>
        /// Delivery priority, 0 normal, 1 high, -1 low.
        /// </summary>
        public int Priority { get => priority; set => priority = value; }
    }
}
