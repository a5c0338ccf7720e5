/*
 * Connects to the display through a USB dongle's native socket library. Connect keeps looping
 * until the dongle is present and its network is ready, then gets the display's IP as a native
 * string pointer and opens two native TCP sockets, or three outside T716 mode. It stores their
 * integer IDs in fields. BaseMarkClient.Run calls Connect on a worker thread and only then calls
 * the CreateLink methods, which wrap the stored IDs in UsbClientLink objects, so Connect must
 * finish before any link is created.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 基于USB的远程批注客户端
    /// </summary>
    class UsbMarkClient : BaseMarkClient
    {
        /// <summary>
        /// IDs returned by CreateTcpSocket. Connect writes them and the CreateLink methods read
        /// them; they are not reset between attempts.
        /// </summary>
        private int m_socketID1 = 0;
        private int m_socketID2 = 0;
        private int m_socketID3 = 0;
        /// <summary>
        /// Native pointer to the display's IP string. It is handed straight to each TcpConnect call
        /// rather than converted back from the managed string.
        /// </summary>
        private IntPtr m_ipAddressPtr = IntPtr.Zero;

        public UsbMarkClient(int port, bool isT716, string dongleID, string baseDir)
            : base(port, isT716, dongleID, baseDir)
        {
        }

        /// <summary>
        /// Order of checks: dongle present, dongle network ready, remote IP, then the sockets. Each
        /// failed step waits and starts the whole sequence again; the readiness check waits 1.5 s,
        /// the others 1 s.
        /// </summary>
        protected override void Connect()
        {
            while (IsContinueConnect)
            {
                try
                {
                    var iRet = 0;

                    // 检查WIFI-TUBE是否接入
                    iRet = UsbSocket.HasDongle();
                    // HasDongle returns a byte; only 0 counts as present here, and any other value
                    // is logged and retried.
                    if (iRet != 0)
                    {
                        Log.Info($"Dongle未插入，1秒后重试，返回值：{iRet}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    Log.Info($"Dongle已插入");

                    // 检查WIFI-TUBE是否能用
                    iRet = UsbSocket.DongleIsReady();
                    if (iRet != 0)
                    {
                        Log.Info($"Dongle网络未就绪，1.5秒后重试，返回值：{iRet}");
                        Thread.Sleep(1500);
                        continue;
                    }
                    Log.Info($"Dongle网络已就绪");

                    // 得到连接IP
                    m_ipAddressPtr = UsbSocket.GetRemoteIPAddress();
                    // IntPtr.Zero is what GetRemoteIPAddress returns when the native endpoint
                    // query fails.
                    if (m_ipAddressPtr == IntPtr.Zero)
                    {
                        Log.Info($"获取大板IP地址出错，1秒后重试，返回值：{iRet}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    // The same native pointer is passed to TcpConnect below; this string is only
                    // used in log lines.
                    var ip = Marshal.PtrToStringAnsi(m_ipAddressPtr);
                    Log.Info("已得到大板IP为：" + ip);

                    var ipe = $"{ip}:{Port}";

                    // Each failure path closes every socket created in this attempt, including the
                    // one that just failed, so the retry starts with no sockets open.
                    m_socketID1 = UsbSocket.CreateTcpSocket();
                    iRet = UsbSocket.TcpConnect(m_socketID1, m_ipAddressPtr, Port);
                    if (iRet != 0)
                    {
                        UsbSocket.TcpClose(m_socketID1);
                        Log.Info($"命令套接字连接失败，1秒后重试，返回值：{iRet}，终结点：{ipe}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    Log.Info($"命令套接字连接成功，ID为：{m_socketID1}，终结点：{ipe}");

                    m_socketID2 = UsbSocket.CreateTcpSocket();
                    iRet = UsbSocket.TcpConnect(m_socketID2, m_ipAddressPtr, Port);
                    if (iRet != 0)
                    {
                        UsbSocket.TcpClose(m_socketID1);
                        UsbSocket.TcpClose(m_socketID2);
                        Log.Info($"命令套接字连接失败，1秒后重试，返回值：{iRet}，终结点：{ipe}");
                        Thread.Sleep(1000);
                        continue;
                    }
                    Log.Info($"文件套接字连接成功，ID为：{m_socketID2}，终结点：{ipe}");

                    // if not T716
                    if (!IsT716)
                    {
                        // The heartbeat socket is opened only outside T716 mode, which matches Run
                        // creating Link3 only then.
                        m_socketID3 = UsbSocket.CreateTcpSocket();
                        iRet = UsbSocket.TcpConnect(m_socketID3, m_ipAddressPtr, Port);
                        if (iRet != 0)
                        {
                            UsbSocket.TcpClose(m_socketID1);
                            UsbSocket.TcpClose(m_socketID2);
                            UsbSocket.TcpClose(m_socketID3);
                            Log.Info($"心跳套接字连接失败，1秒后重试，返回值：{iRet}，终结点：{ipe}");
                            Thread.Sleep(1000);
                            continue;
                        }
                        Log.Info($"心跳套接字连接成功，ID为：{m_socketID3}，终结点：{ipe}");
                    }

                    // A Close that came while connecting finds no links to close these sockets.
                    if (!IsContinueConnect)
                    {
                        UsbSocket.TcpClose(m_socketID1);
                        UsbSocket.TcpClose(m_socketID2);
                        // Repeats the T716 check so a heartbeat socket that was not opened in this
                        // attempt is not closed.
                        if (!IsT716)
                        {
                            UsbSocket.TcpClose(m_socketID3);
                        }
                    }
                }
                catch (Exception e)
                {
                    // Any other exception is logged and the whole sequence, starting from the
                    // dongle check, is retried after 1 s.
                    Log.Error(e);
                    Thread.Sleep(1000);
                    continue;
                }
                // Reached only after every needed socket has connected, or after they were closed
                // because Close came in; Run checks IsContinueConnect again before it builds the
                // links.
                break;
            }
        }

        protected override IMarkClientLink CreateLink1()
        {
            return new UsbClientLink(ClientID, SessionGuid, m_socketID1, IsT716);
        }

        protected override IMarkClientLink CreateLink2()
        {
            return new UsbClientLink(ClientID, SessionGuid, m_socketID2, IsT716);
        }

        protected override IMarkClientLink CreateLink3()
        {
            return new UsbClientLink(ClientID, SessionGuid, m_socketID3, IsT716);
        }

        /// <summary>
        /// No initializer, so this stays at the enum's default, which is not tested against Local.
        /// </summary>
        protected override MarkClientType ClientType { get; }
        /// <summary>
        /// Passes slide show state up to NotifySlideState listeners, as the remote IP client does.
        /// </summary>
        protected override void NotifySlideShowState(SlideShowStateEventArgs args) => OnNotifySlideState(args);
    }
}
