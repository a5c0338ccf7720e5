/*
 * Defines the common base for incoming-message handlers. Subclasses implement HandleMessage to
 * parse raw bytes and report each finished message by calling OnMessageReceived, which raises
 * MessageReceived. A static factory picks either the T716 binary handler or the XML handler.
 */
using System;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// 消息处理器基类
    /// </summary>
    public abstract class BaseMessageHandler : IMarkMessageHandler {
        /// <summary>
        /// 处理MarkProxy消息
        /// </summary>
        /// <param name="bytes"></param>
        public abstract void HandleMessage(byte[] bytes);

        /// <summary>
        /// 消息到达事件
        /// </summary>
        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        /// <summary>
        /// 引发消息到达事件
        /// </summary>
        /// <param name="e"></param>
        protected virtual void OnMessageReceived(MessageReceivedEventArgs e) {
            // With no subscribers the event is null, and the message is dropped without error.
            MessageReceived?.Invoke(this, e);
        }

        /// <summary>
        /// 创建报文处理器
        /// </summary>
        /// <param name="isT716"></param>
        /// <param name="isServer"></param>
        /// <returns></returns>
        public static IMarkMessageHandler CreateMessageHandler(bool isT716, bool isServer = false) {
            // isServer only reaches the XML handler; the T716 handler takes no settings.
            if (isT716) {
                return  new T716MessageHandler();
            }

            return new XmlMessageHandler(isServer);
        }
    }
}
