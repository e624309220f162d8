namespace LMANHelper.Parser
{
    using System;
    using System.Text.RegularExpressions;

    /// <summary>
    /// One received syslog message.
    /// </summary>
    public class StandartSyslog
    {
        public StandartSyslog(string sourceIPAddress, string sourceName, string message)
        {
            this.SourceIPAddress = sourceIPAddress;
            this.SourceName = sourceName;
            this.Received = DateTime.Now;
            // Facility and severity come from the <PRI> prefix; without one, RFC 3164 gives 13
            // (user.notice).
            Match pri = Regex.Match(message, @"^<(\d{1,3})>");
            int priority = pri.Success ? int.Parse(pri.Groups[1].Value) : 13;
            this.Facility = priority / 8;
            this.Severity = priority % 8;
            this.Text = message.Substring(pri.Length).TrimEnd('\r', '\n', '\0');
        }

        public string SourceIPAddress { get; }

        public string SourceName { get; }

        public DateTime Received { get; }

        public int Facility { get; }

        public int Severity { get; }

        public string Text { get; }

        /// <summary>
        /// The one line that is stored, forwarded and written to file.
        /// </summary>
        public override string ToString() =>
            this.Received.ToString("dd.MM.yyyy HH:mm:ss") + " " + this.SourceIPAddress + " " + this.SourceName + " facility=" + this.Facility + " severity=" + this.Severity + " " + this.Text;
    }
}
