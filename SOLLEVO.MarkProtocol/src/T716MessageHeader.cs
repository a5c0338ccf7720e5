/*
 * Holds the T716 frame header and converts it to and from bytes. The layout, in order, is: message
 * type (2), a 16-bit field with the body length in its low 14 bits and the split flag in its top
 * bit (2), session GUID (16), platform (1), version flag (2) and serial number (2). Split packets
 * add total count (2) and packet number (2), making 25 or 29 bytes. On little-endian hosts,
 * numbers pass through Endian to get big-endian order. T716Message calls WriteToBytes when sending
 * and ReadFromBytes on a slice of a received frame.
 */
using System;
using System.IO;
using System.Linq;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716应用层协议自定义数据包报文包头
    /// </summary>
    /// <remarks>
    /// 数据包1个字节00H，asc 码为null；
    /// 报文数据长度16bit，0x00-0x7fff，包示标志为1时，长度为0；
    /// 包示标志为1 ，长度扩充2个字节，从0x00-0x3fff，消息体总长度需用多条报文传输，该字段标志为当前报文消息体的长度；
    /// 包示标志为0 ，长度从0x00-0x3fff，该字段标志消息体长度；
    /// 包示标志1bit最高位，0为非分包，1为分包；
    /// 编码为大端序
    /// </remarks>
    public sealed class T716MessageHeader : IMarkMessage {
        /// <summary>
        /// 消息类型
        /// </summary>
        public ushort MessageType { get; internal set; }

        /// <summary>
        /// 消息体长度
        /// </summary>
        public int MessageBodyLength { get; internal set; }

        /// <summary>
        /// 是否分包
        /// </summary>
        public bool IsPacket { get; internal set; }

        /// <summary>
        /// 一次连接会话ID
        /// </summary>
        public Guid SessionGuid { get; internal set; }

        /// <summary>
        /// 操作系统平台
        /// </summary>
        public byte Platform { get; internal set; }

        /// <summary>
        /// 版本标识
        /// </summary>
        public byte[] VersionFlag { get; internal set; } = new byte[] { 0x02, 0x00 };

        /// <summary>
        /// 消息序号
        /// </summary>
        public ushort MessageSerialNo { get; internal set; }

        /// <summary>
        /// 消息分包总数
        /// </summary>
        public ushort MessagePacketTotalCount { get; internal set; }

        /// <summary>
        /// 分包消息序号
        /// </summary>
        public ushort MessagePacketNo { get; internal set; }

        /// <summary>
        /// 构造方法
        /// </summary>
        internal T716MessageHeader() {

        }

        /// <summary>
        /// 将二进制报文数据转换为具体的包头对象
        /// </summary>
        /// <param name="buffer"></param>
        public void ReadFromBytes(byte[] buffer) {
            // The reader takes only the bytes the layout needs, so extra bytes after the header
            // are ignored.
            using (var reader = new BinaryReader(new MemoryStream(buffer))){
                //编码为大端序
                if (BitConverter.IsLittleEndian) {
                    MessageType = Endian.ToBigEndianUInt16( reader.ReadBytes(2));

                    ushort messageLengthPacketFlag = Endian.ToBigEndianUInt16(reader.ReadBytes(2));

                    // The Guid byte-array constructor reads the same byte layout that ToByteArray
                    // produces in WriteToBytes, so the session value round-trips.
                    SessionGuid = new System.Guid(reader.ReadBytes(16));

                    Platform = reader.ReadByte();

                    VersionFlag = reader.ReadBytes(2);

                    MessageSerialNo = Endian.ToBigEndianUInt16( reader.ReadBytes(2));

                    // Example: field 0x8005 gives length 5 with IsPacket true; 0x0005 gives length
                    // 5, not split. Bit 0x4000 feeds neither value.
                    MessageBodyLength = messageLengthPacketFlag & 0x3FFF;
                    IsPacket = (messageLengthPacketFlag & 0x8000) == 0x8000;
                    // The packet fields are on the wire only when the flag is set, which is why
                    // the header is 25 or 29 bytes.
                    if (IsPacket) {
                        MessagePacketTotalCount = Endian.ToBigEndianUInt16( reader.ReadBytes(2));
                        MessagePacketNo = Endian.ToBigEndianUInt16( reader.ReadBytes(2));
                    }
                } else {
                    // This branch reads the same layout with the reader's own integer methods.
                    MessageType = reader.ReadUInt16();
                    ushort messageLengthPacketFlag = reader.ReadUInt16();
                    SessionGuid = new System.Guid( reader.ReadBytes(16));

                    Platform = reader.ReadByte();

                    VersionFlag = reader.ReadBytes(2);

                    MessageSerialNo = reader.ReadUInt16();

                    MessageBodyLength = messageLengthPacketFlag & 0x3FFF;
                    IsPacket = (messageLengthPacketFlag & 0x8000) == 0x8000;
                    if (IsPacket) {
                        MessagePacketTotalCount = reader.ReadUInt16();
                        MessagePacketNo = reader.ReadUInt16();
                    }
                }
            }
        }


        /// <summary>
        /// 转换为字节流
        /// </summary>
        /// <returns></returns>
        public byte[] WriteToBytes() {
            // An empty session GUID is refused, so every header written names a session.
            if(SessionGuid == System.Guid.Empty) {
                throw new ArgumentException("SessionGuid");
            }
            
            using(var stream = new MemoryStream()) {
                using(var writer = new BinaryWriter(stream)) {
                    // The length is stored in the low bits without masking; Generate keeps it at
                    // or below 0x3FFF, so it never touches the 0x8000 flag.
                    ushort messageLengthPacketFlag = (ushort)MessageBodyLength;
                    if(IsPacket) {
                        messageLengthPacketFlag |= 0x8000;
                    }

                    //编码为大端序
                    if(BitConverter.IsLittleEndian) {
                        writer.Write(Endian.ToBigEndianBytes(MessageType));
                        writer.Write(Endian.ToBigEndianBytes(messageLengthPacketFlag));
                        writer.Write(SessionGuid.ToByteArray());
                        writer.Write(Platform);
                        // Only the first two bytes of VersionFlag are written, so it needs at
                        // least two; by default it holds 0x02, 0x00.
                        writer.Write(VersionFlag, 0, 2);
                        writer.Write(Endian.ToBigEndianBytes(MessageSerialNo));

                        if(IsPacket) {
                            writer.Write(Endian.ToBigEndianBytes(MessagePacketTotalCount));
                            writer.Write(Endian.ToBigEndianBytes(MessagePacketNo));
                        }
                    } else {
                        writer.Write(MessageType);
                        writer.Write(messageLengthPacketFlag);
                        writer.Write(SessionGuid.ToByteArray());
                        writer.Write(Platform);
                        writer.Write(VersionFlag, 0, 2);
                        writer.Write(MessageSerialNo);

                        if(IsPacket) {
                            writer.Write(MessagePacketTotalCount);
                            writer.Write(MessagePacketNo);
                        }
                    }
                }

                // Disposing the writer flushes it into the stream, and MemoryStream.ToArray still
                // returns the data after the stream is closed.
                return stream.ToArray();
            }
        }      
    }
}
