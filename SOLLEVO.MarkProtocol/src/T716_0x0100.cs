/*
 * Carries a single 8-byte handle, the inherited Hwnd, as a message body of type
 * T716Constant.ClientSlideQuit. Both ReadFromBytes and WriteToBytes branch on
 * BitConverter.IsLittleEndian. On little-endian hosts they use the Endian helpers.
 */
using System;
using System.IO;

namespace SOLLEVO.MarkProtocol
{
    public sealed class T716_0x0100 : T716ShowMessageBody
    {
        public override ushort MessageType
        {
            get { return T716Constant.ClientSlideQuit; }
        }

        public T716_0x0100()
        {
        }

        public T716_0x0100(long hwnd)
        {
            Hwnd = hwnd;
        }

        public override void ReadFromBytes(byte[] buffer)
        {
            // A null buffer or one shorter than 8 bytes is ignored without error, and Hwnd keeps
            // its current value.
            if (buffer == null || buffer.Length < 8)
            {
                return;
            }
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
