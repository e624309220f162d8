namespace LMANHelper
{
    using LogWorker;
    using MultiLanguageHelper;
    using System.ComponentModel;
    using System.ServiceProcess;
    using System.Timers;
    using TFTP;

    public partial class LMANService
    {
        private IContainer components;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Sets the service name that the service control manager uses to identify this service.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            base.ServiceName = "LMANService";
        }
    }

    internal static class Program
    {
        /// <summary>
        /// Hosts a single LMANService instance under the service control manager.
        /// </summary>
        private static void Main(string[] args)
        {
            ServiceBase.Run(new ServiceBase[] { new LMANService() });
        }
    }
}
