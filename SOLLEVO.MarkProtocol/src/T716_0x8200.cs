/*
 * Holds a server image request for one page: the window handle, the page number, and the width and
 * height, converted to and from a fixed 14-byte big-endian block. ReadFromBytes and WriteToBytes
 * walk the fields in the same order, so adding a field means changing both together; unlike the
 * client image body, no name or image data follows.
 */
using System;
using System.IO;

namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Image reply: hwnd(8) page(2) width(2) height(2), 14 bytes big-endian, with no image data.
    /// </summary>
    public sealed class T716_0x8200 : T716ShowMessageBody
    {
        public override ushort MessageType
        {
            get { return T716Constant.ServerRequestImage; }
        }

        public ushort PageNo { get; set; }

        /// <summary>
        /// Width and Height are unsigned 16-bit, so each size stays within 0 to 65535 and takes 2
        /// bytes on the wire.
        /// </summary>
        public ushort Width { get; set; }

        public ushort Height { get; set; }

        public T716_0x8200()
        {
        }

        /// <summary>
        /// Sets every field that WriteToBytes needs; the parameterless form leaves PageNo, Width
        /// and Height at 0 until ReadFromBytes runs.
        /// </summary>
        public T716_0x8200(long hwnd, ushort pageNo, ushort width, ushort height)
        {
            Hwnd = hwnd;
            PageNo = pageNo;
            Width = width;
            Height = height;
        }

        public override void ReadFromBytes(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            // A buffer shorter than 14 bytes throws EndOfStreamException from BinaryReader or a
            // conversion error.
            using (var reader = new BinaryReader(new MemoryStream(buffer)))
            {
                // The offsets are fixed: handle at 0, page at 8, width at 10 and height at 12, so
                // bytes after the 14th are never read.
                if (BitConverter.IsLittleEndian)
                {
                    Hwnd = Endian.ToBigEndianInt64(reader.ReadBytes(8));
                    PageNo = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                    Width = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                    Height = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                }
                else
                {
                    Hwnd = reader.ReadInt64();
                    PageNo = reader.ReadUInt16();
                    Width = reader.ReadUInt16();
                    Height = reader.ReadUInt16();
                }
            }
        }

        public override byte[] WriteToBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    // Field order must match ReadFromBytes exactly because there are no field
                    // tags.
                    if (BitConverter.IsLittleEndian)
                    {
                        writer.Write(Endian.ToBigEndianBytes(Hwnd));
                        writer.Write(Endian.ToBigEndianBytes(PageNo));
                        writer.Write(Endian.ToBigEndianBytes(Width));
                        writer.Write(Endian.ToBigEndianBytes(Height));
                    }
                    else
                    {
                        writer.Write(Hwnd);
                        writer.Write(PageNo);
                        writer.Write(Width);
                        writer.Write(Height);
                    }
                }
                // ToArray runs after disposing the writer has closed the stream, which
                // MemoryStream still permits, and returns exactly the 14 bytes written.
                return stream.ToArray();
            }
        }
    }
}
