/*
 * Shared service utilities: a timestamped log file beside the exe, service control through the sc
 * command, a UDP port check, and zipping of the TIB folder. Service status and start both go
 * through Sc, which runs sc and returns its captured output. LogIt and Archiver need
 * Configurations to be set first, and Archiver also needs con to have been read.
 */
namespace LMANHelper
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.IO.Compression;
    using System.Linq;
    using System.Net.NetworkInformation;

    public static class Helper
    {
        public static bool isStarted;

        private static readonly object logLock = new object();

        /// <summary>
        /// True only when the sc query output contains the text RUNNING.
        /// </summary>
        public static bool IsIpLogImzalayiciRunning => Sc("query IpLogImzalayici").Contains("RUNNING");

        // Receivers and timers log from several threads at once.
        public static void LogIt(string message)
        {
            lock (logLock)
            {
                File.AppendAllText(Configurations.AppMainPath + "LMANService.log", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + " " + message + Environment.NewLine);
            }
        }

        public static void LogIt(object sender, string message)
        {
            // The sender's runtime type name becomes the prefix, so a null sender throws here.
            LogIt(sender.GetType().Name + ": " + message);
        }

        /// <summary>
        /// True when no UDP listener holds the port. A trial bind proves nothing under Mono, which
        /// lets a UDP port be bound twice.
        /// </summary>
        public static bool CheckPortBind(int port) =>
            !IPGlobalProperties.GetIPGlobalProperties().GetActiveUdpListeners().Any(listener => listener.Port == port);

        public static void startService(string name)
        {
            Sc("start " + name);
        }

        // Moves the files at the top of the TIB folder into its Archive\<period>.zip.
        public static void Archiver(DateTime period)
        {
            string archiveFolder = Path.Combine(Configurations.con.TIBApplicationLogFolderPath, "Archive");
            Directory.CreateDirectory(archiveFolder);
            // The list is taken once, at the top level only, so the Archive subfolder is skipped
            // and only the listed files are deleted.
            string[] files = Directory.GetFiles(Configurations.con.TIBApplicationLogFolderPath);
            // Update mode creates the zip or adds to an existing one, so a second run in the same
            // hour adds entries to the same archive.
            using (ZipArchive zip = ZipFile.Open(Path.Combine(archiveFolder, period.ToString("ddMMyyyyHH") + ".zip"), ZipArchiveMode.Update))
            {
                foreach (string file in files)
                {
                    zip.CreateEntryFromFile(file, Path.GetFileName(file));
                }
            }
            // Deletion waits until the zip has been disposed and written.
            foreach (string file in files)
            {
                File.Delete(file);
            }
        }

        private static string Sc(string arguments)
        {
            using (Process sc = Process.Start(new ProcessStartInfo("sc", arguments) { UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read before WaitForExit so that a full output buffer cannot stall sc.
                string output = sc.StandardOutput.ReadToEnd();
                sc.WaitForExit();
                return output;
            }
        }
    }
}
