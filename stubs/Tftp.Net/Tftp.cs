// Stand-in for the Tftp.Net library, which the NuGet registry does not serve: only what the
// service's TFTPServer uses. It takes write requests as RFC 1350 sets them out, byte for byte.
namespace Tftp.Net
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Text;
    using System.Threading;

    public delegate void TftpServerEventHandler(ITftpTransfer transfer, EndPoint client);

    public delegate void TftpServerErrorHandler(TftpTransferError error);

    public delegate void TftpEventHandler(ITftpTransfer transfer);

    public delegate void TftpErrorHandler(ITftpTransfer transfer, TftpTransferError error);

    public interface ITftpTransfer : IDisposable
    {
        event TftpEventHandler OnFinished;

        event TftpErrorHandler OnError;

        string Filename { get; }

        void Start(Stream data);

        void Cancel(TftpErrorPacket reason);
    }

    public class TftpTransferError
    {
        private readonly string message;

        public TftpTransferError(string message)
        {
            this.message = message;
        }

        public override string ToString() => this.message;
    }

    public class TftpErrorPacket
    {
        public static readonly TftpErrorPacket AccessViolation = new TftpErrorPacket(2, "Access violation");
        public static readonly TftpErrorPacket FileAlreadyExists = new TftpErrorPacket(6, "File already exists");

        public readonly ushort ErrorCode;
        public readonly string ErrorMessage;

        public TftpErrorPacket(ushort errorCode, string errorMessage)
        {
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }
    }

    public class TftpServer
    {
        private readonly UdpClient socket;

        public TftpServer(int port)
        {
            this.socket = new UdpClient(port);
        }

        public event TftpServerEventHandler OnWriteRequest;

        public event TftpServerErrorHandler OnError;

        public void Start()
        {
            new Thread(this.Receive) { IsBackground = true }.Start();
        }

        private void Receive()
        {
            while (true)
            {
                try
                {
                    IPEndPoint client = null;
                    byte[] packet = this.socket.Receive(ref client);
                    // A write request (opcode 2) is "filename\0mode\0"; the transfer gets a socket of its own.
                    if (packet.Length > 2 && packet[1] == 2)
                    {
                        // Only a write request gets an answer here. Any other opcode, including a
                        // read request, is dropped without a reply, whereas Tftp.Net answers read
                        // requests through its OnReadRequest event. The mode and any option fields
                        // after the filename are ignored, so transfers always use 512-byte blocks.
                        this.OnWriteRequest?.Invoke(new WriteTransfer(Encoding.ASCII.GetString(packet, 2, packet.Length - 2).Split('\0')[0], client), client);
                    }
                }
                catch (Exception ex)
                {
                    this.OnError?.Invoke(new TftpTransferError(ex.Message));
                }
            }
        }
    }

    internal class WriteTransfer : ITftpTransfer
    {
        private readonly UdpClient socket = new UdpClient(0);
        private Stream data;

        public WriteTransfer(string filename, IPEndPoint client)
        {
            this.Filename = filename;
            this.socket.Connect(client);
            // A client that goes silent this long ends the transfer in OnError.
            this.socket.Client.ReceiveTimeout = 5000;
        }

        public event TftpEventHandler OnFinished;

        public event TftpErrorHandler OnError;

        public string Filename { get; }

        public void Start(Stream data)
        {
            this.data = data;
            new Thread(this.Receive) { IsBackground = true }.Start();
        }

        public void Cancel(TftpErrorPacket reason)
        {
            this.Send(5, reason.ErrorCode, reason.ErrorMessage);
            this.Dispose();
        }

        public void Dispose()
        {
            this.data?.Dispose();
            this.socket.Close();
        }

        /// <summary>
        /// Acknowledges block 0, then writes and acknowledges each DATA block in turn; a block
        /// shorter than 512 bytes is the last. A repeated block is acknowledged again.
        /// </summary>
        private void Receive()
        {
            try
            {
                ushort block = 0;
                int length = 512;
                while (true)
                {
                    this.Send(4, block, null);
                    if (length < 512)
                    {
                        break;
                    }
                    IPEndPoint client = null;
                    // When the receive timeout expires, the transfer ends in OnError at the first
                    // timeout. It does not resend the last ACK first, as Tftp.Net does, up to its
                    // RetryCount.
                    byte[] packet = this.socket.Receive(ref client);
                    if (packet.Length >= 4 && packet[1] == 3 && ((packet[2] << 8) | packet[3]) == (ushort)(block + 1))
                    {
                        block++;
                        length = packet.Length - 4;
                        this.data.Write(packet, 4, length);
                    }
                }
                this.data.Flush();
                this.OnFinished?.Invoke(this);
            }
            catch (Exception ex)
            {
                this.OnError?.Invoke(this, new TftpTransferError(ex.Message));
            }
        }

        private void Send(byte opcode, ushort number, string message)
        {
            List<byte> packet = new List<byte> { 0, opcode, (byte)(number >> 8), (byte)number };
            if (message != null)
            {
                packet.AddRange(Encoding.ASCII.GetBytes(message + "\0"));
            }
            this.socket.Send(packet.ToArray(), packet.Count);
        }
    }
}
