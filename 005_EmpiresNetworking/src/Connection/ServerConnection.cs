/*
 * Runs a TCP server on one dual-stack IPv6 socket: Listen accepts clients in an endless blocking
 * loop and gives each a ConnState, then reads from it asynchronously. ReceiveCallback appends each
 * read to that client's ByteBuffer, and once the data ends on a frame boundary it parses every
 * frame as BSON and raises MessageReceived with the client socket as sender. Outgoing messages get
 * the Frame marker appended by SendTo. The connectedSockets map is shared by the accept loop, the
 * thread-pool receive callbacks, Drop, SendToAll and Dispose. Because Listen blocks, it needs a
 * thread of its own.
 */
#region USING

using System;
using System.Collections.Concurrent;
using System.Diagnostics.Contracts;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Empires.Core;
using Newtonsoft.Json.Bson;
using Newtonsoft.Json.Linq;

#endregion

namespace Empires.Networking.Connection {
    public sealed class ServerConnection : BaseConnection, IDisposable {
        #region Private classes
        /// <summary>
        /// Per-client read state: Buffer is reused by every BeginReceive for this client, while
        /// Stream holds the bytes gathered across reads, because one message can arrive in several
        /// chunks.
        /// </summary>
        private sealed class ConnState {
            /// <summary>
            /// Four memory pages; with 4096-byte pages this is 16384 bytes, which Listen logs as
            /// 16KB.
            /// </summary>
            public static readonly int BufferSize = Environment.SystemPageSize * 4;
            public readonly byte[] Buffer;
            public readonly ByteBuffer Stream = new ByteBuffer();

            public ConnState(Socket workSocket) {
                Buffer = new byte[BufferSize];
                WorkSocket = workSocket;
            }

            public Socket WorkSocket { get; private set; }
        }
        #endregion

        #region Public delegates
        public delegate void ConnectHandler(object sender, EventArgs e);
        public delegate void MessageReceivedHandler(object sender, ReceivedMessageEventArgs e);
        #endregion

        #region Public events
        public event MessageReceivedHandler MessageReceived;
        public event ConnectHandler ClientConnected;
        #endregion

        #region Private fields
        private Socket listener;
        private const int ListenerBackLog = 32;
        /// <summary>
        /// Written by the accept loop, by Drop on callback threads and by Dispose, and read by
        /// SendToAll, so it must tolerate concurrent access.
        /// </summary>
        private readonly ConcurrentDictionary<Socket, ConnState> connectedSockets = new ConcurrentDictionary<Socket, ConnState>();
        /// <summary>
        /// Set once by Dispose; ReceiveCallback reads it to stay quiet about errors caused by
        /// shutting down.
        /// </summary>
        private bool disposed;
        #endregion

        #region Public methods

        #region Constructors
        public ServerConnection() {}
        #endregion

        #region Other public methods
        /// <summary>
        /// ClientConnected fires on the listening thread before the first receive starts, so its
        /// handlers finish before any MessageReceived can arrive from that client.
        /// </summary>
        public void Listen(int port) {
            Debug.Network("Buffer size: {0}KB", ConnState.BufferSize/1024);

            var endPoint = new IPEndPoint(IPAddress.IPv6Any, port);

            listener = new Socket(AddressFamily.InterNetworkV6, SocketType.Stream, ProtocolType.Tcp);
            // Turning IPv6Only off lets the IPv6Any socket also accept IPv4 clients, which appear
            // as IPv4-mapped addresses.
            listener.SetSocketOption(SocketOptionLevel.IPv6, SocketOptionName.IPv6Only, 0);

            Debug.Network("Bound on {0}", endPoint);

            listener.Bind(endPoint);
            // Up to 32 connections can wait in the queue before Accept takes them.
            listener.Listen(ListenerBackLog);

            Debug.Network("Waiting for client...");

            // The loop has no exit; it ends only when Accept throws, for example after Dispose has
            // closed the listener, and that exception leaves Listen.
            while(true) {
                var client = listener.Accept();
                if(client != null) {
                    Debug.Network("Client ({0}) Connected!", client.RemoteEndPoint);
                    var state = new ConnState(client);
                    // Registered before the receive starts, so Drop and SendToAll already see the
                    // client.
                    connectedSockets.TryAdd(client, state);
                    if(ClientConnected != null)
                        ClientConnected(client, EventArgs.Empty);
                    client.BeginReceive(state.Buffer, 0, ConnState.BufferSize, SocketFlags.None, ReceiveCallback, state);
                }
                else {
                    Debug.Error("Accepted a null socket");
                }
            }
        }

        /// <summary>
        /// Completes one read and then starts the next, so each client has at most one receive
        /// pending at a time.
        /// </summary>
        private void ReceiveCallback(IAsyncResult ar) {
            var state = (ConnState)ar.AsyncState;
            Socket socket = state.WorkSocket;
            // A reset connection or a frame that is not BSON drops this client, not the server.
            try {
                int received = socket.EndReceive(ar);
                // A read of zero bytes means the peer closed the connection.
                if(received > 0) {
                    state.Stream.Append(state.Buffer, 0, received);
                }
                else {
                    Drop(socket);
                    return;
                }

                // Until the gathered data ends on a frame boundary nothing is parsed; a message
                // split over reads of 10000 and 6000 bytes is decoded only after the second read.
                // Complete frames followed by part of a later one also wait.
                if(EndsWithFrame(state.Stream.Buffer, state.Stream.Length)) {
                    foreach(ArraySegment<byte> frame in Frames(state.Stream.Buffer, state.Stream.Length)) {
                        JObject o;
                        // The stream reads the frame's bytes in place, read-only, without copying
                        // them.
                        using(MemoryStream s = new MemoryStream(frame.Array, frame.Offset, frame.Count, false))
                        using(BsonReader r = new BsonReader(s))
                            o = JObject.Load(r);

                        // Handlers run on the receive callback thread; if one throws, the catch
                        // below drops this client.
                        if(MessageReceived != null)
                            MessageReceived(socket, new ReceivedMessageEventArgs(o));
                    }
                    // Cleared only after every frame has been raised, so the next read starts a
                    // fresh message.
                    state.Stream.Clear();
                }
                socket.BeginReceive(state.Buffer, 0, ConnState.BufferSize, SocketFlags.None, ReceiveCallback, state);
            }
            catch(Exception e) {
                // A receive still pending when the server is disposed ends here too.
                if(!disposed)
                    Debug.Error(e.ToString());
                // Any failure, including a frame that does not parse, closes and forgets only this
                // client.
                Drop(socket);
            }
        }

        /// <summary>
        /// Closes a client's socket and forgets it, so broadcasts no longer reach it.
        /// </summary>
        private void Drop(Socket socket) {
            ConnState state;
            // TryRemove does not fail if Dispose or another callback has already removed the
            // socket.
            connectedSockets.TryRemove(socket, out state);
            socket.Close();
        }

        public void SendToAll(byte[] byteData) {
            Contract.Requires<ArgumentNullException>(byteData != null, "byteData");
            // ConcurrentDictionary.Keys is a snapshot, so clients that connect or drop during the
            // loop do not disturb it.
            foreach(Socket s in connectedSockets.Keys) {
                // One client that has gone does not keep the others from the message.
                try {
                    SendTo(s, byteData);
                }
                catch(Exception e) {
                    Debug.Error(e.ToString());
                }
            }
        }

        public void SendTo(Socket destination, byte[] byteData) {
            Contract.Requires<ArgumentNullException>(destination != null, "destination");
            Contract.Requires<ArgumentNullException>(byteData != null, "byteData");

            // The payload and then the Frame marker go out in one gathered send, so the receiver
            // sees the marker after each message. byteData is used in place, so callers should
            // leave it unchanged until the send completes.
            destination.BeginSend(new[] {new ArraySegment<byte>(byteData), new ArraySegment<byte>(Frame)},
                SocketFlags.None, SendCallback, destination);
        }

        /// <summary>
        /// Send errors are only logged; the client stays registered until its receive path drops
        /// it.
        /// </summary>
        private void SendCallback(IAsyncResult ar) {
            Socket socket = (Socket)ar.AsyncState;
            try {
                socket.EndSend(ar);
            }
            catch(Exception e) {
                Debug.Error(e.ToString());
            }
        }

        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Private methods
        /// <summary>
        /// Only the disposing path frees sockets; from the finalizer this call just sets the flag.
        /// </summary>
        private void Dispose(bool disposing) {
            if(!disposed) {
                disposed = true;
                if(disposing) {
                    if(listener != null) {
                        try {
                            // A listening socket is not connected, and Shutdown would throw.
                            if(listener.Connected)
                                listener.Shutdown(SocketShutdown.Both);
                            listener.Close();
                            listener = null;
                        }
                        catch(Exception e) {
                            Debug.Error(e.ToString());
                        }
                    }

                    // Takes one key at a time until the map is empty; if Drop on another thread
                    // removed the key first, TryRemove fails and the loop tries again. Closing a
                    // socket makes its pending receive end in ReceiveCallback's catch, where
                    // disposed suppresses the log.
                    while(!connectedSockets.IsEmpty) {
                        Socket s = connectedSockets.Keys.FirstOrDefault();
                        ConnState state;
                        if(s == null || !connectedSockets.TryRemove(s, out state))
                            continue;
                        if(s != null) {
                            try {
                                s.Shutdown(SocketShutdown.Both);
                                s.Close();
                            }
                            catch(Exception e) {
                                Debug.Error(e.ToString());
                            }
                        }
                    }
                }
            }
        }
        #endregion

        #endregion

        #region Destructors
        ~ServerConnection() {
            Dispose(false);
        }
        #endregion
    }
}
