/*
 * Turns a stream of received byte chunks into T716 messages. HandleMessage joins bytes left over
 * from the previous call with the new chunk, cuts out each 0x7b-to-0x7d frame, decodes it and
 * checks its check byte. HandleT716Message then parses the frame, reassembles split packets and
 * raises MessageReceived. Partial frames, a partly received packet set and the client ID stay on
 * the instance between calls, so one handler serves one byte stream, fed in arrival order.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace SOLLEVO.MarkProtocol {
    /// <summary>
    /// T716协议消息解析处理
    /// </summary>
    public class T716MessageHandler : BaseMessageHandler {
        /// <summary>
        /// 消息缓存
        /// </summary>
        private byte[] m_remainBytes;

        /// <summary>
        /// 消息分包缓存
        /// </summary>
        private Dictionary<int, byte[]> m_packetDic;

        /// <summary>
        /// 分包计数
        /// </summary>
        private int m_receivedPacketCount = 0;

        /// <summary>
        /// 设备标识ID
        /// </summary>
        private string m_clientID;

        public T716MessageHandler() {

        }

        /// <summary>
        /// 处理收到的数据
        /// </summary>
        /// <param name="bytes"></param>
        public override void HandleMessage(byte[] bytes) {            
            byte[] newBytes = bytes;

            // Bytes after the last unclosed 0x7b from the previous call go ahead of the new chunk,
            // so a frame split across reads is rebuilt.
            if(m_remainBytes != null && m_remainBytes.Length > 0) {
                newBytes = new byte[m_remainBytes.Length + bytes.Length];

                Buffer.BlockCopy(m_remainBytes, 0, newBytes, 0, m_remainBytes.Length);
                Buffer.BlockCopy(bytes, 0, newBytes, m_remainBytes.Length, bytes.Length);

                // The remainder is cleared before scanning, so if a frame below throws, the rest
                // of this joined buffer is not kept.
                m_remainBytes = null;
            }

            int startIndex = -1;
            for (int i = 0; i < newBytes.Length; i++) {
                var currentByte = newBytes[i];
                
                // A new 0x7b restarts the frame and drops the bytes since an earlier unclosed
                // start; a 0x7d seen with no start is ignored.
                if(currentByte == 0x7b){
                    //发现数据包起始位置
                    startIndex = i;

                } else if(currentByte == 0x7d && startIndex >= 0) {
                    //发现数据包结束位置
                    int length = i - startIndex + 1;
                    // 28 bytes is the smallest frame layout: start byte, 25-byte header, check
                    // byte and end byte, with an empty body.
                    if(length < 28) {
                        throw new Exception("数据包太短：" + T716Utility.ToHexString(newBytes, startIndex, length));
                    }

                    byte[] buffer = new byte[length];

                    Buffer.BlockCopy(newBytes, startIndex, buffer, 0, length);
                    // Decoding happens after the frame is cut, so the delimiters found above are
                    // taken from the raw stream.
                    buffer = T716Utility.Decode(buffer);

                    // A decoded frame is start byte, header, body, check byte, end byte. The check
                    // spans header and body, as on the sending side, and sits just before the end
                    // byte.
                    byte verify = T716Utility.Verify(buffer, 1, buffer.Length - 2);
                    if(verify != buffer[buffer.Length - 2]) {
                        throw new Exception( string.Format("校验码错误，正确校验码：{0}，错误数据：{1}", verify, T716Utility.ToHexString(newBytes, startIndex, length)));
                    }

                    HandleT716Message(buffer);

                    startIndex = -1;
                }
            }

            // An unclosed frame is kept for the next call; when every frame closed, nothing is
            // kept.
            if(startIndex >= 0 && startIndex < newBytes.Length) {
                m_remainBytes = new byte[newBytes.Length - startIndex];

                Buffer.BlockCopy(newBytes, startIndex, m_remainBytes, 0, m_remainBytes.Length);
            }
        }


        /// <summary>
        /// 处理报文
        /// </summary>
        /// <param name="buffer"></param>
        private void HandleT716Message(byte[] buffer) {
            var message = T716Message.FromBytes(buffer);

            var messageBuffer = message.BodyBuffer;

            if(message.Header.IsPacket){
                // Packet numbers must lie in 1..total, the range Generate writes.
                if (message.Header.MessagePacketTotalCount < 1
                    || message.Header.MessagePacketNo < 1
                    || message.Header.MessagePacketNo > message.Header.MessagePacketTotalCount) {
                    throw new Exception(string.Format("分包序号错误：{0}/{1}", message.Header.MessagePacketNo, message.Header.MessagePacketTotalCount));
                }

                // A serial number not in the current set starts a new set and discards any partly
                // received one. The keys are the serials of all packets in the set; serial 100 as
                // packet 2 of 3 gives keys 99, 100 and 101.
                if (m_packetDic == null || ! m_packetDic.ContainsKey(message.Header.MessageSerialNo)){
                    m_packetDic = new Dictionary<int, byte[]>();

                    int index = message.Header.MessageSerialNo - message.Header.MessagePacketNo;

                    for (int i = 0; i < message.Header.MessagePacketTotalCount; i++) {
                        m_packetDic[index + i + 1] = null;
                    }

                    m_receivedPacketCount = 0;
                }     

                // A repeated packet replaces its bytes without being counted twice.
                if (m_packetDic[message.Header.MessageSerialNo] == null) {
                    m_receivedPacketCount += 1;
                }
                m_packetDic[message.Header.MessageSerialNo] = message.BodyBuffer ?? new byte[0];

                // Until every expected serial has arrived, the method returns without raising an
                // event.
                if(m_receivedPacketCount != m_packetDic.Count) {
                    return;
                }

                messageBuffer = new byte[m_packetDic.Values.Sum( a => a.Length )];

                int offset = 0;
                // Bodies are joined in the order the dictionary yields its entries; keys were
                // added in ascending serial order, and since then only their values have changed.
                foreach (var item in m_packetDic) {
                    var bytes = item.Value;

                    Buffer.BlockCopy(bytes, 0, messageBuffer, offset, bytes.Length);
                    offset += bytes.Length;
                }

                m_packetDic = null;
            }

            var body = T716MessageBody.FromBytes(messageBuffer, message.Header.MessageType);
            // An authenticate body sets the client ID used for this message and every later
            // message on this handler.
            if(body is T716_0x0002 lp) {
                m_clientID = lp.ClientID;
            }

            // Before any authenticate message arrives, the session GUID text is used as the client
            // ID.
            if(string.IsNullOrEmpty(m_clientID)) {
                m_clientID = message.Header.SessionGuid.ToString();
            }

            OnMessageReceived(new MessageReceivedEventArgs(
                m_clientID,
                message.Header.SessionGuid, 
                (SenderPlatform)message.Header.Platform,
                body
            ));
        }
    }
}
