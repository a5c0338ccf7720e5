/*
 * Converts between integers and big-endian byte arrays. Reading folds the bytes, front first, into
 * a long and then narrows it. Writing takes the low bytes of the value, most significant first.
 */
namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// 大端序转换：T716报文的数值均以大端序写在线路上
    /// </summary>
    internal static class Endian {
        /// <summary>
        /// 读取大端序的2字节无符号整数
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        internal static ushort ToBigEndianUInt16(byte[] bytes) {
            return (ushort)ToBigEndianInt64(bytes);
        }

        /// <summary>
        /// 读取大端序的4字节整数
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        internal static int ToBigEndianInt32(byte[] bytes) {
            // The four bytes FF FF FF FE fold to 0xFFFFFFFE, which the cast turns into -2.
            return (int)ToBigEndianInt64(bytes);
        }

        /// <summary>
        /// 读取大端序的8字节整数（也用于较短的数组）
        /// </summary>
        /// <param name="bytes"></param>
        /// <returns></returns>
        internal static long ToBigEndianInt64(byte[] bytes) {
            long value = 0;
            foreach (var b in bytes) {
                // Each byte shifts the earlier ones up, so {0x01,0x02} gives 0x0102, which is 258.
                // Beyond eight bytes, the earliest bytes shift out.
                value = (value << 8) | b;
            }

            return value;
        }

        internal static byte[] ToBigEndianBytes(ushort value) {
            return ToBigEndianBytes(value, 2);
        }

        internal static byte[] ToBigEndianBytes(int value) {
            return ToBigEndianBytes(value, 4);
        }

        internal static byte[] ToBigEndianBytes(long value) {
            return ToBigEndianBytes(value, 8);
        }

        /// <summary>
        /// 取数值低size个字节，高位在前
        /// </summary>
        private static byte[] ToBigEndianBytes(long value, int size) {
            var bytes = new byte[size];
            // Fills from the last index backward, so ushort 0x1234 gives {0x12,0x34}. A negative
            // int keeps its two's-complement low four bytes.
            for (int i = size - 1; i >= 0; i--) {
                bytes[i] = (byte)value;
                value >>= 8;
            }

            return bytes;
        }
    }
}
