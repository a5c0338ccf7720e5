/*
 * Wraps a raw byte payload as a mark message. The constructor stores a copy of the given buffer,
 * and WriteToBytes returns that stored array itself.
 */
using System;

namespace SOLLEVO.MarkProtocol
{
    public class XmlBufferMessage : IMarkMessage
    {
        public byte[] DataBuffer
        {
            get;
            private set;
        }

        public XmlBufferMessage(byte[] buffer)
        {
            ReadFromBytes(buffer);
        }

        public void ReadFromBytes(byte[] buffer)
        {
            // A null buffer leaves DataBuffer as it was, which is null on a new instance.
            if (buffer != null)
            {
                DataBuffer = new byte[buffer.Length];
                System.Buffer.BlockCopy(buffer, 0, DataBuffer, 0, buffer.Length);
            }
        }

        public byte[] WriteToBytes()
        {
            return DataBuffer;
        }
    }
}
