/*
 * Represents one XML command sent as UTF-16 text. It holds a mode, sender platform, client id,
 * file details, page counters, a window handle, a rectangle and a version. ToString builds a
 * single unformatted prot element wrapping a msg element, WriteToBytes encodes that string with
 * Encoding.Unicode, and ReadFromBytes or FromBytes parse the same shape back. The first eight
 * attributes are always written, while hwnd, the rectangle fields and version are written only
 * when set. On reading, a missing or unparsable numeric attribute leaves its property unchanged.
 */
using System;
using System.Text;
using System.Xml.Linq;

namespace SOLLEVO.MarkProtocol
{
    /// <summary>
    /// Xml命令请求
    /// </summary>
    public class XmlCommandMessage : IMarkMessage
    {
        public XmlCommandMode Mode
        {
            get;
            set;
        }

        public SenderPlatform Platform
        {
            get;
            set;
        }

        public string ClientID
        {
            get;
            set;
        }

        public bool IsHandled
        {
            get;
            set;
        }

        /// <summary>
        /// Starts empty rather than null, since the fileName attribute is always written and
        /// XAttribute rejects a null value.
        /// </summary>
        public string FileName
        {
            get;
            set;
        } = String.Empty;

        public int FileSize
        {
            get;
            set;
        }

        /// <summary>
        /// Defaults to -1, so an unset count is written as total="-1".
        /// </summary>
        public int TotalPage
        {
            get;
            set;
        } = -1;

        public int CurrentIndex
        {
            get;
            set;
        } = -1;

        public long Hwnd
        {
            get;
            set;
        }

        public int Left
        {
            get;
            set;
        }

        public int Top
        {
            get;
            set;
        }

        public int Width
        {
            get;
            set;
        }

        public int Height
        {
            get;
            set;
        }

        public string Version
        {
            get;
            set;
        }

        public override String ToString()
        {
            // Mode and Platform are written as integer codes, which ReadFromBytes casts back.
            // isHandled is written as "true" or "false".
            XElement msgElement = new XElement("msg",
                new XAttribute("mode", (int)Mode),
                new XAttribute("platform", (int)Platform),
                new XAttribute("uid", this.ClientID ?? String.Empty),
                new XAttribute("isHandled", IsHandled),
                new XAttribute("fileName", FileName),
                new XAttribute("size", FileSize),
                new XAttribute("total", TotalPage),
                new XAttribute("current", CurrentIndex)
            );
            // Zero counts as unset here, so a handle or rectangle value of 0 is left out and reads
            // back as the default 0 on a fresh instance.
            if (Hwnd != default(long))
            {
                msgElement.Add(new XAttribute("hwnd", Hwnd));
            }
            if (Left != default(int))
            {
                msgElement.Add(new XAttribute("left", Left));
            }
            if (Top != default(int))
            {
                msgElement.Add(new XAttribute("top", Top));
            }
            if (Width != default(int))
            {
                msgElement.Add(new XAttribute("width", Width));
            }
            if (Height != default(int))
            {
                msgElement.Add(new XAttribute("height", Height));
            }
            if (!String.IsNullOrEmpty(Version))
            {
                msgElement.Add(new XAttribute("version", Version));
            }
            XElement root = new XElement("prot", msgElement);
            // DisableFormatting keeps the output on one line with no indentation or line breaks.
            return root.ToString(SaveOptions.DisableFormatting);
        }

        public void ReadFromBytes(byte[] buffer)
        {
            // Expects UTF-16 little-endian text, the same encoding WriteToBytes uses, and
            // malformed XML makes XElement.Parse throw. The parsed root itself must be the prot
            // element, because only its direct msg child is looked up.
            XElement root = XElement.Parse(Encoding.Unicode.GetString(buffer));
            var msg = root?.Element("msg");
            // Without a msg child nothing is changed, not even ClientID or FileName.
            if (msg != null)
            {
                var modeStr = msg.Attribute("mode")?.Value;
                var platformStr = msg.Attribute("platform")?.Value;
                var uid = msg.Attribute("uid")?.Value;
                var isHandledStr = msg.Attribute("isHandled")?.Value;
                var fileName = msg.Attribute("fileName")?.Value;
                var currentStr = msg.Attribute("current")?.Value;
                var totalStr = msg.Attribute("total")?.Value;
                var sizeStr = msg.Attribute("size")?.Value;
                var hwndStr = msg.Attribute("hwnd")?.Value;
                var leftStr = msg.Attribute("left")?.Value;
                var topStr = msg.Attribute("top")?.Value;
                var widthStr = msg.Attribute("width")?.Value;
                var heightStr = msg.Attribute("height")?.Value;
                var version = msg.Attribute("version")?.Value;
                // Shared by every integer parse. Each property is assigned only when its own parse
                // succeeds, so mode="abc" keeps the current Mode.
                int intOut;

                if (!String.IsNullOrEmpty(modeStr))
                {
                    if (int.TryParse(modeStr, out intOut))
                    {
                        // The cast accepts any integer, including codes that have no named
                        // XmlCommandMode member.
                        Mode = (XmlCommandMode)intOut;
                    }
                }

                if (!String.IsNullOrEmpty(platformStr))
                {
                    if (int.TryParse(platformStr, out intOut))
                    {
                        Platform = (SenderPlatform)intOut;
                    }
                }

                // Unlike the numeric fields, ClientID and FileName are reset to empty when their
                // attribute is missing.
                ClientID = uid ?? String.Empty;

                if (!String.IsNullOrEmpty(isHandledStr))
                {
                    bool boolOut;
                    // bool.TryParse ignores case and surrounding whitespace, so "True" and "false"
                    // both parse.
                    if (bool.TryParse(isHandledStr, out boolOut))
                    {
                        IsHandled = boolOut;
                    }
                }

                FileName = fileName ?? String.Empty;

                if (!String.IsNullOrEmpty(sizeStr))
                {
                    if (int.TryParse(sizeStr, out intOut))
                    {
                        FileSize = intOut;
                    }
                }
                if (!String.IsNullOrEmpty(totalStr))
                {
                    if (int.TryParse(totalStr, out intOut))
                    {
                        TotalPage = intOut;
                    }
                }
                if (!String.IsNullOrEmpty(currentStr))
                {
                    if (int.TryParse(currentStr, out intOut))
                    {
                        CurrentIndex = intOut;
                    }
                }
                if (!String.IsNullOrEmpty(hwndStr))
                {
                    long longOut;
                    if (long.TryParse(hwndStr, out longOut))
                    {
                        Hwnd = longOut;
                    }
                }
                if (!String.IsNullOrEmpty(leftStr))
                {
                    if (int.TryParse(leftStr, out intOut))
                    {
                        Left = intOut;
                    }
                }
                if (!String.IsNullOrEmpty(topStr))
                {
                    if (int.TryParse(topStr, out intOut))
                    {
                        Top = intOut;
                    }
                }
                if (!String.IsNullOrEmpty(widthStr))
                {
                    if (int.TryParse(widthStr, out intOut))
                    {
                        Width = intOut;
                    }
                }
                if (!String.IsNullOrEmpty(heightStr))
                {
                    if (int.TryParse(heightStr, out intOut))
                    {
                        Height = intOut;
                    }
                }
                // Assigned even when the attribute is absent, so an earlier Version becomes null.
                Version = version;
            }
        }

        public byte[] WriteToBytes()
        {
            return Encoding.Unicode.GetBytes(this.ToString());
        }

        /// <summary>
        /// Returns a new instance parsed from buffer. Attributes that are not present keep their
        /// defaults, such as -1 for TotalPage and CurrentIndex.
        /// </summary>
        public static XmlCommandMessage FromBytes(byte[] buffer)
        {
            var ret = new XmlCommandMessage();
            ret.ReadFromBytes(buffer);
            return ret;
        }
    }
}
