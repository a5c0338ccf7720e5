/*
 * Writes a page-change body as the window handle followed by the page number, both big-endian, and
 * parses that same 10-byte layout back into Hwnd and PageNo. ReadFromBytes and WriteToBytes must
 * keep the same field order because the layout has no tags or lengths.
 */
using System;
using System.IO;

namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Body for a page change: hwnd(8) then page number(2), 10 bytes in all, big-endian.
    /// </summary>
    public sealed class T716_0x0110 : T716ShowMessageBody
    {
        public override ushort MessageType
        {
            get { return T716Constant.ClientSlideNext; }
        }

        /// <summary>
        /// Unsigned 16-bit, so the page ranges from 0 to 65535 and takes exactly 2 bytes after the
        /// handle.
        /// </summary>
        public ushort PageNo { get; set; }

        public T716_0x0110()
        {
        }

        /// <summary>
        /// Sets both fields so WriteToBytes can run at once; the parameterless form leaves PageNo
        /// at 0 until ReadFromBytes fills it.
        /// </summary>
        public T716_0x0110(long hwnd, ushort pageNo)
        {
            Hwnd = hwnd;
            PageNo = pageNo;
        }

        public override void ReadFromBytes(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // A buffer shorter than 10 bytes makes BinaryReader throw EndOfStreamException, and
            // the big-endian conversion may fail on short arrays.
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // For example, a 10-byte buffer gives bytes 0 to 7 as Hwnd and bytes 8 and 9 as
                // PageNo; anything after the tenth byte is not read.
                if (BitConverter.IsLittleEndian)
                {
                    Hwnd = Endian.ToBigEndianInt64(reader.ReadBytes(8));
                    PageNo = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                }
                else
                {
                    Hwnd = reader.ReadInt64();
                    PageNo = reader.ReadUInt16();
                }
            }
        }

        public override byte[] WriteToBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    if (BitConverter.IsLittleEndian)
                    {
                        writer.Write(Endian.ToBigEndianBytes(Hwnd));
                        writer.Write(Endian.ToBigEndianBytes(PageNo));
                    }
                    else
                    {
                        writer.Write(Hwnd);
                        writer.Write(PageNo);
                    }
                }
                // ToArray is called after the writer's using block has flushed and closed the
                // stream, which MemoryStream still allows.
                return stream.ToArray();
            }
        }
    }
}
