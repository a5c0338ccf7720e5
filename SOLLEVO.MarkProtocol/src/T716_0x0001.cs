/*
 * Heartbeat body with no content: it keeps the base conversions, so it writes null and reads
 * nothing.
 */
namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716报文:0x0001
    /// </summary>
    public sealed class T716_0x0001 : T716MessageBody {
        /// <summary>
        /// 消息类型
        /// </summary>
        public override ushort MessageType {
            get {
                return T716Constant.ClientHeartbeat;
            }
        }
    }
}
