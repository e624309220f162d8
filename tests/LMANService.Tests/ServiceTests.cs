/*
 * Runs the service in-process through TestService, which subclasses LMANService to call its
 * protected OnStart, OnCustomCommand and OnStop. TestService also uses reflection to read private
 * fields and to fire timer handlers directly. The tests talk to the service over loopback UDP:
 * syslog goes to port 514, UI codes to 5140, and TFTP to 69. xUnit builds one TestService for the
 * whole class and a new ServiceTests instance for each test, so each test's GUID mark separates
 * its records from those of other tests. A test that stops the service restarts it before it
 * returns. Each send sleeps for 300 ms so the receiver thread has time to handle the datagram.
 */
namespace LMANHelper.Tests
{
    using System;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using LMANHelper.Database;
    using LogWorker;
    using Xunit;

    // Started once for the run, since OnStop leaves the TFTP server on port 69.
    public class TestService : LMANService, IDisposable
    {
        public TestService()
        {
            this.Start();
        }

        public void Start(bool wait = true)
        {
            this.OnStart(null);
            // Polls every 50 ms while CheckPortBind reports true for 514 or 5140, which is the
            // value the tests expect once the receivers have stopped. Passing wait=false skips the
            // poll for a start that is meant to fail.
            while (wait && (Helper.CheckPortBind(514) || Helper.CheckPortBind(5140)))
            {
                Thread.Sleep(50);
            }
        }

        public void Command(int command) => this.OnCustomCommand(command);

        /// <summary>
        /// If the field name is wrong, GetField returns null and GetValue then throws
        /// NullReferenceException.
        /// </summary>
        public object Field(string name) => typeof(LMANService).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(this);

        /// <summary>
        /// Calls the handler with a null sender and null event args, so it runs once,
        /// synchronously, on the test thread.
        /// </summary>
        public void Tick(string timerHandler) => typeof(LMANService).GetMethod(timerHandler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(this, new object[] { null, null });

        /// <summary>
        /// xUnit disposes the fixture after the class's last test, and this stops the service.
        /// </summary>
        public new void Dispose() => this.OnStop();
    }

    public class ServiceTests : IClassFixture<TestService>
    {
        private readonly TestService service;
        /// <summary>
        /// Read when each test instance is built, which is after the fixture's OnStart has loaded
        /// the configuration.
        /// </summary>
        private readonly string tib = Configurations.con.TIBApplicationLogFolderPath;
        private readonly string mark = Guid.NewGuid().ToString("N");

        public ServiceTests(TestService service)
        {
            this.service = service;
        }

        [Fact]
        public void StartOpensEverythingAndStopClosesTheReceivers()
        {
            Assert.True(File.Exists(Configurations.AppMainPath + "LMAN.db"));
            Assert.True(FirewallHelper.Instance.HasAuthorization(Configurations.AppMainPath + "LMANService.exe"));
            // The TFTP server holds port 69 while the service runs.
            Assert.False(Helper.CheckPortBind(69));
            Assert.True(((System.Timers.Timer)this.service.Field("archiveTimer")).Enabled);
            this.service.Stop();
            Thread.Sleep(300);
            Assert.True(Helper.CheckPortBind(514) && Helper.CheckPortBind(5140));
            // A receiver that cannot bind stops the service; an unstarted one stops too.
            using (Socket holder = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp) { ExclusiveAddressUse = true })
            {
                // ExclusiveAddressUse keeps the service from sharing port 514, so its syslog
                // receiver fails to bind during this start.
                holder.Bind(new IPEndPoint(IPAddress.Any, 514));
                this.service.Start(false);
                Thread.Sleep(300);
            }
            // Port 5140 is free as well, so one receiver failing to bind stops both receivers.
            Assert.True(Helper.CheckPortBind(5140));
            new LMANService().Stop();
            // Restarted so that later tests find the service running.
            this.service.Start();
        }

        [Fact]
        public void LogLinesReadInEnglish()
        {
            string log = File.ReadAllText(Configurations.AppMainPath + "LMANService.log");
            Assert.Contains("Reading the configuration file", log);
            Assert.DoesNotContain("LMANService_", log);
        }

        [Fact]
        public void SyslogFromASourceIsStoredAndFromOtherAddressesNot()
        {
            // "<34>" gives facility 34 / 8 = 4 and severity 34 % 8 = 2.
            Send("<34>stored" + this.mark);
            // Without a PRI prefix, the priority is 13, which gives facility 1 and severity 5.
            Send("plain" + this.mark);
            Send("dropped" + this.mark, "127.0.0.2");
            string[] lines = DatabaseHelper.ReadRecords().Select(record => record.Value).Where(line => line.Contains(this.mark)).ToArray();
            Assert.Equal(2, lines.Length);
            // Records come back ordered by id, so lines[0] holds the first datagram sent.
            Assert.EndsWith("127.0.0.1 Router facility=4 severity=2 stored" + this.mark, lines[0]);
            Assert.EndsWith("facility=1 severity=5 plain" + this.mark, lines[1]);
        }

        [Fact]
        public void MidnightWriteMovesTheStoredRecordsToAFile()
        {
            Send("midnight" + this.mark);
            ((UdpReceiver)this.service.Field("SyslogServer")).WriteToFile();
            Assert.Contains(Directory.GetFiles(this.tib, "Syslog_*.txt"), file => File.ReadAllText(file).Contains("midnight" + this.mark));
            Assert.DoesNotContain(DatabaseHelper.ReadRecords(), record => record.Value.Contains(this.mark));
        }

        [Fact]
        public void UiClientGetsSyslogAfterConnectAndNoneAfterDisconnect()
        {
            using (UdpClient ui = Client("127.0.0.1"))
            {
                // Sent from the ui socket, so that socket's endpoint becomes the one that
                // forwarded lines are sent to.
                Send("200", port: 5140, from: ui);
                Send("one" + this.mark);
                Assert.EndsWith("one" + this.mark, Receive(ui));
                Send("202", port: 5140, from: ui);
                Send("two" + this.mark);
                // Receive gives null when the 1-second timeout passes with nothing received.
                Assert.Null(Receive(ui));
            }
        }

        [Fact]
        public void CustomCommandsActAsTheUdpMessages()
        {
            using (UdpClient ui = Client("127.0.0.1"))
            {
                Send("200", port: 5140, from: ui);
                // Custom command 202 acts as the UDP disconnect code would.
                this.service.Command(202);
                Send("a" + this.mark);
                Assert.Null(Receive(ui));
                this.service.Command(200);
                Send("b" + this.mark);
                Assert.EndsWith("b" + this.mark, Receive(ui));
                // The heartbeat window lapses; a heartbeat opens it again.
                this.service.Tick("HearthBeatTimer_Elapsed");
                Send("c" + this.mark);
                Assert.Null(Receive(ui));
                this.service.Command(201);
                Send("d" + this.mark);
                Assert.EndsWith("d" + this.mark, Receive(ui));
                // Disconnects the client so that later tests' syslog is not forwarded to this
                // closed socket.
                this.service.Command(202);
            }
        }

        [Fact]
        public void TftpFileFromTheSourceLandsInTibAndOthersAreRefused()
        {
            // Forty copies of the 32-character mark make 1280 bytes, sent as blocks of 512, 512
            // and 256 bytes. The last reply is then ACK 3, whose second byte is 4.
            byte[] data = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Repeat(this.mark, 40)));
            Assert.Equal(4, Put(this.mark, data, "127.0.0.1")[1]);
            Thread.Sleep(300);
            string landed = Directory.GetFiles(this.tib, "Router_*.txt").Single(file => File.ReadAllBytes(file).SequenceEqual(data));
            // The stored file is named after the source, followed by 17 digits.
            Assert.Matches(@"Router_\d{17}\.txt$", landed);
            // The requested filename is not used as a file under Logs.
            Assert.False(File.Exists(Path.Combine(Configurations.AppMainPath, "Logs", this.mark)));
            // The 0, 5, 0, 2 reply is an ERROR packet with code 2, access violation, for a name
            // that climbs out of the folder.
            Assert.Equal(new byte[] { 0, 5, 0, 2 }, Put(@"..\x", data, "127.0.0.1").Take(4));
            File.WriteAllText(Path.Combine(Configurations.AppMainPath, "Logs", this.mark), "");
            // An existing file with that name under Logs gets ERROR code 6, file already exists.
            Assert.Equal(new byte[] { 0, 5, 0, 6 }, Put(this.mark, data, "127.0.0.1").Take(4));
            // A sender that is not a source gets no reply, so Receive times out after 1 second and
            // throws SocketException.
            Assert.Throws<SocketException>(() => Put("other", data, "127.0.0.2"));
        }

        [Fact]
        public void ArchiveTickStartsTheSignerWhenItIsNotRunning()
        {
            // With the state file gone, the property reads false, which the next assert checks.
            File.Delete(Path.Combine(Path.GetTempPath(), "sc-IpLogImzalayici.state"));
            Assert.False(Helper.IsIpLogImzalayiciRunning);
            this.service.Tick("ArchiveTimer_Elapsed");
            Assert.True(Helper.IsIpLogImzalayiciRunning);
        }

        [Fact]
        public void HourChangeArchivesTheTibFilesUnderThePreviousHour()
        {
            string file = Path.Combine(this.tib, this.mark);
            File.WriteAllText(file, this.mark);
            DateTime previousHour = DateTime.Now.AddHours(-1);
            // Setting lastHour one hour back makes the tick see an hour change.
            typeof(LMANService).GetField("lastHour", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(this.service, previousHour);
            this.service.Tick("ArchiveTimer_Elapsed");
            // The archive is TIB folder, then Archive, then the previous hour as ddMMyyyyHH plus
            // ".zip".
            using (ZipArchive zip = ZipFile.OpenRead(Path.Combine(this.tib, "Archive", previousHour.ToString("ddMMyyyyHH") + ".zip")))
            {
                Assert.NotNull(zip.GetEntry(this.mark));
            }
            Assert.False(File.Exists(file));
        }

        private static UdpClient Client(string address) =>
            new UdpClient(new IPEndPoint(IPAddress.Parse(address), 0)) { Client = { ReceiveTimeout = 1000 } };

        private static void Send(string text, string address = "127.0.0.1", int port = 514, UdpClient from = null)
        {
            using (UdpClient sender = Client(address))
            {
                byte[] datagram = Encoding.UTF8.GetBytes(text);
                (from ?? sender).Send(datagram, datagram.Length, "127.0.0.1", port);
            }
            // Gives the service's receiver thread time to handle the datagram before the test
            // checks the result.
            Thread.Sleep(300);
        }

        private static string Receive(UdpClient client)
        {
            IPEndPoint sender = null;
            try
            {
                return Encoding.UTF8.GetString(client.Receive(ref sender));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        // Writes the data with TFTP and returns the server's last packet (final ACK or ERROR).
        private static byte[] Put(string fileName, byte[] data, string address)
        {
            using (UdpClient tftp = Client(address))
            {
                // A write request is opcode 0, 2, then the filename, a NUL, the mode "octet", and
                // another NUL.
                byte[] request = Encoding.ASCII.GetBytes("\0\u0002" + fileName + "\0octet\0");
                tftp.Send(request, request.Length, "127.0.0.1", 69);
                IPEndPoint server = null;
                for (int block = 0; ; block++)
                {
                    byte[] reply = tftp.Receive(ref server);
                    // Returns on any ERROR, or on the ACK of the last data block. For 1280 bytes,
                    // ACK 0, 1 and 2 each trigger a send, and ACK 3 returns because 1536 > 1280.
                    // For exactly 1024 bytes, an empty block 3 is sent first, which ends the
                    // transfer.
                    if (reply[1] != 4 || block * 512 > data.Length)
                    {
                        return reply;
                    }
                    // The block number is big-endian: the high byte is (block + 1) >> 8 and the
                    // low byte is its truncation.
                    byte[] packet = new byte[] { 0, 3, (byte)((block + 1) >> 8), (byte)(block + 1) }.Concat(data.Skip(block * 512).Take(512)).ToArray();
                    // Sent to the endpoint the reply came from, which is the transfer's own socket
                    // rather than port 69.
                    tftp.Send(packet, packet.Length, server);
                }
            }
        }
    }
}
