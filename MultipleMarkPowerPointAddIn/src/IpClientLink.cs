/*
 * Carries a link's bytes over a connected TCP Socket by filling in receive, send and close for
 * BaseClientLink, and uses the socket's handle value as the link ID.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 批注终端的服务端实现（批注终端是Client）
    /// </summary>
    class IpClientLink : BaseClientLink
    {
        readonly Socket m_socket;
        int m_closed = 0;

        public IpClientLink(string dongleID, Guid dongleGuid, Socket socket, bool isT716) : base(dongleID, dongleGuid, isT716)
        {
            m_socket = socket;
            LinkID = socket.Handle.ToInt32();
        }

        protected override int Receive(byte[] buffer)
        {
            return m_socket.Receive(buffer);
        }

        /// <summary>
        /// Socket.Send may take fewer bytes than asked, so it loops on the rest. For example, a
        /// 32768-byte buffer sent as 20000 and then 12768 bytes ends with remain at 0. Any
        /// exception is logged and returned as false.
        /// </summary>
        protected override bool Send(byte[] buffer)
        {
            int remain = buffer.Length;
            int send = 0;

            try
            {
                while (remain > 0)
                {
                    int s = m_socket.Send(buffer, send, remain, SocketFlags.None);
                    remain -= s;
                    send += s;
                }
            }
            catch (Exception e)
            {
                Log.Error($"[{LinkID}]发送数据出错", e);
                return false;
            }

            return true;
        }

        public override void Close()
        {
            // Only the first Close shuts the socket. Shutdown errors on a socket that has already
            // dropped are ignored, and base.Close runs on every call.
            if (Interlocked.Exchange(ref m_closed, 1) == 0)
            {
                try
                {
                    m_socket.Shutdown(SocketShutdown.Both);
                }
                catch { }
                m_socket.Close();
            }
            base.Close();
        }
    }
}
