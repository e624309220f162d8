/*
 * Runs one UDP socket in a blocking receive loop and handles each datagram by receiver type.
 * Syslog datagrams from configured sources are parsed, stored in the database, and raised through
 * SyslogMessageReceived. UI datagrams carry the codes "200", "201" and "202", which record the
 * client endpoint or raise events. SendToClient uses the same socket to forward a line to the
 * endpoint that last sent "200". WriteToFile moves the stored records into a file. StopReceive
 * clears the loop flag before it closes the socket, so the exception from the blocked Receive is
 * not logged.
 */
namespace LogWorker
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using LMANHelper;
    using LMANHelper.Database;
    using LMANHelper.Parser;

    public enum ReceiverTypes
    {
        SYSLOG_RECEIVER,
        UI_RECEIVER
    }

    public class UdpReceiver
    {
        private readonly UdpClient socket;
        private readonly ReceiverTypes receiverType;
        /// <summary>
        /// Volatile because StopReceive runs on a different thread from the loop that reads this
        /// flag.
        /// </summary>
        private volatile bool receiving = true;
        /// <summary>
        /// Set only when "200" arrives. Nothing in this class clears it; "202" only raises an
        /// event.
        /// </summary>
        private IPEndPoint client;

        /// <summary>
        /// The syslog receiver binds all local interfaces on SyslogServerPort.
        /// </summary>
        public UdpReceiver(ReceiverTypes receiverType)
            : this(new IPEndPoint(IPAddress.Any, Configurations.con.SyslogServerPort), receiverType)
        {
        }

        /// <summary>
        /// IPAddress.Parse throws FormatException if the configured address is malformed, so the
        /// receiver is never created.
        /// </summary>
        public UdpReceiver(ConfigParameters.IPAndPort server, ReceiverTypes receiverType)
            : this(new IPEndPoint(IPAddress.Parse(server.IPAddress), server.Port), receiverType)
        {
        }

        private UdpReceiver(IPEndPoint localEndPoint, ReceiverTypes receiverType)
        {
            this.socket = new UdpClient(localEndPoint);
            this.receiverType = receiverType;
        }

        public event EventHandler<StandartSyslog> SyslogMessageReceived;

        public event EventHandler ClientConnectMessageReceived;

        public event EventHandler HearthBeatMessageReceived;

        public event EventHandler ClientDisconnectMessageReceived;

        /// <summary>
        /// Receives until StopReceive closes the socket; an exception while handling one datagram
        /// is logged, and receiving goes on.
        /// </summary>
        public void StartReceive()
        {
            while (this.receiving)
            {
                try
                {
                    IPEndPoint sender = null;
                    // Receive blocks, then fills sender with the datagram's source endpoint. The
                    // bytes are decoded as UTF-8.
                    string message = Encoding.UTF8.GetString(this.socket.Receive(ref sender));
                    if (this.receiverType == ReceiverTypes.UI_RECEIVER)
                    {
                        // UI codes are trimmed so that "200" followed by a newline still matches.
                        // Syslog text is passed on untrimmed, because StandartSyslog strips
                        // trailing CR, LF and NUL itself.
                        this.HandleClientMessage(message.Trim(), sender);
                    }
                    else
                    {
                        this.HandleSyslogMessage(message, sender);
                    }
                }
                catch (Exception ex)
                {
                    // Once StopReceive has cleared the flag, the exception thrown by the closed
                    // socket is expected. It is not logged, and the loop then ends.
                    if (this.receiving)
                    {
                        Helper.LogIt(this, ex.ToString());
                    }
                }
            }
        }

        public void StopReceive()
        {
            this.receiving = false;
            // Close must come after the flag is cleared. Otherwise the loop would log the
            // resulting exception and keep calling Receive on a closed socket.
            this.socket.Close();
        }

        public void SendToClient(StandartSyslog syslog)
        {
            // The endpoint is copied to a local so that a concurrent "200" cannot change it
            // between the null check and the send.
            IPEndPoint uiClient = this.client;
            if (uiClient != null)
            {
                byte[] line = Encoding.UTF8.GetBytes(syslog.ToString());
                // The reply goes out from the bound server socket, so the UI client sees it arrive
                // from the port it sent its codes to.
                this.socket.Send(line, line.Length, uiClient);
            }
        }

        // Deletes only the records written, not those that arrive meanwhile.
        public void WriteToFile()
        {
            List<KeyValuePair<long, string>> records = DatabaseHelper.ReadRecords();
            if (records.Count == 0)
            {
                return;
            }
            File.WriteAllLines(Path.Combine(Configurations.con.TIBApplicationLogFolderPath, "Syslog_" + DateTime.Now.ToString("ddMMyyyyHHmmss") + ".txt"), records.Select(record => record.Value));
            // Record ids are assigned in increasing order. If ids 1 to 5 were read and id 6
            // arrives during the write, deleting Id <= 5 leaves record 6 for the next run.
            DatabaseHelper.DeleteRecordsUpTo(records.Last().Key);
        }

        private void HandleSyslogMessage(string message, IPEndPoint sender)
        {
            // This is an exact string comparison of the trimmed configured address with the
            // sender's address text. A datagram from any other address is dropped without being
            // stored.
            ConfigParameters.IPAndPort source = Configurations.con.SourcesToListen.FirstOrDefault(ipp => ipp.IPAddress.Trim() == sender.Address.ToString());
            if (source != null)
            {
                StandartSyslog syslog = new StandartSyslog(sender.Address.ToString(), source.ServerName, message);
                // The record is stored before the event is raised. If a handler throws, the loop
                // logs the exception, but the record is already kept.
                DatabaseHelper.AddRecord(syslog.ToString());
                this.SyslogMessageReceived?.Invoke(this, syslog);
            }
        }

        // The codes of the service's custom commands: connect, heartbeat, disconnect.
        private void HandleClientMessage(string message, IPEndPoint sender)
        {
            // Any other text is ignored.
            switch (message)
            {
                case "200":
                    this.client = sender;
                    this.ClientConnectMessageReceived?.Invoke(this, EventArgs.Empty);
                    break;

                case "201":
                    this.HearthBeatMessageReceived?.Invoke(this, EventArgs.Empty);
                    break;

                case "202":
                    this.ClientDisconnectMessageReceived?.Invoke(this, EventArgs.Empty);
                    break;
            }
        }
    }
}
