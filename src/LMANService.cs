/*
 * Runs as a Windows service. On start it loads configuration, opens the database and makes sure
 * the firewall authorizes its executable. It then starts a UI management receiver and a syslog
 * receiver on background tasks, and also a TFTP server when any configured source is an HSP500
 * model. Syslog messages reach the UI client only while two flags both hold: the client has
 * connected, and a heartbeat has arrived within the last five-minute timer period. Connect,
 * heartbeat and disconnect come either from the UI receiver's events or from custom commands 200
 * to 202, and all of them change the same flags and timer. A one-minute timer drives the hourly
 * archiving.
 */
namespace LMANHelper
{
    using LogWorker;
    using MultiLanguageHelper;
    using System;
    using System.IO;
    using System.ServiceProcess;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;
    using System.Timers;
    using TFTP;

    public partial class LMANService : ServiceBase
    {
        private UdpReceiver SyslogServer;
        private UdpReceiver uiServer;
        private TFTPServer tftpServer;
        /// <summary>
        /// Fires every 60,000 ms (one minute) to check whether the hour has changed and archiving
        /// is due.
        /// </summary>
        private System.Timers.Timer archiveTimer = new System.Timers.Timer(60000);
        /// <summary>
        /// Period of 300,000 ms (five minutes): if no heartbeat restarts it within that time, its
        /// Elapsed handler clears hearthBeatMessageArrived and forwarding stops.
        /// </summary>
        private System.Timers.Timer hearthBeatTimer = new System.Timers.Timer(300000);
        /// <summary>
        /// Holds the time of the last hour change seen by the archive check; it starts at service
        /// construction time.
        /// </summary>
        private DateTime lastHour = DateTime.Now;
        /// <summary>
        /// This flag and clientConnectionStatus must both be true before syslog messages are sent
        /// to the UI client; receiver events, timer callbacks and custom commands all write them.
        /// </summary>
        private bool hearthBeatMessageArrived;
        private bool clientConnectionStatus;
        private FirewallHelper fwHelper = FirewallHelper.Instance;

        public LMANService()
        {
            this.InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            this.StartActions();
        }

        private void StartActions()
        {
            try
            {
                Helper.LogIt(MLangHelper.GetTranslate("ReadingConfigurations"));
                Configurations.ReadConfigParametersFromFile();
                Helper.LogIt(MLangHelper.GetTranslate("LMANService_CheckDatabaseFile"));
                // A missing database file is only logged; OpenDatabase is still called next.
                if (!File.Exists(Configurations.AppMainPath + Configurations.con.DatabaseFileName))
                {
                    Helper.LogIt(MLangHelper.GetTranslate("LMANService_DatabaseNotFound"));
                }
                Database.DatabaseHelper.OpenDatabase();
                Helper.LogIt(MLangHelper.GetTranslate("LMANService_UserInterfaceConnection"));
                if (!this.fwHelper.HasAuthorization(Configurations.AppMainPath + "LMANService.exe"))
                {
                    this.fwHelper.GrantAuthorization(Configurations.AppMainPath + "LMANService.exe", "LMANService");
                }
                // The returned task is not awaited, so startup goes on while the receiver is built
                // on a thread-pool thread; a fault there reaches ReceiverFailed, not the catch
                // below.
                this.RunManagementServer();
                Helper.LogIt(MLangHelper.GetTranslate("LMANService_GettingSourceRecords"));
                foreach (ConfigParameters.IPAndPort ipp in Configurations.con.SourcesToListen)
                {
                    Helper.LogIt(MLangHelper.GetTranslate("LMANService_SourceIPAndPortInit") + " " + MLangHelper.GetTranslate("LANForm_ipAddressLabel") + " : " + ipp.IPAddress + " Port : " + Configurations.con.SyslogServerPort);
                }
                this.RunSyslogserver();
                foreach (ConfigParameters.IPAndPort ipp in Configurations.con.SourcesToListen)
                {
                    // Lowercases the brand/model and strips whitespace before matching, so "HSP
                    // 500" matches; the break keeps it to one TFTP server however many sources
                    // match.
                    if (Regex.Replace(ipp.ServerBrandModel.ToLower(), @"\s+", "").Contains("hsp500"))
                    {
                        this.tftpServer = new TFTPServer();
                        this.tftpServer.StartTFTPServer();
                        break;
                    }
                }
                // Timers are enabled only after both receivers have been launched; the connect and
                // heartbeat handlers later restart the heartbeat timer.
                this.hearthBeatTimer.Elapsed += new ElapsedEventHandler(this.HearthBeatTimer_Elapsed);
                this.hearthBeatTimer.AutoReset = true;
                this.hearthBeatTimer.Enabled = true;
                this.archiveTimer.Elapsed += new ElapsedEventHandler(this.ArchiveTimer_Elapsed);
                this.archiveTimer.AutoReset = true;
                this.archiveTimer.Enabled = true;
            }
            catch (Exception err)
            {
                // Any startup exception is logged and the service stops itself.
                Helper.LogIt(this, err.ToString());
                this.Stop();
            }
        }

        private Task RunSyslogserver() => 
            Task.Run(delegate {
                this.SyslogServer = new UdpReceiver(ReceiverTypes.SYSLOG_RECEIVER);
                this.SyslogServer.SyslogMessageReceived += new EventHandler<Parser.StandartSyslog>(this.SyslogServer_SyslogMessageReceived);
                this.SyslogServer.StartReceive();
            }).ContinueWith(this.ReceiverFailed, TaskContinuationOptions.OnlyOnFaulted);

        private Task RunManagementServer() => 
            Task.Run(delegate {
                this.uiServer = new UdpReceiver(Configurations.con.UIServer, ReceiverTypes.UI_RECEIVER);
                this.uiServer.ClientConnectMessageReceived += new EventHandler(this.UiServer_ClientConnectMessageReceived);
                this.uiServer.ClientDisconnectMessageReceived += new EventHandler(this.UiServer_ClientDisconnectMessageReceived);
                this.uiServer.HearthBeatMessageReceived += new EventHandler(this.UiServer_HearthBeatMessageReceived);
                this.uiServer.StartReceive();
            }).ContinueWith(this.ReceiverFailed, TaskContinuationOptions.OnlyOnFaulted);

        /// <summary>
        /// Continuation for either receiver task, run only when that task faulted; it logs the
        /// aggregate exception and stops the whole service.
        /// </summary>
        private void ReceiverFailed(Task task)
        {
            Helper.LogIt(this, task.Exception.ToString());
            this.Stop();
        }

        private void SyslogServer_SyslogMessageReceived(object sender, Parser.StandartSyslog e)
        {
            if (this.clientConnectionStatus && this.hearthBeatMessageArrived)
            {
                this.uiServer.SendToClient(e);
            }
        }

        private void ArchiveTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            try
            {
                // Each tick also starts the IpLogImzalayici service if Helper reports it is not
                // running; an exception there is logged and skips the archive check for that tick.
                if (!Helper.IsIpLogImzalayiciRunning)
                {
                    Helper.startService("IpLogImzalayici");
                }
                // True when the hour has moved on since lastHour, or on the 23-to-0 rollover where
                // the plain comparison fails. For example, lastHour at 14:40 and a tick at 15:00
                // archives hour 14, and a tick at 00:00 after 23:59 first asks the syslog receiver
                // to write to file.
                if ((this.lastHour.Hour < DateTime.Now.Hour) || ((this.lastHour.Hour == 23) && (DateTime.Now.Hour == 0)))
                {
                    // The old value is kept before lastHour moves on, so Archiver gets the hour
                    // that just ended.
                    DateTime previousHour = this.lastHour;
                    this.lastHour = DateTime.Now;
                    if (DateTime.Now.Hour == 0)
                    {
                        this.SyslogServer.WriteToFile();
                    }
                    Helper.Archiver(previousHour);
                }
            }
            catch (Exception ex)
            {
                Helper.LogIt("IsIpLogImzalayiciRunning error => " + ex.ToString());
            }
        }

        private void HearthBeatTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // No heartbeat within five minutes: forwarding stops until the next heartbeat or
            // connect.
            this.hearthBeatMessageArrived = false;
        }

        private void UiServer_HearthBeatMessageReceived(object sender, EventArgs e)
        {
            Helper.isStarted = true;
            this.hearthBeatMessageArrived = true;
            // Stop followed by Start restarts the five-minute countdown from now.
            this.hearthBeatTimer.Stop();
            this.hearthBeatTimer.Start();
        }

        private void UiServer_ClientDisconnectMessageReceived(object sender, EventArgs e)
        {
            Helper.isStarted = false;
            this.clientConnectionStatus = false;
            this.hearthBeatMessageArrived = false;
            this.hearthBeatTimer.Stop();
        }

        private void UiServer_ClientConnectMessageReceived(object sender, EventArgs e)
        {
            Helper.isStarted = true;
            this.clientConnectionStatus = true;
            this.hearthBeatMessageArrived = true;
            this.hearthBeatTimer.Start();
        }

        protected override void OnStop()
        {
            Helper.LogIt(MLangHelper.GetTranslate("LMANService_ServiceStopSequenceWorking"));
            Helper.LogIt(MLangHelper.GetTranslate("LMANService_SyslogListeningIsStoping"));
            // The null-conditional calls cover receivers that their background tasks never
            // assigned; the timers and the TFTP server are not stopped here.
            this.uiServer?.StopReceive();
            this.SyslogServer?.StopReceive();
        }

        /// <summary>
        /// Custom commands 200, 201 and 202 replay connect, heartbeat and disconnect with null
        /// event args; any other code is ignored.
        /// </summary>
        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                case 200:
                    this.UiServer_ClientConnectMessageReceived(this, null);
                    break;

                case 201:
                    this.UiServer_HearthBeatMessageReceived(this, null);
                    break;

                case 202:
                    this.UiServer_ClientDisconnectMessageReceived(this, null);
                    break;
            }
        }
    }
}
