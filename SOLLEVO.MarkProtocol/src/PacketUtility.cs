/*
 * Hands out ushort serial numbers for T716 packets from one process-wide counter guarded by a
 * lock, either one at a time or as a consecutive block for a split message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// 消息间工具类
    /// </summary>
    internal static class PacketUtility {
        /// <summary>
        /// T716协议消息序号据
        /// </summary>
        private static readonly object m_syncRoot = new object();

        /// <summary>
        /// T716协议消息序号计数器
        /// </summary>
        private static int m_messageSerialNo = -1;

        /// <summary>
        /// 获取新花序号
        /// </summary>
        /// <returns></returns>
        internal static ushort GetMessageSerialNo() {
            lock (m_syncRoot) {
                // The counter starts at -1 so the first number handed out is 0; after 65535 the
                // next number is 0 again.
                if (m_messageSerialNo >= 65535) {
                    m_messageSerialNo = -1;
                }

                m_messageSerialNo += 1;

                return (ushort)m_messageSerialNo;
            }
        }

        /// <summary>
        /// 获取指定数量的花序号
        /// </summary>
        /// <param name="count"></param>
        /// <returns></returns>
        internal static IEnumerable<ushort> GetMessageSerialNo(int count) {
            if(count < 1 && count > 65535) {
                throw new ArgumentOutOfRangeException();
            }

            lock(m_syncRoot) {
                // A block that would pass 65535 restarts the counter at 0, so it yields 1..count.
                // Example: counter 65530 and count 10 give 1 to 10 and leave the counter at 10;
                // counter 5 and count 3 give 6, 7, 8 and leave 8.
                if(m_messageSerialNo + count > 65535) {
                    m_messageSerialNo = 0;
                }

                // Range fixes its start and count now; Select runs lazily, but it yields the same
                // values after the lock is released.
                var result = Enumerable.Range(m_messageSerialNo + 1, count).Select(a => (ushort)a);

                m_messageSerialNo += count;

                return result;
            }
        }
    }
}
