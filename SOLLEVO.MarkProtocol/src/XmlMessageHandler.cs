/*
 * Splits an incoming byte stream into XML command frames and any raw file data that follows them,
 * raising OnMessageReceived for the decoded messages. HandleMessage puts bytes kept from the
 * previous call in front of the new chunk, then routes the data by m_hasFile. HandleCommand scans
 * for prefix and suffix markers and parses each frame, and a FileSendBegin frame switches the
 * handler into file mode. HandleFile then collects exactly FileSize bytes, raises a T716_0x0200
 * when done, and passes any later bytes back to HandleCommand. Chunks must arrive in stream order,
 * since the fields carry state from one call to the next.
 */
using System;
using System.Text;

namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Xml消息请求处理
    /// </summary>
    public class XmlMessageHandler : BaseMessageHandler
    {
        /// <summary>
        /// 剩余的字节数据
        /// </summary>
        private byte[] m_remainBytes;

        /// <summary>
        /// 文件数据
        /// </summary>
        private byte[] m_fileBytes;

        /// <summary>
        /// 是否有文件
        /// </summary>
        private bool m_hasFile;

        /// <summary>
        /// 文件偏移值
        /// </summary>
        private int m_fileOffset;

        /// <summary>
        /// 文件大小
        /// </summary>
        private int m_fileSize;

        /// <summary>
        /// 是否是服务器处理程序
        /// </summary>
        private readonly bool m_isServer;

        /// <summary>
        /// 文档句柄
        /// </summary>
        private long m_hwnd;

        /// <summary>
        /// 文件名称
        /// </summary>
        private string m_fileName;

        /// <summary>
        /// 客户端uid
        /// </summary>
        private string m_clientID;

        /// <summary>
        /// 平台类型
        /// </summary>
        private SenderPlatform m_platform;

        /// <summary>
        /// 文档页码
        /// </summary>
        private int m_pageNo;

        /// <summary>
        /// 图片宽度
        /// </summary>
        private int m_width;

        /// <summary>
        /// 图片高度
        /// </summary>
        private int m_height;

        public XmlMessageHandler()
        {
        }

        /// <summary>
        /// With the parameterless constructor m_isServer stays false, so no authentication event is
        /// raised per frame.
        /// </summary>
        public XmlMessageHandler(bool isServer)
        {
            this.m_isServer = isServer;
        }

        public override void HandleMessage(byte[] bytes)
        {
            try
            {
                byte[] newBytes = bytes;
                // Bytes held back from an unfinished frame are joined in front of the new chunk so
                // that frame can be completed. m_remainBytes is cleared so those bytes are used
                // only once.
                if (m_remainBytes != null && m_remainBytes.Length > 0)
                {
                    newBytes = new byte[m_remainBytes.Length + bytes.Length];
                    Buffer.BlockCopy(m_remainBytes, 0, newBytes, 0, m_remainBytes.Length);
                    Buffer.BlockCopy(bytes, 0, newBytes, m_remainBytes.Length, bytes.Length);
                    m_remainBytes = null;
                }
                if (m_hasFile)
                {
                    HandleFile(newBytes);
                }
                else
                {
                    HandleCommand(newBytes);
                }
            }
            catch (Exception ex)
            {
                // Any failure is rethrown as a plain Exception whose text includes m_hasFile and
                // the original exception, so the original exception type is lost.
                throw new Exception(String.Format("是否有未完成文件：{0}，{1}", this.m_hasFile, ex));
            }
        }

        private void HandleCommand(byte[] bytes)
        {
            // remainIndex marks the first byte not yet consumed by a complete frame; startIndex is
            // -1 while no frame is open.
            int remainIndex = 0;
            int i = 0;
            int startIndex = -1;
            // 解包
            while (i + XmlMessageUtility.Suffix.Length <= bytes.Length)
            {
                if (startIndex < 0)
                {
                    if (XmlMessageUtility.HasPrefix(bytes, i))
                    {
                        startIndex = i;
                        i += XmlMessageUtility.Prefix.Length;
                        continue;
                    }
                    // Outside a frame the data must begin with a prefix. Anything else raises a
                    // protocol error whose text is the rest of the buffer decoded as UTF-16.
                    throw new Exception("协议错误：" + Encoding.Unicode.GetString(bytes, i, bytes.Length - i));
                }
                else
                {
                    if (XmlMessageUtility.HasSuffix(bytes, i))
                    {
                        // The frame runs from the start of the prefix through the end of the
                        // suffix, so both markers are included in the bytes handed to FromBytes.
                        byte[] data = new byte[i + XmlMessageUtility.Suffix.Length - startIndex];
                        Buffer.BlockCopy(bytes, startIndex, data, 0, data.Length);
                        i += XmlMessageUtility.Suffix.Length;
                        remainIndex = i;
                        startIndex = -1;

                        XmlCommandMessage xMessage = XmlCommandMessage.FromBytes(data);
                        // In server mode every frame, whatever its mode, first raises an
                        // authentication message built from it.
                        if (this.m_isServer)
                        {
                            var reqMsg = XmlMessageUtility.ToT716AuthenticateMessage(xMessage);
                            OnMessageReceived(new MessageReceivedEventArgs(xMessage.ClientID, Guid.Empty, xMessage.Platform, reqMsg));
                        }
                        bool hasFile = false;
                        switch (xMessage.Mode)
                        {
                            case XmlCommandMode.FileSendBegin:
                                {
                                    // Records the frame's metadata for the T716_0x0200 that
                                    // HandleFile raises later; CurrentIndex becomes the page
                                    // number.
                                    this.m_hwnd = xMessage.Hwnd;
                                    this.m_fileName = xMessage.FileName;
                                    this.m_clientID = xMessage.ClientID;
                                    this.m_platform = xMessage.Platform;
                                    this.m_pageNo = xMessage.CurrentIndex;
                                    this.m_width = xMessage.Width;
                                    this.m_height = xMessage.Height;
                                    if (xMessage.FileSize < 0)
                                    {
                                        throw new Exception("协议错误：文件大小 " + xMessage.FileSize);
                                    }
                                    this.m_hasFile = true;
                                    this.m_fileSize = xMessage.FileSize;
                                    this.m_fileBytes = new byte[0];
                                    this.m_fileOffset = 0;
                                    hasFile = true;
                                    break;
                                }
                            case XmlCommandMode.Heartbeat:
                            case XmlCommandMode.SlideImages:
                            case XmlCommandMode.SlidePageUp:
                            case XmlCommandMode.SlidePageDown:
                            case XmlCommandMode.SlideShowEnd:
                            case XmlCommandMode.SlideShowBegin:
                                {
                                    // These modes are converted and raised at once. Frames with
                                    // any other mode raise nothing here apart from the server
                                    // authentication event.
                                    IT716MessageBody message = XmlMessageUtility.ToT716Message(xMessage, m_isServer);
                                    OnMessageReceived(new MessageReceivedEventArgs(xMessage.ClientID, Guid.Empty, xMessage.Platform, message));
                                    break;
                                }
                        }
                        // Scanning stops right after a FileSendBegin frame, because the bytes that
                        // follow are file data, not frames.
                        if (hasFile)
                        {
                            break;
                        }
                    }
                    else
                    {
                        i++;
                    }
                }
            }
            // 存储剩余数据
            if (remainIndex < bytes.Length)
            {
                // Includes any open frame still waiting for its suffix, prefix and all, so the
                // next call scans it again from its start.
                byte[] cacheData = new byte[bytes.Length - remainIndex];
                Buffer.BlockCopy(bytes, remainIndex, cacheData, 0, cacheData.Length);
                m_remainBytes = cacheData;

                // 剩余数据作为文件数据处理
                if (m_hasFile)
                {
                    // In file mode the leftover bytes are file data, so they are passed on
                    // directly instead of being cached.
                    m_remainBytes = null;
                    HandleFile(cacheData);
                }
            }
        }

        private void HandleFile(byte[] buffer)
        {
            int remainIndex = 0;
            // Bytes go to the file only while a transfer is open; once m_fileBytes is null, the
            // whole buffer goes to HandleCommand.
            if (this.m_fileBytes != null && this.m_fileOffset <= this.m_fileSize)
            {
                // Takes at most the bytes still owed. With FileSize 1000, offset 900 and a
                // 300-byte buffer, 100 bytes go to the file and 200 are left over.
                int length = this.m_fileSize - this.m_fileOffset;
                if (length > buffer.Length)
                {
                    length = buffer.Length;
                }
                EnsureFileCapacity(this.m_fileOffset + length);
                Buffer.BlockCopy(buffer, 0, this.m_fileBytes, this.m_fileOffset, length);
                this.m_fileOffset += length;
                // A file with size 0 is complete at once, with no bytes taken.
                if (this.m_fileOffset == this.m_fileSize)
                {
                    // The page number, width and height are cast to ushort, which keeps only their
                    // low 16 bits.
                    var imageMsg = new T716_0x0200(this.m_hwnd, (ushort)this.m_pageNo, (ushort)this.m_width, (ushort)this.m_height, this.m_fileName, this.m_fileBytes);
                    OnMessageReceived(new MessageReceivedEventArgs(this.m_clientID, Guid.Empty, this.m_platform, imageMsg));
                    this.m_fileBytes = null;
                    this.m_hasFile = false;
                    this.m_fileName = string.Empty;
                }
                remainIndex = length;
            }
            if (remainIndex < buffer.Length)
            {
                byte[] localBytes = new byte[buffer.Length - remainIndex];
                Buffer.BlockCopy(buffer, remainIndex, localBytes, 0, localBytes.Length);
                // Bytes past the end of the file are parsed as commands, and these may start
                // another transfer.
                HandleCommand(localBytes);
            }
        }

        private void EnsureFileCapacity(int required)
        {
            if (this.m_fileBytes.Length >= required)
            {
                return;
            }
            // Growth doubles in long arithmetic but is capped at m_fileSize, so the finished array
            // is exactly FileSize long. For 1000 bytes arriving 100 at a time, the capacity steps
            // through 100, 200, 400, 800 and then 1000.
            long doubled = (long)this.m_fileBytes.Length * 2;
            int capacity = (int)Math.Max(required, Math.Min(this.m_fileSize, doubled));
            Array.Resize(ref this.m_fileBytes, capacity);
        }
    }
}
