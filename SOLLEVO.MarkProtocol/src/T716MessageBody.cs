/*
 * Base for T716 message bodies and the factory that turns received body bytes into the matching
 * body type. FromBytes maps a message type number to a class in this namespace named T716_0x plus
 * four hex digits, creates it by reflection and lets it parse the bytes. Subclasses override
 * MessageType and, when they carry data, the two byte conversions.
 */
using System;
using System.Collections.Concurrent;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716标注协议消息体基类
    /// </summary>
    public abstract class T716MessageBody : IT716MessageBody {
        /// <summary>
        /// 消息类型
        /// </summary>
        public abstract ushort MessageType { get; }

        /// <summary>
        /// 二进制还原具体的报文
        /// </summary>
        /// <param name="buffer"></param>
        public virtual void ReadFromBytes(byte[] buffer) {
            
        }

        /// <summary>
        /// 转换为字节流
        /// </summary>
        /// <returns></returns>
        public virtual byte[] WriteToBytes() {
            // Bodies with no content keep this null, and Generate treats that as a zero-length
            // body.
            return null;
        }

        /// <summary>
        /// 二进制转换为消息体
        /// </summary>
        /// <param name="buffer"></param>
        /// <param name="messageType"></param>
        /// <returns></returns>
        public static IT716MessageBody FromBytes(byte[] buffer, ushort messageType) {
            // Example: type 0x0002 resolves to T716_0x0002.
            var messageBodyType = GetT716MessageBodyType(messageType);

            // CreateInstance needs the body class to have a public parameterless constructor.
            var messageBody = Activator.CreateInstance(messageBodyType) as IT716MessageBody;

            messageBody.ReadFromBytes(buffer);

            return messageBody;
        }

        /// <summary>
        /// 消息体类型：读取不加锁，故用线程安全的字典
        /// </summary>
        private static readonly ConcurrentDictionary<ushort, Type> T716MessageBodyCache = new ConcurrentDictionary<ushort, Type>();

        /// <summary>
        /// 获取消息体类型
        /// </summary>
        /// <param name="messageType"></param>
        /// <returns></returns>
        private static Type GetT716MessageBodyType(ushort messageType) {
            Type messageBodyType = null;
            // A cached type is read without locking; only a miss takes the lock. The second check
            // inside stops two threads from both doing the reflection search.
            if (T716MessageBodyCache.ContainsKey(messageType)) {
                messageBodyType = T716MessageBodyCache[messageType];
            } else {
                lock (T716MessageBodyCache) {
                    if (T716MessageBodyCache.ContainsKey(messageType)) {
                        messageBodyType = T716MessageBodyCache[messageType];
                    } else {
                        var assembly = System.Reflection.Assembly.GetExecutingAssembly();
                        var currentMethod = System.Reflection.MethodBase.GetCurrentMethod();
                        // The namespace comes from the type that declares this method, so body
                        // classes must share T716MessageBody's namespace.
                        messageBodyType = assembly.GetType($"{currentMethod.DeclaringType.Namespace}.T716_0x{messageType:X4}");
                        // A failed lookup caches null as well, so later requests for an unknown
                        // type throw below without another reflection search.
                        T716MessageBodyCache[messageType] = messageBodyType;
                    }
                }
            }
            if (messageBodyType == null) {
                throw new Exception("未知消息ID：" + messageType.ToString());
            }

            return messageBodyType;
        }
    }
}
