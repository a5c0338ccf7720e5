/*
 * Authenticate body laid out as one link-type byte followed by the client ID in UTF-8, filling the
 * rest of the body. The handler reads ClientID from it to name the sending client for all later
 * messages on that connection.
 */
using System;
using System.Text;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716报文:0x0002
    /// </summary>
    public sealed class T716_0x0002 : T716MessageBody {
        /// <summary>
        /// 消息类型
        /// </summary>
        public override ushort MessageType {
            get {
                return T716Constant.ClientAuthenticate;
            }
        }

        /// <summary>
        /// 链接方式
        /// </summary>
        public byte LinkType { get; set; }

        /// <summary>
        /// 设备标识ID
        /// </summary>
        public string ClientID { get; set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        public T716_0x0002() { }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="linkType"></param>
        /// <param name="clientID"></param>
        public T716_0x0002(byte linkType, string clientID) {
            LinkType = linkType;
            ClientID = clientID;
        }

        #region IT716MessageBody 成员

        /// <summary>
        /// 解析消息体
        /// </summary>
        /// <param name="buffer"></param>
        public override void ReadFromBytes(byte[] buffer) {
            if (buffer == null) {
                throw new ArgumentNullException("buffer");
            }

            // An empty buffer has no byte 0 and throws here; a one-byte buffer gives an empty
            // ClientID.
            LinkType = buffer[0];
            ClientID = Encoding.UTF8.GetString(buffer, 1, buffer.Length - 1);
        }

        /// <summary>
        /// 转换为字节流
        /// </summary>
        /// <returns></returns>
        public override byte[] WriteToBytes() {
            // A null ClientID is refused; an empty one gives a one-byte body holding only the link
            // type.
            if (ClientID == null) {
                throw new ArgumentNullException("ClientID");
            }

            var buffer = Encoding.UTF8.GetBytes(ClientID);

            // Example: LinkType 1 with ClientID "ab" gives the three bytes 01 61 62.
            var bytes = new byte[buffer.Length + 1];

            bytes[0] = LinkType;
            Buffer.BlockCopy(buffer, 0, bytes, 1, buffer.Length);

            return bytes;
        }
        #endregion
    }
}
