/*
 * Factory contract for every protocol message a client or server sends. Implementations decide the
 * wire format, and XmlMessageMaker is one of them. Each method takes the client ID and session
 * Guid plus the fields that command needs, and returns a message ready for WriteToBytes. Client
 * methods carry an isFake flag; server methods do not.
 */
using System;

namespace SOLLEVO.MarkProtocol
{
    public interface IMarkMessageMaker
    {
        IMarkMessage MakeClientSlideShowMessage(
            string clientID,
            Guid sessionGuid,
            bool isFake,
            int slidecount,
            int pageNo,
            long hwnd,
            int left,
            int top,
            int width,
            int height,
            string version);

        IMarkMessage MakeClientSlideQuitMessage(
            string clientID,
            Guid sessionGuid,
            long hwnd,
            bool isFake);

        IMarkMessage MakeClientSlideNextMessage(
            string clientID,
            Guid sessionGuid,
            bool isFake,
            int slidecount,
            int pageNo,
            long hwnd);

        IMarkMessage MakeClientHeartbeatMessage(
            string clientID,
            Guid sessionGuid,
            bool isFake);

        /// <summary>
        /// An implementation may return null here, as XmlMessageMaker does, so callers must check
        /// the result before sending.
        /// </summary>
        IMarkMessage MakeClientAuthenticateMessage(
            string clientID,
            Guid sessionGuid,
            int linkType);

        /// <summary>
        /// Returns an array because one upload can need several messages. XmlMessageMaker returns a
        /// header followed by a byte buffer, or an empty array when the file is missing.
        /// </summary>
        IMarkMessage[] MakeClientImageUploadMessage(
            string clientID,
            Guid sessionGuid,
            bool isFake,
            int slidecount,
            int pageNo,
            long hwnd,
            int width,
            int height,
            string filePath);

        IMarkMessage MakeServerSlideQuitMessage(
            string clientID,
            Guid sessionGuid,
            long hwnd);

        IMarkMessage MakeServerSlideNextMessage(
            string clientID,
            Guid sessionGuid,
            long hwnd);

        IMarkMessage MakeServerSlidePreviousMessage(
            string clientID,
            Guid sessionGuid,
            long hwnd);

        IMarkMessage MakeServerSlideActivateMessage(
            string clientID,
            Guid sessionGuid,
            long hwnd);

        IMarkMessage MakeServerImageUploadMessage(
            string clientID,
            Guid sessionGuid,
            long hwnd,
            int pageNo,
            int width,
            int height);
    }
}
