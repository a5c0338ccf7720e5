/*
 * Encodes and decodes an image upload body: the inherited Hwnd, a page number, image width and
 * height, a file name and the raw image bytes. The layout is a 16-byte header (8-byte handle,
 * three 2-byte fields and a 2-byte name length), then the UTF-8 name, then the image. The image
 * has no length of its own and runs to the end of the buffer. XmlMessageHandler builds one of
 * these when a file transfer completes.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json;

namespace SOLLEVO.MarkProtocol
{
    public sealed class T716_0x0200 : T716ShowMessageBody
    {
        public override ushort MessageType
        {
            get { return T716Constant.ClientUploadImage; }
        }

        public ushort PageNo { get; set; }

        public ushort Width { get; set; }

        public ushort Height { get; set; }

        public string ImageName { get; set; }

        /// <summary>
        /// Excluded from Newtonsoft.Json serialization, so JSON output of this body leaves out the
        /// image bytes.
        /// </summary>
        [JsonIgnore]
        public byte[] ImageBuffer { get; set; }

        public T716_0x0200()
        {
        }

        public T716_0x0200(long hwnd, ushort pageNo, ushort width, ushort height, string imageName, byte[] imageBuffer)
        {
            Hwnd = hwnd;
            PageNo = pageNo;
            Width = width;
            Height = height;
            ImageName = imageName;
            ImageBuffer = imageBuffer;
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
                    // Taken from the header; it gives how many bytes after the header belong to
                    // the name, and everything after those is image data.
                    int imageNameLength = 0;
                    if (BitConverter.IsLittleEndian)
                    {
                        Hwnd = Endian.ToBigEndianInt64(reader.ReadBytes(8));
                        PageNo = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                        Width = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                        Height = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                        imageNameLength = Endian.ToBigEndianUInt16(reader.ReadBytes(2));
                    }
                    else
                    {
                        Hwnd = reader.ReadInt64();
                        PageNo = reader.ReadUInt16();
                        Width = reader.ReadUInt16();
                        Height = reader.ReadUInt16();
                        imageNameLength = reader.ReadUInt16();
                    }
                    ImageName = Encoding.UTF8.GetString(reader.ReadBytes(imageNameLength));
                    // Takes every byte left after the name. For a 121-byte buffer with a 5-byte
                    // name, that is 121 - 16 - 5 = 100 image bytes.
                    ImageBuffer = reader.ReadBytes((int)(buffer.Length - stream.Position));
                }
            }
        }

        public override byte[] WriteToBytes()
        {
            // Writing requires an image, while a null ImageName just yields a zero-length name.
            if (ImageBuffer == null)
            {
                throw new ArgumentNullException("ImageBuffer");
            }
            using (var stream = new MemoryStream())
            {
                using (var writer = new BinaryWriter(stream))
                {
                    byte[] bytes = new byte[0];
                    if (ImageName != null)
                    {
                        bytes = Encoding.UTF8.GetBytes(ImageName);
                    }
                    // Used for both the length field and the bytes written, so the header always
                    // matches the name that follows it.
                    ushort length = (ushort)bytes.Length;
                    if (BitConverter.IsLittleEndian)
                    {
                        writer.Write(Endian.ToBigEndianBytes(Hwnd));
                        writer.Write(Endian.ToBigEndianBytes(PageNo));
                        writer.Write(Endian.ToBigEndianBytes(Width));
                        writer.Write(Endian.ToBigEndianBytes(Height));
                        writer.Write(Endian.ToBigEndianBytes(length));
                    }
                    else
                    {
                        writer.Write(Hwnd);
                        writer.Write(PageNo);
                        writer.Write(Width);
                        writer.Write(Height);
                        writer.Write(length);
                    }
                    writer.Write(bytes, 0, length);
                    // Written last with no length prefix, because ReadFromBytes treats whatever
                    // follows the name as the image.
                    writer.Write(ImageBuffer);
                }
                return stream.ToArray();
            }
        }
    }
}
