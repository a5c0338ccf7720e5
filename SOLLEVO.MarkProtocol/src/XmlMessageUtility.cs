/*
 * Helps parse and translate the XML-based protocol. Prefix and Suffix are the UTF-16 little-endian
 * bytes of the prot tags, used to check whether a tag sits at a given offset in a byte array. Two
 * extension methods turn an XmlCommandMessage into a T716 body. ToT716Message picks the body type
 * from Mode and the isServer flag. ToT716AuthenticateMessage always yields a 0x0002 body whose
 * first argument depends on Mode.
 */
using System;
using System.Linq;
using System.Text;

namespace SOLLEVO.MarkProtocol
{
    internal static class XmlMessageUtility
    {
        /// <summary>
        /// Encoding.Unicode writes two bytes per character with no byte-order mark, so Prefix is 12
        /// bytes long and Suffix is 14.
        /// </summary>
        public static readonly byte[] Prefix = Encoding.Unicode.GetBytes("<prot>");
        public static readonly byte[] Suffix = Encoding.Unicode.GetBytes("</prot>");

        /// <summary>
        /// Compares the Prefix.Length bytes that start at offset. If the array ends sooner, Take
        /// returns fewer bytes and the result is false. A null array makes Skip throw
        /// ArgumentNullException.
        /// </summary>
        public static bool HasPrefix(byte[] array, int offset)
        {
            return Prefix.SequenceEqual(array.Skip(offset).Take(Prefix.Length));
        }

        public static bool HasSuffix(byte[] array, int offset)
        {
            return Suffix.SequenceEqual(array.Skip(offset).Take(Suffix.Length));
        }

        /// <summary>
        /// Returns null for modes with no T716 counterpart, so callers must check the result before
        /// sending.
        /// </summary>
        public static IT716MessageBody ToT716Message(this XmlCommandMessage message, bool isServer = false)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            switch (message.Mode)
            {
                case XmlCommandMode.Heartbeat:
                    return new T716_0x0001();
                case XmlCommandMode.SlideShowBegin:
                    // The fake flag is rebuilt from Platform: any value other than Windows,
                    // including the Unknown set for fake senders, becomes true.
                    return new T716_0x0101(
                        (ushort)message.TotalPage,
                        (ushort)message.CurrentIndex,
                        message.Platform != SenderPlatform.Windows,
                        message.Hwnd,
                        message.Left,
                        message.Top,
                        message.Width,
                        message.Height,
                        message.Version);
                // With isServer true the body is 0x0100, otherwise 0x8100.
                case XmlCommandMode.SlideShowEnd:
                    // The full window handle is passed on, as the T716 bodies carry a long.
                    if (isServer)
                        return new T716_0x0100(message.Hwnd);
                    else
                        return new T716_0x8100(message.Hwnd);
                // With isServer true this yields a 0x0110 body carrying the current page;
                // otherwise 0x8112. SlidePageUp below splits the same way with 0x8111, so with
                // isServer true both directions produce 0x0110.
                case XmlCommandMode.SlidePageDown:
                    if (isServer)
                        return new T716_0x0110(message.Hwnd, (ushort)message.CurrentIndex);
                    else
                        return new T716_0x8112(message.Hwnd);
                case XmlCommandMode.SlidePageUp:
                    if (isServer)
                        return new T716_0x0110(message.Hwnd, (ushort)message.CurrentIndex);
                    else
                        return new T716_0x8111(message.Hwnd);
                // Unlike the cases above, this one ignores isServer.
                case XmlCommandMode.SlideImages:
                    return new T716_0x8200(message.Hwnd, (ushort)message.CurrentIndex, (ushort)message.Width, (ushort)message.Height);
                // These modes, SlideActivate among them, produce no body. The default branch also
                // covers any undeclared enum value.
                case XmlCommandMode.FileSendBegin:
                case XmlCommandMode.FileSendCompleted:
                case XmlCommandMode.SlidePrepareQuit:
                case XmlCommandMode.ScreenShareBegin:
                case XmlCommandMode.ScreenShareEnd:
                case XmlCommandMode.SlideActivate:
                case XmlCommandMode.Unknown:
                default:
                    return null;
            }
        }

        /// <summary>
        /// Mode selects the first constructor argument: 1 for either file-send mode, 2 for
        /// Heartbeat, and 0 for anything else, including undeclared values. ClientID is passed
        /// through as given.
        /// </summary>
        public static IT716MessageBody ToT716AuthenticateMessage(this XmlCommandMessage message)
        {
            if (message == null)
                throw new ArgumentNullException(nameof(message));

            switch (message.Mode)
            {
                case XmlCommandMode.FileSendBegin:
                case XmlCommandMode.FileSendCompleted:
                    return new T716_0x0002(1, message.ClientID);
                case XmlCommandMode.Heartbeat:
                    return new T716_0x0002(2, message.ClientID);
                case XmlCommandMode.Unknown:
                case XmlCommandMode.SlideShowBegin:
                case XmlCommandMode.SlideShowEnd:
                case XmlCommandMode.SlidePageDown:
                case XmlCommandMode.SlidePageUp:
                case XmlCommandMode.SlidePrepareQuit:
                case XmlCommandMode.SlideImages:
                case XmlCommandMode.SlideActivate:
                case XmlCommandMode.ScreenShareBegin:
                case XmlCommandMode.ScreenShareEnd:
                default:
                    return new T716_0x0002(0, message.ClientID);
            }
        }
    }
}
