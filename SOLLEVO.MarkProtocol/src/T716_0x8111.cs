/*
 * Reply body for the server slide-previous code that carries only the window handle, written as 8
 * big-endian bytes and read back from the first 8 bytes of a buffer.
 */
using System;
using System.IO;

namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Reply body with only the 8-byte big-endian window handle.
    /// </summary>
    public class T716_0x8111 : T716ShowMessageBody
    {
        public override ushort MessageType
        {
            get { return T716Constant.ServerSlidePrevious; }
        }

        public T716_0x8111()
        {
        }

        public T716_0x8111(long hwnd)
        {
            Hwnd = hwnd;
        }

        /// <summary>
        /// Reading stops after 8 bytes, so trailing bytes in a longer buffer are ignored.
        /// </summary>
        public override void ReadFromBytes(byte[] buffer)
        {
            // Buffers under 8 bytes are ignored and Hwnd keeps its previous value.
            if (buffer != null && buffer.Length >= 8)
            {
                using (var reader = new BinaryReader(new MemoryStream(buffer)))
                {
                    if (BitConverter.IsLittleEndian)
                    {
                        Hwnd = Endian.ToBigEndianInt64(reader.ReadBytes(8));
                    }
                    else
                    {
                        Hwnd = reader.ReadInt64();
                    }
                }
            }
        }

        /// <summary>
        /// With a single fixed field, the handle bytes are returned directly instead of being built
        /// up through a BinaryWriter.
        /// </summary>
        public override byte[] WriteToBytes()
        {
            if (BitConverter.IsLittleEndian)
            {
                return Endian.ToBigEndianBytes(Hwnd);
            }
            else
            {
                return BitConverter.GetBytes(Hwnd);
            }
        }
    }
}
