/*
 * Gives callers a shared message maker for either protocol. It also gives subclasses two helpers
 * that turn a T716 body into framed messages through T716Message.Generate, which splits bodies
 * into packets of at most 0x3FFF bytes.
 */
namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// MarkProxy消息生成基类
    /// </summary>
    public abstract class BaseMessageMaker {
        /// <summary>
        /// 获取消息生成器
        /// </summary>
        /// <param name="isT716"></param>
        /// <returns></returns>
        public static IMarkMessageMaker GetMessageMaker(bool isT716){
            // Both makers are single shared instances, so every caller gets the same object.
            if (!isT716) {
                return XmlMessageMaker.Instance;
            }
            return T716MessageMaker.Instance;
        }

        /// <summary>
        /// 创建一个T716报文
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="platform"></param>
        /// <param name="messageBody"></param>
        /// <returns></returns>
        protected T716Message MakeT716MessageSinglePacket(
            System.Guid sessionGuid,
            byte platform,
            IT716MessageBody messageBody
        ) {
            // Only the first packet is returned; a body longer than 0x3FFF bytes makes Generate
            // build more, and those are not returned here.
            return T716Message.Generate(sessionGuid, platform, messageBody)[0];
        }

        /// <summary>
        /// 创建T716报文
        /// </summary>
        /// <param name="sessionGuid"></param>
        /// <param name="platform"></param>
        /// <param name="messageBody"></param>
        /// <returns></returns>
        protected T716Message[] MakeT716MessageMultiPackets(
            System.Guid sessionGuid,
            byte platform,
            IT716MessageBody messageBody
        ) {
            // Every packet of a split body is returned in packet order, each already holding its
            // own serial number.
            return T716Message.Generate(sessionGuid, platform, messageBody).ToArray();
        }
    }
}
