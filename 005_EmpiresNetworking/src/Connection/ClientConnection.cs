/*
 * Keeps one TCP link to a server and exchanges BSON messages over it, each followed by the shared
 * delimiter. Connect resolves the host, keeps the first socket that connects and starts a receive
 * loop. Each receive copies its bytes into an accumulating ByteBuffer; once the buffered data ends
 * on a delimiter, every message in it is parsed into a JObject and raised through MessageReceived,
 * the buffer is cleared and the next receive starts. Send writes data plus delimiter
 * asynchronously, and a receive failure or a zero-byte read disposes the connection.
 */
using System;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

namespace Empires.Networking.Connection
{
    public sealed class ClientConnection : BaseConnection, IDisposable
    {
        public delegate void MessageReceivedHandler(object sender, ReceivedMessageEventArgs e);
        /// <summary>
        /// Raised from inside ReceiveCallback, once per message and in arrival order, with the
        /// socket as sender.
        /// </summary>
        public event MessageReceivedHandler MessageReceived;

        private Socket socket;
        
        /// <summary>
        /// Four pages per read; a message longer than this arrives over several reads and is joined
        /// in stream.
        /// </summary>
        private readonly static int BufferSize = Environment.SystemPageSize * 4;
        /// <summary>
        /// Reused by every receive. Its bytes are copied into stream before the next receive
        /// starts, so reads never overlap.
        /// </summary>
        private readonly byte[] buffer;
        private readonly ByteBuffer stream = new ByteBuffer();

        /// <summary>
        /// Set once by Dispose(bool). ReceiveCallback checks it so that failures caused by closing
        /// the socket are not logged as errors.
        /// </summary>
        private bool disposed;

        public ClientConnection()
        {
            this.buffer = new byte[BufferSize];
        }

        [Pure]
        public bool Connected
        {
            get
            {
                return this.socket != null && this.socket.Connected;
            }
        }

        [Pure]
        public int ConnectedPort
        {
            get
            {
                if (this.socket == null)
                {
                    // Returns -1 before a successful Connect and after Dispose, which sets socket
                    // to null.
                    return -1;
                }

                // This is the local end point, so the port is the client-side one, not the server
                // port passed to Connect.
                IPEndPoint endpoint = this.socket.LocalEndPoint as IPEndPoint;

                if (endpoint == null)
                {
                    return -1;
                }

                return endpoint.Port;
            }
        }

        public void Connect(string host, int port)
        {
            Contract.Requires<ArgumentNullException>(host != null, "host");
            Contract.Requires<ArgumentOutOfRangeException>(port > 0, "port negative or 0");

            Core.Debug.Network("Buffer size: {0}KB", BufferSize / 1024);

            IPHostEntry ipHostInfo = Dns.GetHostEntry(host);

            if(ipHostInfo == null)
            {
                throw new Exception(string.Format("Unable to query DNS about {0}", host));
            }

            Core.Debug.Network("Possible IP Addresses:");

            foreach(IPAddress ipAddr in ipHostInfo.AddressList)
            {
                Core.Debug.Network("\t{0}", ipAddr);
            }

            // IPv6 addresses are tried first, then IPv4, until one connects.
            foreach (IPAddress address in ipHostInfo.AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetworkV6)
                .Concat(ipHostInfo.AddressList.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork)))
            {
                var socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp);

                try
                {
                    socket.Connect(address, port);
                }
                catch (SocketException e)
                {
                    Core.Debug.Network("\t{0}: {1}", address, e.Message);
                    // The failed socket is closed, and a new one is made for the next address.
                    socket.Close();
                    continue;
                }

                this.socket = socket;

                this.socket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, ReceiveCallback, null);
                return;
            }

            // Reached when no IPv6 or IPv4 address accepted the connection; addresses of other
            // families are never tried.
            throw new Exception(string.Format("Unable to find a valid address to connect to {0}:{1}.", host, port));
        }

        // Tcp is a stream so will often receive one endcode per call, so parse message
        private void ReceiveCallback(IAsyncResult ar)
        {
            // A link that is disposed or dropped ends the receiving, not the process.
            try
            {
                int received = this.socket.EndReceive(ar);

                if(received > 0)
                {
                    this.stream.Append(this.buffer, 0, received);
                }
                else
                {
                    // The server closed the link, so this side closes too.
                    Dispose();
                    return;
                }
                
                // Messages are extracted only once the buffered bytes end exactly on a delimiter.
                // A read that stops mid-message leaves everything buffered for the next one.
                if (EndsWithFrame(this.stream.Buffer, this.stream.Length))
                {
                    foreach (ArraySegment<byte> part in Frames(this.stream.Buffer, this.stream.Length))
                    {
                        JObject element;

                        // Reads the segment in place from the ByteBuffer's array, without copying.
                        using (var mem = new MemoryStream(part.Array, part.Offset, part.Count, false))
                        using (var reader = new BsonReader(mem))
                        {
                            element = JObject.Load(reader);
                        }

                        if (this.MessageReceived != null)
                        {
                            this.MessageReceived(this.socket, new ReceivedMessageEventArgs(element));
                        }
                    }

                    // Clearing after every message has been raised keeps the capacity for the next
                    // batch.
                    this.stream.Clear();
                }

                // The next read starts only after all handlers return, so a slow handler delays
                // receiving.
                this.socket.BeginReceive(buffer, 0, BufferSize, SocketFlags.None, ReceiveCallback, null);
            }
            catch (Exception e)
            {
                if (!this.disposed)
                {
                    Core.Debug.Error(e.ToString());
                    Dispose();
                }
            }
        }

        public void Send(byte[] byteData)
        {
            Contract.Requires<ArgumentNullException>(byteData != null);

            if(this.socket == null)
            {
                throw new Exception("A connection must be made before attempting to send data");
            }

            // WARNING: This is designed to not conflict with bson since bson docs can't start with *, but
            // is not bulletproof.
            this.socket.BeginSend(new[]
            { 
                new ArraySegment<byte>(byteData),
                new ArraySegment<byte>(Frame)
            }, 
            SocketFlags.None,
            SendCallback, null);
        }

        /// <summary>
        /// A failed send is only logged; the connection stays open.
        /// </summary>
        private void SendCallback(IAsyncResult ar)
        {
            try
            {
                this.socket.EndSend(ar);
            }
            catch (Exception e)
            {
                Core.Debug.Error(e.ToString());
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            // Marked before closing, so the receive that fails because of the close is ignored in
            // ReceiveCallback.
            this.disposed = true;
            
            if (disposing)
            {
                if (this.socket != null)
                {
                    try
                    {
                        // If Shutdown throws, Close and the clearing of socket are skipped and the
                        // error is logged.
                        this.socket.Shutdown(SocketShutdown.Both);
                        this.socket.Close();
                        this.socket = null;
                    }
                    catch (Exception e)
                    {
                        Core.Debug.Error(e.ToString());
                    }
                }
            }
        }

        ~ClientConnection()
        {
            // Passing false leaves the socket alone; only the disposed flag is set.
            Dispose(false);
        }
    }

    /// <summary>
    /// Carries the JObject parsed from one received message.
    /// </summary>
    public sealed class ReceivedMessageEventArgs : EventArgs
    {
        private JObject message;

        public JObject Message { get { return this.message; } set { this.message = value; } }

        public ReceivedMessageEventArgs(JObject message)
            : base()
        {
            Contract.Requires<ArgumentNullException>(message != null);

            this.Message = message;
        }
    }
}
