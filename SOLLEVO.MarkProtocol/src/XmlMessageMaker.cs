/*
 * Builds XmlCommandMessage objects for each slide-show command, so IMarkMessageMaker calls produce
 * the XML-based wire format. Client methods set Platform from isFake: Unknown for a fake sender,
 * Windows otherwise. Server methods set no Platform and fill only the fields their command needs.
 * Image upload is the one call that returns two messages, a FileSendBegin command followed by the
 * raw file bytes. The maker is reached through the single Instance field.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLLEVO.MarkProtocol
{
    public class XmlMessageMaker : BaseMessageMaker, IMarkMessageMaker
    {
        /// <summary>
        /// Private so that code outside the class reaches the maker only through Instance.
        /// </summary>
        private XmlMessageMaker()
        { }

        /// <summary>
        /// Only this method sets Left, Top and Version. ToT716Message later maps mode
        /// SlideShowBegin to a T716_0x0101 body that carries all of them.
        /// </summary>
        public IMarkMessage MakeClientSlideShowMessage(string clientID, Guid sessionGuid, bool isFake, int slidecount, int pageNo, long hwnd, int left, int top, int width, int height, string version)
        {
            return new XmlCommandMessage()
            {
                Platform = isFake ? SenderPlatform.Unknown : SenderPlatform.Windows,
                ClientID = clientID,
                TotalPage = slidecount,
                CurrentIndex = pageNo,
                Mode = XmlCommandMode.SlideShowBegin,
                Hwnd = hwnd,
                Left = left,
                Top = top,
                Width = width,
                Height = height,
                Version = version
            };
        }

        public IMarkMessage MakeClientSlideQuitMessage(string clientID, Guid sessionGuid, long hwnd, bool isFake)
        {
            return new XmlCommandMessage()
            {
                Platform = isFake ? SenderPlatform.Unknown : SenderPlatform.Windows,
                ClientID = clientID,
                Hwnd = hwnd,
                Mode = XmlCommandMode.SlideShowEnd
            };
        }

        /// <summary>
        /// Serves both page directions: it always sends SlidePageDown together with the new
        /// CurrentIndex.
        /// </summary>
        public IMarkMessage MakeClientSlideNextMessage(string clientID, Guid sessionGuid, bool isFake, int slidecount, int pageNo, long hwnd)
        {
            return new XmlCommandMessage()
            {
                Platform = isFake ? SenderPlatform.Unknown : SenderPlatform.Windows,
                ClientID = clientID,
                Hwnd = hwnd,
                TotalPage = slidecount,
                CurrentIndex = pageNo,
                Mode = XmlCommandMode.SlidePageDown
            };
        }

        public IMarkMessage MakeClientHeartbeatMessage(string clientID, Guid sessionGuid, bool isFake)
        {
            return new XmlCommandMessage()
            {
                Platform = isFake ? SenderPlatform.Unknown : SenderPlatform.Windows,
                ClientID = clientID,
                Mode = XmlCommandMode.Heartbeat
            };
        }

        /// <summary>
        /// Returns null rather than a message, so callers must skip sending when the result is
        /// null.
        /// </summary>
        public IMarkMessage MakeClientAuthenticateMessage(string clientID, Guid sessionGuid, int linkType)
        {
            // No actual operation
            return null;
        }

        public IMarkMessage[] MakeClientImageUploadMessage(string clientID, Guid sessionGuid, bool isFake, int slidecount, int pageNo, long hwnd, int width, int height, string filePath)
        {
            List<IMarkMessage> markMessages = new List<IMarkMessage>();
            // A missing file yields an empty array rather than an exception. ReadAllBytes below
            // can still throw if the file cannot be read.
            if (!File.Exists(filePath))
                return markMessages.ToArray();

            byte[] fileContent = File.ReadAllBytes(filePath);
            // The header goes first and announces FileSize, which equals the length of the buffer
            // that follows. For example, a 2048-byte file gives FileSize 2048 and then a 2048-byte
            // buffer. FileName holds the path exactly as it was passed in.
            markMessages.Add(new XmlCommandMessage()
            {
                Platform = isFake ? SenderPlatform.Unknown : SenderPlatform.Windows,
                ClientID = clientID,
                Hwnd = hwnd,
                Width = width,
                Height = height,
                Mode = XmlCommandMode.FileSendBegin,
                FileName = filePath,
                FileSize = fileContent.Length,
                TotalPage = slidecount,
                CurrentIndex = pageNo
            });
            markMessages.Add(new XmlBufferMessage(fileContent));
            return markMessages.ToArray();
        }

        /// <summary>
        /// Server commands set no Platform, so it keeps the enum default, Unknown.
        /// </summary>
        public IMarkMessage MakeServerSlideQuitMessage(string clientID, Guid sessionGuid, long hwnd)
        {
            return new XmlCommandMessage()
            {
                ClientID = clientID,
                Hwnd = hwnd,
                Mode = XmlCommandMode.SlideShowEnd
            };
        }

        /// <summary>
        /// ToT716Message turns SlidePageDown into T716_0x8112 when isServer is false.
        /// </summary>
        public IMarkMessage MakeServerSlideNextMessage(string clientID, Guid sessionGuid, long hwnd)
        {
            return new XmlCommandMessage()
            {
                ClientID = clientID,
                Hwnd = hwnd,
                Mode = XmlCommandMode.SlidePageDown
            };
        }

        /// <summary>
        /// ToT716Message turns SlidePageUp into T716_0x8111 when isServer is false.
        /// </summary>
        public IMarkMessage MakeServerSlidePreviousMessage(string clientID, Guid sessionGuid, long hwnd)
        {
            return new XmlCommandMessage()
            {
                ClientID = clientID,
                Hwnd = hwnd,
                Mode = XmlCommandMode.SlidePageUp
            };
        }

        /// <summary>
        /// ToT716Message has no mapping for SlideActivate and returns null for it.
        /// </summary>
        public IMarkMessage MakeServerSlideActivateMessage(string clientID, Guid sessionGuid, long hwnd)
        {
            return new XmlCommandMessage()
            {
                ClientID = clientID,
                Hwnd = hwnd,
                Mode = XmlCommandMode.SlideActivate
            };
        }

        /// <summary>
        /// Width, Height and CurrentIndex are cast to ushort on conversion to T716_0x8200, so
        /// values above 65535 keep only their low 16 bits. For example, 70000 becomes 4464.
        /// </summary>
        public IMarkMessage MakeServerImageUploadMessage(string clientID, Guid sessionGuid, long hwnd, int pageNo, int width, int height)
        {
            return new XmlCommandMessage()
            {
                ClientID = clientID,
                Mode = XmlCommandMode.SlideImages,
                Hwnd = hwnd,
                Width = width,
                Height = height,
                CurrentIndex = pageNo
            };
        }

        /// <summary>
        /// Internal, so only this assembly and the two test assemblies granted InternalsVisibleTo
        /// can use it.
        /// </summary>
        internal static readonly IMarkMessageMaker Instance = new XmlMessageMaker();
    }
}
