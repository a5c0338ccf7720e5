/*
 * Carries one fully parsed message to MessageReceived subscribers: client ID, session, sender
 * platform and decoded body, all fixed at construction.
 */
using System;
namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// MarkProxy消息解析事件参数
    /// </summary>
    public class MessageReceivedEventArgs : EventArgs {
        /// <summary>
        /// 消息标识ID
        /// </summary>
        public Guid SessionGuid { get; }

        /// <summary>
        /// 设备标识ID
        /// </summary>
        public string ClientID { get; }

        /// <summary>
        /// 操作系统平台
        /// </summary>
        public SenderPlatform Platform { get; }

        /// <summary>
        /// 消息体
        /// </summary>
        public IT716MessageBody Message { get; }

        /// <summary>
        /// 构造方法
        /// </summary>
        /// <param name="clientID"></param>
        /// <param name="sessionGuid"></param>
        /// <param name="platform"></param>
        /// <param name="message"></param>
        public MessageReceivedEventArgs(string clientID, Guid sessionGuid, SenderPlatform platform, IT716MessageBody message) {
            // The T716 handler passes the ID from the last authenticate message here, or the
            // session GUID text when none has arrived yet.
            ClientID = clientID;
            SessionGuid = sessionGuid;
            Platform = platform;
            Message = message;
        }
    }
}
