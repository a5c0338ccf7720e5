/*
 * Helpers for T716 frames. They compute an XOR check code over a byte range, escape bytes so that
 * the frame markers 0x7b and 0x7d never appear in a frame's content, write hex text for logs, and
 * look up message type names by reflection. Decode undoes Encode.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716报文工具：校验码、转义、日志文本
    /// </summary>
    public static class T716Utility {
        /// <summary>
        /// 转义字符，其后一字节为原字节异或0x20
        /// </summary>
        private const byte Escape = 0x5c;

        /// <summary>
        /// 校验码：bytes[start..end)的异或值
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="start"></param>
        /// <param name="end">不含</param>
        /// <returns></returns>
        public static byte Verify(byte[] bytes, int start, int end) {
            byte verify = 0;
            for (int i = start; i < end; i++) {
                // Example: {0x01,0x02,0x03} gives 0x00, and an empty range gives 0.
                verify ^= bytes[i];
            }

            return verify;
        }

        /// <summary>
        /// 转义0x5c、0x7b、0x7d，使报文内容中不出现起止标志
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] Encode(byte[] bytes) {
            var result = new List<byte>(bytes.Length);
            foreach (var b in bytes) {
                if (b == Escape || b == 0x7b || b == 0x7d) {
                    result.Add(Escape);
                    // XOR with 0x20 maps 0x7b to 0x5b, 0x7d to 0x5d and 0x5c to 0x7c, and none of
                    // these is a marker or the escape. So {0x7b} encodes to {0x5c,0x5b}.
                    result.Add((byte)(b ^ 0x20));
                } else {
                    result.Add(b);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// 还原Encode转义的数据
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static byte[] Decode(byte[] bytes) {
            var result = new List<byte>(bytes.Length);
            for (int i = 0; i < bytes.Length; i++) {
                // A 0x5c in the last position has no following byte, so it is copied as it is.
                if (bytes[i] == Escape && i + 1 < bytes.Length) {
                    result.Add((byte)(bytes[++i] ^ 0x20));
                } else {
                    result.Add(bytes[i]);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// 转换为以空格分隔的十六进制文本
        /// </summary>
        /// <param name="bytes"></param>
        /// <param name="start"></param>
        /// <param name="length"></param>
        /// <returns></returns>
        public static string ToHexString(byte[] bytes, int start, int length) {
            return string.Join(" ", bytes.Skip(start).Take(length).Select(a => a.ToString("X2")));
        }

        /// <summary>
        /// 消息类型对应的T716Constant名称
        /// </summary>
        /// <param name="messageType"></param>
        /// <returns></returns>
        public static string GetMessageTypeString(ushort messageType) {
            // Each public static field of T716Constant is read as a ushort. When two fields share
            // a value the first one returned wins, and a type with no matching field gives
            // "Unknown".
            var field = typeof(T716Constant).GetFields(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(a => (ushort)a.GetValue(null) == messageType);

            return field?.Name ?? "Unknown";
        }
    }
}
