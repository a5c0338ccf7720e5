/*
 * Builds outgoing T716 messages for each client and server action by wrapping the matching body
 * class in T716Message frames through the base-class helpers. Every method stamps the given
 * session GUID and the Windows platform byte. Single-frame actions return one message, while the
 * client image upload may return several. One shared instance is reached through
 * BaseMessageMaker.GetMessageMaker.
 */
namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716协议报文生成器
    /// </summary>
    public class T716MessageMaker : BaseMessageMaker, IMarkMessageMaker {
        /// <summary>
        /// 静态实例
        /// </summary>
        internal static readonly IMarkMessageMaker Instance = new T716MessageMaker();

        /// <summary>
        /// 构造方法
        /// </summary>
        private T716MessageMaker() {}


        #region Client

        /// <summary>
        /// 开始演示
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="isFake"></param>
        /// <param name="slidecount"></param>
        /// <param name="pageNo"></param>
        /// <param name="hwnd"></param>
        /// <param name="left"></param>
        /// <param name="top"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="version"></param>
        /// <returns></returns>
        public IMarkMessage MakeClientSlideShowMessage(string clientID, System.Guid sessionGuid, bool isFake, int slidecount, int pageNo, long hwnd, int left, int top, int width, int height, string version) {
            // Slide count and page number are cast to ushort, so out-of-range values wrap: 70000
            // becomes 4464. isFake, the window handle, its position and size, and the version
            // string also go into the body.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x0101((ushort)slidecount, (ushort)pageNo, isFake, hwnd, left, top, width, height, version)
            );
        }

        /// <summary>
        /// 结束演示
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="hwnd"></param>
        /// <param name="isFake"></param>
        /// <returns></returns>
        public IMarkMessage MakeClientSlideQuitMessage(string clientID, System.Guid sessionGuid, long hwnd, bool isFake) {
            // Only the window handle goes into the body, which is a T716_0x0100.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x0100(hwnd)
            );
        }

        /// <summary>
        /// 翻页
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="isFake"></param>
        /// <param name="slidecount"></param>
        /// <param name="pageNo"></param>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        public IMarkMessage MakeClientSlideNextMessage(string clientID, System.Guid sessionGuid, bool isFake, int slidecount, int pageNo, long hwnd) {
            // The body carries the window handle and the page number, cast to ushort.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x0110(hwnd, (ushort)pageNo)
            );
        }

        /// <summary>
        /// 发送心跳
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="isFake"></param>
        /// <returns></returns>
        public IMarkMessage MakeClientHeartbeatMessage(string clientID, System.Guid sessionGuid, bool isFake) {
            // The heartbeat body has no content, so the frame carries a zero-length body.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x0001()
            );
        }

        /// <summary>
        /// 上传图片
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="isFake"></param>
        /// <param name="slidecount"></param>
        /// <param name="pageNo"></param>
        /// <param name="hwnd"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public IMarkMessage[] MakeClientImageUploadMessage(string clientID, System.Guid sessionGuid, bool isFake, int slidecount, int pageNo, long hwnd, int width, int height, string filePath) {
            // When the file does not exist, the empty array is returned and no serial numbers are
            // used.
            var arr = new IMarkMessage[0];

            if(System.IO.File.Exists(filePath)) {
                // The whole file is read into memory and stored in the body along with its path,
                // the page and the image size.
                byte[] bytes = System.IO.File.ReadAllBytes(filePath);

                var messageBody = new T716_0x0200(hwnd, (ushort)pageNo, (ushort)width, (ushort)height, filePath, bytes);

                // The body is split into frames of up to 0x3FFF bytes. A large image therefore
                // yields several messages with the same session, consecutive serials and packet
                // numbers 1..n.
                arr = MakeT716MessageMultiPackets(sessionGuid, (byte)SenderPlatform.Windows, messageBody);
            }
            
            return arr;
        }
        #endregion


        #region Server

        /// <summary>
        /// 停止演示
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        public IMarkMessage MakeServerSlideQuitMessage(string clientID, System.Guid sessionGuid, long hwnd) {
            // The server's quit uses body class T716_0x8100, while the client's quit uses
            // T716_0x0100.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x8100(hwnd)
            );
        }

        /// <summary>
        /// 演示下一张
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        public IMarkMessage MakeServerSlideNextMessage(string clientID, System.Guid sessionGuid, long hwnd) {
            // Only the window handle is carried in this body.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x8112(hwnd)
            );
        }

        /// <summary>
        /// 演示上一张
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        public IMarkMessage MakeServerSlidePreviousMessage(string clientID, System.Guid sessionGuid, long hwnd) {
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x8111(hwnd)
            );
        }

        /// <summary>
        /// 登录认证
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="linkType"></param>
        /// <returns></returns>
        public IMarkMessage MakeClientAuthenticateMessage(string clientID, System.Guid sessionGuid, int linkType) {
            // The link type and client ID go into an authenticate body; on receipt, the handler
            // takes this client ID as the sender's ID.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x0002((byte)linkType, clientID)
            );
        }

        /// <summary>
        /// 演示激活
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="hwnd"></param>
        /// <returns></returns>
        public IMarkMessage MakeServerSlideActivateMessage(string clientID, System.Guid sessionGuid, long hwnd) {
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x8113(hwnd)
            );
        }

        /// <summary>
        /// 上传图片
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="hwnd"></param>
        /// <param name="pageNo"></param>
        /// <param name="width"></param>
        /// <param name="height"></param>
        /// <returns></returns>
        public IMarkMessage MakeServerImageUploadMessage(string clientID, System.Guid sessionGuid, long hwnd, int pageNo, int width, int height) {
            // Page and size are cast to ushort, and the message is returned as a single frame.
            return MakeT716MessageSinglePacket(
                sessionGuid, 
                (byte)SenderPlatform.Windows,
                new T716_0x8200(hwnd, (ushort)pageNo, (ushort)width, (ushort)height)
            );
        }

        #endregion
    }
}
