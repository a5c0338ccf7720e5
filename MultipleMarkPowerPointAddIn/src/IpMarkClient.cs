/*
 * Opens the TCP sockets for a client reached by IP address and wraps each one in a
 * LocalClientLink. Connect opens two sockets to the same endpoint, or three outside T716 mode, one
 * after another. If any of them fails, the ones already open are closed and the whole set is
 * retried after one second. This repeats until the set succeeds or Close clears IsContinueConnect.
 * The CreateLink methods then hand the sockets to BaseMarkClient.Run in the same order, and
 * LocalMarkClient differs only in reporting the Local client type.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 基于IP的（本地和远程）批注客户端
    /// </summary>
    class IpMarkClient : BaseMarkClient
    {
        IPAddress m_ipAddress = IPAddress.Loopback;
        Socket m_socket1 = null;
        Socket m_socket2 = null;
        Socket m_socket3 = null;

        public IpMarkClient(IPAddress ip,int port, bool isT716, string dongleID, string baseDir)
            : base(port, isT716, dongleID, baseDir)
        {
            m_ipAddress = ip;
        }

        /// <summary>
        /// Has no initializer, so this class reports the default value of MarkClientType;
        /// LocalMarkClient and RemoteIpMarkClient override it.
        /// </summary>
        protected override MarkClientType ClientType { get; }

        /// <summary>
        /// Blocks the calling pool thread until every socket connects or IsContinueConnect turns
        /// false. Each attempt creates fresh sockets, so a failed attempt leaves nothing to reuse.
        /// </summary>
        protected override void Connect()
        {
            while (IsContinueConnect)
            {
                try
                {
                    IPEndPoint ipe = new IPEndPoint(m_ipAddress, Port);

                    // 连接建立命令/上屏连接
                    m_socket1 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        m_socket1.Connect(ipe);
                    }
                    catch (SocketException se)
                    {
                        m_socket1.Close();
                        Log.Info($"命令套接字连接失败，1秒后重试，返回值：{se.ErrorCode}，终结点：{ipe}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    Log.Info($"命令套接字连接成功，ID为：{m_socket1.Handle.ToInt32()}，终结点：{ipe}");

                    // 数据传输
                    m_socket2 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    try
                    {
                        m_socket2.Connect(ipe);
                    }
                    catch (SocketException se)
                    {
                        // Shutdown throws if the peer has already dropped; Close must still run.
                        try
                        {
                            m_socket1.Shutdown(SocketShutdown.Both);
                        }
                        catch { }
                        m_socket1.Close();
                        m_socket2.Close();
                        Log.Info($"命令套接字连接失败，1秒后重试，返回值：{se.ErrorCode}，终结点：{ipe}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    Log.Info($"文件套接字连接成功，ID为：{m_socket2.Handle.ToInt32()}，终结点：{ipe}");

                    // if not T716
                    if (!IsT716)
                    {
                        m_socket3 = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                        try
                        {
                            m_socket3.Connect(ipe);
                        }
                        catch (SocketException se)
                        {
                            // Both shutdowns share one try, so if socket 1's shutdown throws,
                            // socket 2's is skipped; the Close calls below run either way.
                            try
                            {
                                m_socket1.Shutdown(SocketShutdown.Both);
                                m_socket2.Shutdown(SocketShutdown.Both);
                            }
                            catch { }
                            m_socket1.Close();
                            m_socket2.Close();
                            m_socket3.Close();
                            Log.Info($"心跳套接字连接失败，1秒后重试，返回值：{se.ErrorCode}，终结点：{ipe}");
                            Thread.Sleep(1000);
                            continue;
                        }
                        Log.Info($"心跳套接字连接成功，ID为：{m_socket3.Handle.ToInt32()}，终结点：{ipe}");
                    }

                    // A Close that came while connecting finds no links to close these sockets.
                    if (!IsContinueConnect)
                    {
                        m_socket1.Close();
                        m_socket2.Close();
                        m_socket3?.Close();
                    }
                }
                catch (Exception e)
                {
                    // Errors other than a connect failure are logged, and the whole set is retried
                    // after one second.
                    Log.Error(e);
                    Thread.Sleep(1000);
                    continue;
                }
                // Reached after a full set connects or after a cancelled set is closed. Either way
                // the loop ends, and Run then checks IsContinueConnect before it creates any
                // links.
                break;
            }
        }
        protected override IMarkClientLink CreateLink1()
        {
            return new LocalClientLink(ClientID, SessionGuid, m_socket1, IsT716);
        }

        protected override IMarkClientLink CreateLink2()
        {
            return new LocalClientLink(ClientID, SessionGuid, m_socket2, IsT716);
        }

        /// <summary>
        /// Called only outside T716 mode, after Connect has opened m_socket3.
        /// </summary>
        protected override IMarkClientLink CreateLink3()
        {
            return new LocalClientLink(ClientID, SessionGuid, m_socket3, IsT716);
        }
    }

    /// <summary>
    /// Adds nothing to IpClientLink; it is the link type that every IpMarkClient builds, local or
    /// remote.
    /// </summary>
    class LocalClientLink : IpClientLink
    {
        public LocalClientLink(string dongleID, Guid dongleGuid, Socket socket, bool isT716)
            : base(dongleID, dongleGuid, socket, isT716)
        {
        }
    }

    class LocalMarkClient : IpMarkClient
    {
        public LocalMarkClient(IPAddress ip, int port, bool isT716, string dongleID, string baseDir)
            : base(ip, port, isT716, dongleID, baseDir)
        {
        }
        /// <summary>
        /// The Local type makes Link_MessageReceived render requested images without uploading
        /// them.
        /// </summary>
        protected override MarkClientType ClientType { get; } = MarkClientType.Local;
    }
}
