/*
 * Accepts TFTP write requests on port 69, but only from addresses listed as configured sources,
 * and stores each upload under the application's Logs directory. When a transfer finishes, the
 * file is moved into the configured TIB application log folder under a name built from the source
 * name and a timestamp. The constructor prepares the directory and the TftpServer, StartTFTPServer
 * starts it, and the remaining methods are Tftp.Net event handlers.
 */
namespace LMANHelper.TFTP
{
    using System;
    using System.IO;
    using System.Net;
    using Tftp.Net;

    public class TFTPServer
    {
        private TftpServer server;
        private String ServerDirectory = (Configurations.AppMainPath + @"\Logs");

        public TFTPServer()
        {
            try
            {
                if (!Directory.Exists(this.ServerDirectory))
                {
                    Directory.CreateDirectory(this.ServerDirectory);
                }
                // When port 69 is reported unavailable, only a message is logged and server stays
                // null; the Start call in StartTFTPServer then throws and its catch logs it.
                if (!Helper.CheckPortBind(69))
                {
                    Helper.LogIt(MultiLanguageHelper.MLangHelper.GetTranslate("AddNewSourceForm_portUsingViaSystem"));
                }
                else
                {
                    this.server = new TftpServer(69);
                    this.server.OnError += new TftpServerErrorHandler(this.Server_OnError);
                    this.server.OnWriteRequest += new TftpServerEventHandler(this.Server_OnWriteRequest);
                }
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString());
            }
        }

        public void StartTFTPServer()
        {
            try
            {
                this.server.Start();
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString());
            }
        }

        private void Server_OnError(TftpTransferError error)
        {
            Helper.LogIt(error.ToString());
        }

        private void Server_OnWriteRequest(ITftpTransfer transfer, EndPoint client)
        {
            string[] ip = client.ToString().Split(':');
            bool foundAddress = false;
            string sourceName = "";
            foreach (ConfigParameters.IPAndPort ipp in Configurations.con.SourcesToListen)
            {
                if (ipp.IPAddress.Trim() == ip[0].Trim())
                {
                    foundAddress = true;
                    sourceName = ipp.ServerName;
                }
            }
            if (foundAddress)
            {
                transfer.OnError += new TftpErrorHandler(this.Transfer_OnError);
                // Null means the requested name resolves outside the server directory.
                string FileToWrite = this.ResolveInServerDirectory(transfer.Filename);
                // Each transfer carries its own source name and resolved path.
                transfer.OnFinished += finished => this.Transfer_OnFinished(finished, FileToWrite, sourceName);
                if (FileToWrite == null)
                {
                    Helper.LogIt(MultiLanguageHelper.MLangHelper.GetTranslate("TFTP_TransferReject") + transfer.Filename);
                    transfer.Cancel(TftpErrorPacket.AccessViolation);
                }
                else if (File.Exists(FileToWrite))
                {
                    // An existing file is never overwritten; the transfer is cancelled with
                    // FileAlreadyExists.
                    Helper.LogIt(MultiLanguageHelper.MLangHelper.GetTranslate("TFTP_TransferReject") + transfer.Filename);
                    transfer.Cancel(TftpErrorPacket.FileAlreadyExists);
                }
                else
                {
                    try
                    {
                        // CreateNew also throws if the file appears after the Exists check; such
                        // errors are only logged.
                        transfer.Start(new FileStream(FileToWrite, FileMode.CreateNew));
                        Helper.LogIt(MultiLanguageHelper.MLangHelper.GetTranslate("TFTP_WriteRequestAccomplished") + transfer.Filename);
                    }
                    catch (Exception ex)
                    {
                        Helper.LogIt(ex.ToString());
                    }
                }
            }
            else
            {
                // Requests from unlisted addresses are only logged; the transfer is neither
                // started nor cancelled here.
                Helper.LogIt(MultiLanguageHelper.MLangHelper.GetTranslate("TFTP_UnknownSourceAddress") + client.ToString());
            }
        }

        /// <summary>
        /// Gives the directory exactly one trailing separator, so the prefix test cannot accept a
        /// sibling such as "Logs2". A name like "..\x.txt" resolves above the directory and returns
        /// null, as does a rooted path elsewhere. The comparison ignores case.
        /// </summary>
        private string ResolveInServerDirectory(string fileName)
        {
            string baseDir = Path.GetFullPath(this.ServerDirectory).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseDir, fileName));
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase) ? fullPath : null;
        }

        private void Transfer_OnError(ITftpTransfer transfer, TftpTransferError error)
        {
            Helper.LogIt(transfer.Filename + error.ToString());
            // Logs the filename joined directly to the error text, then disposes the transfer.
            transfer.Dispose();
        }

        private void Transfer_OnFinished(ITftpTransfer transfer, string FileToWrite, string sourceName)
        {
            try
            {
                // Target name is source name plus local timestamp with milliseconds, e.g.
                // "Router_05032024143000123.txt".
                string FileToMove = sourceName + "_" + DateTime.Now.ToString("ddMMyyyyHHmmssfff") + ".txt";
                // The transfer is disposed before the copy; the upload is then copied and the
                // original deleted, and if the copy throws, the delete is skipped and the upload
                // stays in the Logs directory.
                transfer.Dispose();
                File.Copy(FileToWrite, Configurations.con.TIBApplicationLogFolderPath + @"\" + FileToMove);
                File.Delete(FileToWrite);
            }
            catch (Exception ex)
            {
                Helper.LogIt(ex.ToString());
            }
        }
    }
}
