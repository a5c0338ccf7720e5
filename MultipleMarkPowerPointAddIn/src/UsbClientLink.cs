/*
 * Carries a link's bytes through the native USB socket functions, addressed by an integer socket
 * ID that also serves as the link ID.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    class UsbClientLink : BaseClientLink
    {
        readonly int m_socketID;
        private int m_closed = 0;

        public UsbClientLink(string dongleID, Guid dongleGuid, int socketID, bool isT716)
            : base(dongleID, dongleGuid, isT716)
        {
            m_socketID = socketID;
            LinkID = socketID;
        }

        protected override int Receive(byte[] buffer)
        {
            // Pinned so the garbage collector cannot move the array while native code writes
            // through pMsg; the handle is freed after the call.
            var gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            //得到在内存中的实际地址
            IntPtr pMsg = gcHandle.AddrOfPinnedObject();

            var iRet = UsbSocket.TcpReceive(m_socketID, pMsg, buffer.Length);

            if (gcHandle.IsAllocated)
            {
                gcHandle.Free();
            }

            return iRet;
        }

        protected override bool Send(byte[] buffer)
        {
            var gcHandle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            //得到在内存中的实际地址
            var pMsg = gcHandle.AddrOfPinnedObject();

            var iRet = UsbSocket.TcpSend(m_socketID, pMsg, buffer.Length);

            if (gcHandle.IsAllocated)
            {
                gcHandle.Free();
            }

            // The native send reports success as 0; any other value is logged and returned as
            // false.
            if (iRet != 0)
            {
                Log.Info($"[{LinkID}]发送数据出错，返回值：{iRet}");
                return false;
            }

            return true;
        }

        public override void Close()
        {
            // The native close runs only once however often Close is called, while base.Close runs
            // every time.
            if (Interlocked.Exchange(ref m_closed, 1) == 0)
            {
                UsbSocket.TcpClose(m_socketID);
            }
            base.Close();
        }
    }
}
