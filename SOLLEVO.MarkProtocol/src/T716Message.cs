/*
 * Builds and parses one T716 frame. A frame is a header from T716MessageHeader, the body bytes and
 * a one-byte check value, all passed through T716Utility.Encode and wrapped in 0x7b and 0x7d.
 * Generate splits a body into frames of up to 0x3FFF bytes, taking serial numbers from
 * PacketUtility, and WriteToBytes then gives each frame's wire bytes. On receive, the handler
 * decodes a frame and calls FromBytes, which reads the header and copies the body out.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716应用层协议自定义数据格式
    /// </summary>
    public sealed class T716Message : IMarkMessage {
        /// <summary>
        /// 表头
        /// </summary>
        public T716MessageHeader Header { get; private set; }

        /// <summary>
        /// 消息体
        /// </summary>
        [JsonIgnore]
        public byte[] BodyBuffer { get; private set; }
        
        /// <summary>
        /// 构造方法
        /// </summary>
        private T716Message() {
            // The header starts empty and is filled by ReadFromBytes or Generate; the private
            // constructor means instances come only from those two paths.
            Header = new T716MessageHeader();
        }

        /// <summary>
        /// 要转换端转换完成的数据
        /// </summary>
        /// <param name="buffer"></param>
        public void ReadFromBytes(byte[] buffer) {
            // Index 0 holds the 0x7b start byte, so the header begins at 1.
            int index = 1;

            // A header is 25 bytes, or 29 with the two packet fields, so up to 29 bytes go to the
            // header reader, which reads only as far as its layout needs.
            int length = buffer.Length > 29 ? 29 : buffer.Length - 1;
            byte[] headerBuffer = new byte[length];

            Buffer.BlockCopy(buffer, index, headerBuffer, 0, length);

            Header.ReadFromBytes(headerBuffer);

            // The body starts right after the start byte and the header: 1 + 29 = 30 for a split
            // packet, 1 + 25 = 26 otherwise.
            index = Header.IsPacket ? 30 : 26;
            length = Header.MessageBodyLength;

            // A declared length that runs past the buffer is rejected; the check byte and end byte
            // after the body are not read here.
            if (length < 0 || index + length > buffer.Length) {
                throw new Exception("消息体长度错误：" + length.ToString());
            }

            byte[] bytes = new byte[length];

            Buffer.BlockCopy(buffer, index, bytes, 0, length);

            BodyBuffer = bytes;
        }

        /// <summary>
        /// 转换为字节流（要转换端使用）
        /// </summary>
        /// <returns></returns>
        public byte[] WriteToBytes() {
            var headerBytes = Header.WriteToBytes();

            // One extra byte holds the check value. Example: a 25-byte header and a 10-byte body
            // give 36 bytes before encoding.
            int length = Header.MessageBodyLength + headerBytes.Length + 1;

            byte[] bytes = new byte[length];

            //1.copy header bytes
            Buffer.BlockCopy(headerBytes, 0, bytes, 0, headerBytes.Length);

            //2.copy body bytes
            if(BodyBuffer != null && BodyBuffer.Length > 0) {
                // A null or empty body copies nothing; Generate leaves BodyBuffer null only when
                // MessageBodyLength is 0.
                Buffer.BlockCopy(BodyBuffer, 0, bytes, headerBytes.Length, Header.MessageBodyLength);
            }

            //3.calc verify value
            byte verify = T716Utility.Verify(bytes, 0, bytes.Length - 1);
            // The check value fills the last slot and covers every byte before it. It is computed
            // before encoding, and the handler checks it after decoding.
            bytes[bytes.Length - 1] = verify;

            //4.to back slash
            bytes = T716Utility.Encode(bytes);

            // The 0x7b and 0x7d delimiters are added after encoding, so the receiver can find
            // frame edges before it decodes.
            byte[] newBytes = new byte[bytes.Length + 2];
            newBytes[0] = 0x7b;
            Buffer.BlockCopy(bytes, 0, newBytes, 1, bytes.Length);
            newBytes[newBytes.Length - 1] = 0x7d;

            return newBytes;
        }

        /// <summary>
        /// 将二进制数据转换为T716Message
        /// </summary>
        /// <param name="buffer"></param>
        /// <returns></returns>
        public static T716Message FromBytes(byte[] buffer) {
            var message = new T716Message();

            message.ReadFromBytes(buffer);

            return message;
        }

        /// <summary>
        /// 将一个MarkBody对象转换生成一个或多个MarkMssage对象
        /// </summary>
        /// <param name="messageBody"></param>
        /// <returns></returns>
        public static List<T716Message> Generate(
            Guid sessionGuid,
            byte platform,
            IT716MessageBody messageBody
        ) {
            if(messageBody == null) {
                throw new ArgumentNullException("messageBody");
            }

            var messages = new List<T716Message>();

            var bodyBytes = messageBody.WriteToBytes();

            // A body whose WriteToBytes returns null is sent as a single frame with length 0.
            int totalLength = 0;
            if(bodyBytes != null) {
                totalLength = bodyBytes.Length;
            }

            ushort totalMessageCount = 1;
            var serialNoQueue = new Queue<ushort>();

            // Example: 40000 bytes give 40000 / 16383 = 2, remainder 7234. That makes three
            // packets of 16383, 16383 and 7234 bytes with consecutive serial numbers.
            if(totalLength > 0x3FFF) {
                totalMessageCount = (ushort)(totalLength / 0x3FFF);

                if(totalLength % 0x3FFF != 0) {
                    totalMessageCount += 1;
                }

                var serialQuery = PacketUtility.GetMessageSerialNo(totalMessageCount);
                foreach (var item in serialQuery) {
                    serialNoQueue.Enqueue(item);
                }
            } else {
                // A body that fits one frame takes a single serial number and is not marked as a
                // split packet.
                serialNoQueue.Enqueue(PacketUtility.GetMessageSerialNo());
            }

            ushort totalCount = (ushort)serialNoQueue.Count;
            ushort packetNo = 1;
            int cutLength = 0;

            while (serialNoQueue.Count > 0) {
                var message = new T716Message();

                message.Header.MessageType = messageBody.MessageType;
                message.Header.MessageSerialNo = serialNoQueue.Dequeue();

                // Each frame takes at most 0x3FFF bytes of what is left; totalLength shrinks as
                // the loop advances.
                message.Header.MessageBodyLength = totalLength > 0x3FFF ? 
                    0x3FFF : totalLength;

                message.Header.SessionGuid = sessionGuid;
                message.Header.Platform = platform;

                // Packet fields are set only for split bodies. Packet numbers run from 1 to
                // totalCount, the range the handler accepts.
                if(totalCount > 1) {
                    message.Header.IsPacket = true;

                    message.Header.MessagePacketTotalCount = totalCount;
                    message.Header.MessagePacketNo = packetNo++;
                }

                if(message.Header.MessageBodyLength > 0 && bodyBytes != null) {
                    var bytes = new byte[message.Header.MessageBodyLength];

                    // cutLength tracks how far into the body the earlier frames have reached.
                    Buffer.BlockCopy(bodyBytes, cutLength, bytes, 0, message.Header.MessageBodyLength);

                    message.BodyBuffer = bytes;
                }

                totalLength -= message.Header.MessageBodyLength;
                cutLength += message.Header.MessageBodyLength;

                messages.Add(message);
            }

            return messages;
        }
      
        /// <summary>
        /// 转换为字符串
        /// </summary>
        /// <returns></returns>
        public override string ToString() {
            // JsonIgnore keeps BodyBuffer out, so the text shows only the header, with null and
            // default values left out.
            return Newtonsoft.Json.JsonConvert.SerializeObject(this, Formatting.None, new JsonSerializerSettings {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore
            });
        }
    }
} 
