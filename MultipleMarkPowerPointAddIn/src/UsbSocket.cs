/*
 * Declares the native USB socket functions and wraps two of them whose results come back through
 * out pointers. The socket calls take an integer descriptor, and the dongle queries return a byte
 * flag.
 */
using System;
using System.Runtime.InteropServices;

namespace MultipleMarkPowerPointAddIn
{
    static class UsbSocket
    {
        /// <summary>
        /// 创建TCP Socket
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpSocket")]
        public static extern int CreateTcpSocket();

        /// <summary>
        /// TCP连接
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpConnect", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TcpConnect(int sockfd, IntPtr ip, int port);

        /// <summary>
        /// 关闭TCP
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpClose", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TcpClose(int sockfd);

        /// <summary>
        /// TCP发送消息
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpSend", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TcpSend(int sockfd, IntPtr msg, int len);

        /// <summary>
        /// TCP接收消息
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpRecv", CallingConvention = CallingConvention.Cdecl)]
        public static extern int TcpReceive(int sockfd, IntPtr msg, int length);

        /// <summary>
        /// 检查dongle是否接入
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpQueryDongleIsConnected")]
        public static extern byte HasDongle();

        /// <summary>
        /// 检查dongle是否已经配置会议网络
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpQueryDongleIsReady")]
        public static extern byte DongleIsReady();

        /// <summary>
        /// Returns 0 on success and hands back the address and the port as native pointers.
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "TcpUsbGetNetworkEndpoint", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetRemoteEndPoint(out IntPtr ip, out IntPtr port);

        /// <summary>
        /// Returns 0 on success and hands back the identifier as a native ANSI string pointer.
        /// </summary>
        [DllImport("usb_socket.dll", EntryPoint = "GetDongleUuid", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
        static extern int GetDongleUuid(out IntPtr uuid);

        /// <summary>
        /// Returns the native pointer to the remote address on success, or IntPtr.Zero on failure.
        /// The port pointer is discarded, and the caller has to read the address from the pointer
        /// itself.
        /// </summary>
        public static IntPtr GetRemoteIPAddress()
        {
            IntPtr ip, port;
            var ret = GetRemoteEndPoint(out ip, out port);
            if (ret == 0)
            {
                return ip;
            }
            else
            {
                return IntPtr.Zero;
            }
        }

        /// <summary>
        /// Copies the native ANSI string into a managed string on success and returns an empty
        /// string on failure; the native buffer is not released here.
        /// </summary>
        public static string GetDongleID()
        {
            IntPtr uuid;
            if (GetDongleUuid(out uuid) == 0)
            {
                return Marshal.PtrToStringAnsi(uuid);
            }
            else
            {
                return string.Empty;
            }
        }
    }
}
