/*
 * Part of the stand-in for Unity Netcode: the transport under NetworkManager. The real Netcode
 * sends over Unity Transport (UDP); this is one TCP socket carrying length-prefixed frames, with a
 * background thread that reads frames and a lock that keeps writes whole.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace Unity.Netcode
{
    /// <summary>
    /// One TCP socket to a peer. Each frame on the wire is a 4-byte little-endian length, then
    /// that many bytes of body.
    /// </summary>
    internal sealed class TcpConnection
    {
        /// <summary>
        /// Largest frame body accepted. A bigger length means a broken stream, so the connection
        /// is dropped.
        /// </summary>
        private const int MaxFrame = 64 * 1024 * 1024;

        private readonly TcpClient tcp;
        private readonly NetworkStream stream;
        private readonly object writeLock = new object();

        /// <summary>
        /// On the host, the client id given to this peer. Main thread only.
        /// </summary>
        public ulong ClientId;

        /// <summary>
        /// Set once the connection's end has been handled, so the disconnect is raised only once.
        /// Main thread only.
        /// </summary>
        public bool Closed;

        public TcpConnection(TcpClient tcp)
        {
            this.tcp = tcp;
            // Messages are small and sent one by one; waiting to batch them only adds latency.
            tcp.NoDelay = true;
            stream = tcp.GetStream();
        }

        /// <summary>
        /// Starts the read thread. It calls <paramref name="onFrame"/> for each frame body and
        /// <paramref name="onClosed"/> once when the socket ends, both on the read thread.
        /// </summary>
        public void StartReading(Action<byte[]> onFrame, Action onClosed)
        {
            var thread = new Thread(() => ReadLoop(onFrame, onClosed));
            thread.IsBackground = true;
            thread.Name = "Netcode TCP read";
            thread.Start();
        }

        /// <summary>
        /// Sends one frame. A failed write closes the socket, and the read thread then reports the
        /// connection as closed.
        /// </summary>
        public void Send(byte[] body)
        {
            byte[] frame = new byte[4 + body.Length];
            BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
            body.CopyTo(frame, 4);
            lock (writeLock)
            {
                try
                {
                    stream.Write(frame, 0, frame.Length);
                }
                catch (IOException)
                {
                    Close();
                }
                catch (ObjectDisposedException)
                {
                    // Already closed; the read thread reports it.
                }
            }
        }

        public void Close()
        {
            tcp.Close();
        }

        private void ReadLoop(Action<byte[]> onFrame, Action onClosed)
        {
            try
            {
                byte[] header = new byte[4];
                while (true)
                {
                    stream.ReadExactly(header, 0, header.Length);
                    int length = BinaryPrimitives.ReadInt32LittleEndian(header);
                    if (length < 0 || length > MaxFrame) break;
                    byte[] body = new byte[length];
                    stream.ReadExactly(body, 0, length);
                    onFrame(body);
                }
            }
            catch (IOException)
            {
                // The peer closed or the socket broke (EndOfStreamException is an IOException).
            }
            catch (ObjectDisposedException)
            {
                // This side closed the socket.
            }
            Close();
            onClosed();
        }
    }
}
