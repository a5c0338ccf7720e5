/*
 * Encodes and decodes a slide-show message body: page counts, a flag, the inherited Hwnd, a window
 * rectangle and an optional version string. The fixed part is 33 bytes: two 2-byte page fields,
 * one flag byte, the 8-byte handle and four 4-byte integers. A 2-byte length and that many UTF-8
 * bytes follow it. WriteToBytes always emits the length field, but ReadFromBytes also accepts
 * buffers that stop after the fixed part, so both methods must keep the same field order.
 */
using System;
using System.IO;
using System.Text;

namespace SOLLEVO.MarkProtocol
{
    public sealed class T716_0x0101 : T716ShowMessageBody
    {
        public override ushort MessageType
        {
            get { return T716Constant.ClientSlideShow; }
        }

        public ushort TotalPage { get; set; }

        public ushort PageNo { get; set; }

        public bool IsFake { get; set; }

        public int Left { get; set; }

        public int Top { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public string Version { get; set; }

        public T716_0x0101()
        {
        }

        /// <summary>
        /// Sets every property in one step; hwnd goes to the inherited Hwnd.
        /// </summary>
        public T716_0x0101(ushort totalPage, ushort pageNo, bool isFake, long hwnd, int left, int top, int width, int height, string version)
        {
            TotalPage = totalPage;
            PageNo = pageNo;
            IsFake = isFake;
            Hwnd = hwnd;
            Left = left;
            Top = top;
            Width = width;
            Height = height;
            Version = version;
        }

        public override void ReadFromBytes(byte[] buffer)
        {
            if (buffer == null)
            {
                throw new ArgumentNullException("buffer");
            }
            using (var stream = new MemoryStream(buffer))
            {
                using (var reader = new BinaryReader(stream))
                {
                    // Holds the UTF-8 byte count of Version; it stays 0 when the buffer ends right
                    // after the 33-byte fixed part.
                    int versionLength = 0;
                    if (BitConverter.IsLittleEndian)
                    {
                        TotalPage = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                        PageNo = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                        // BinaryReader reads the flag as one byte, and any nonzero byte reads as
                        // true.
                        IsFake = reader.ReadBoolean();
                        Hwnd = Endian.ToBigEndianInt64(reader.ReadBytes(8));
                        Left = Endian.ToBigEndianInt32(reader.ReadBytes(4));
                        Top = Endian.ToBigEndianInt32(reader.ReadBytes(4));
                        Width = Endian.ToBigEndianInt32(reader.ReadBytes(4));
                        Height = Endian.ToBigEndianInt32(reader.ReadBytes(4));
                        if (buffer.Length - stream.Position > 0)
                        {
                            versionLength = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                        }
                    }
                    else
                    {
                        TotalPage = reader.ReadUInt16();
                        PageNo = reader.ReadUInt16();
                        IsFake = reader.ReadBoolean();
                        Hwnd = reader.ReadInt64();
                        Left = reader.ReadInt32();
                        Top = reader.ReadInt32();
                        Width = reader.ReadInt32();
                        Height = reader.ReadInt32();
                        if (buffer.Length - stream.Position > 0)
                        {
                            versionLength = reader.ReadUInt16();
                        }
                    }
                    // A zero length leaves Version unchanged rather than setting it to an empty
                    // string. ReadBytes returns fewer bytes when the buffer is shorter than the
                    // stated length, so a cut-off version decodes from whatever is present.
                    if (versionLength > 0)
                    {
                        Version = System.Text.Encoding.UTF8.GetString(reader.ReadBytes(versionLength));
                    }
                }
            }
        }

        public override byte[] WriteToBytes()
        {
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    // A null Version is written as a zero length with no text bytes, and
                    // ReadFromBytes then leaves Version untouched.
                    byte[] bytes = new byte[0];
                    if (Version != null)
                    {
                        bytes = Encoding.UTF8.GetBytes(Version);
                    }
                    // The same value feeds the 2-byte length field and the count of bytes written,
                    // so the two always agree. For "1.0" it is 3, and the whole message is 33 + 2
                    // + 3 = 38 bytes.
                    ushort length = (ushort)bytes.Length;
                    if (BitConverter.IsLittleEndian)
                    {
                        writer.Write(Endian.ToBigEndianBytes(TotalPage));
                        writer.Write(Endian.ToBigEndianBytes(PageNo));
                        // BinaryWriter writes the bool as a single byte, 1 or 0, matching the one
                        // byte ReadFromBytes reads.
                        writer.Write(IsFake);
                        writer.Write(Endian.ToBigEndianBytes(Hwnd));
                        writer.Write(Endian.ToBigEndianBytes(Left));
                        writer.Write(Endian.ToBigEndianBytes(Top));
                        writer.Write(Endian.ToBigEndianBytes(Width));
                        writer.Write(Endian.ToBigEndianBytes(Height));
                        writer.Write(Endian.ToBigEndianBytes(length));
                    }
                    else
                    {
                        writer.Write(TotalPage);
                        writer.Write(PageNo);
                        writer.Write(IsFake);
                        writer.Write(Hwnd);
                        writer.Write(Left);
                        writer.Write(Top);
                        writer.Write(Width);
                        writer.Write(Height);
                        writer.Write(length);
                    }
                    writer.Write(bytes, 0, length);
                }
                // ToArray is called after the writer is disposed; a closed MemoryStream still
                // returns its contents.
                return stream.ToArray();
            }
        }
    }
}
