/*
 * Round-trips T716 messages through a maker and a message handler without sockets. Receive feeds
 * byte chunks to a handler and collects what it raises. Join concatenates messages as they would
 * follow one another on a link. The tests cover client messages split across reads, an image
 * spread over several packets, frames with a bad check code, length or type, server commands, and
 * type names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLLEVO.MarkProtocol;
using Xunit;

namespace SOLLEVO.MarkProtocol.Tests
{
    public class T716Tests
    {
        // Above 0xFFFF, and its bytes hold the frame markers 0x7b, 0x7d and the escape 0x5c.
        internal const long Hwnd = 0x0012_7B7D_5C00_0001;

        /// <summary>
        /// This T716 maker builds both the client and the server messages used below.
        /// </summary>
        readonly IMarkMessageMaker maker = BaseMessageMaker.GetMessageMaker(true);
        readonly Guid session = Guid.NewGuid();

        internal static List<MessageReceivedEventArgs> Receive(IMarkMessageHandler handler, params byte[][] reads)
        {
            var received = new List<MessageReceivedEventArgs>();
            // The handler is subscribed before the first read, so messages completed by any chunk
            // are kept in order.
            handler.MessageReceived += (s, e) => received.Add(e);
            foreach (var read in reads)
            {
                handler.HandleMessage(read);
            }
            return received;
        }

        internal static byte[] Join(IEnumerable<IMarkMessage> messages)
        {
            return messages.SelectMany(m => m.WriteToBytes()).ToArray();
        }

        [Fact]
        public void ClientMessagesCutAcrossReadsReachTheServer()
        {
            var stream = Join(new[]
            {
                maker.MakeClientAuthenticateMessage("dongle-1", session, 1),
                maker.MakeClientSlideShowMessage("dongle-1", session, false, 12, 3, Hwnd, -10, 20, 1920, 1080, "{PowerPoint}\\16"),
                maker.MakeClientSlideNextMessage("dongle-1", session, false, 12, 4, Hwnd),
                maker.MakeClientHeartbeatMessage("dongle-1", session, false),
                maker.MakeClientSlideQuitMessage("dongle-1", session, Hwnd, false),
            });
            // A cut just past the middle splits a frame across the two reads, so the handler must
            // keep the partial frame.
            int cut = stream.Length / 2 + 1;

            // CreateMessageHandler(true, true) receives client-made messages, as the fake display
            // does.
            var received = Receive(BaseMessageHandler.CreateMessageHandler(true, true), stream.Take(cut).ToArray(), stream.Skip(cut).ToArray());

            Assert.Equal(new ushort[] { 0x0002, 0x0101, 0x0110, 0x0001, 0x0100 }, received.Select(e => e.Message.MessageType));
            Assert.All(received, e => Assert.Equal("dongle-1", e.ClientID));
            Assert.All(received, e => Assert.Equal(session, e.SessionGuid));
            Assert.All(received, e => Assert.Equal(SenderPlatform.Windows, e.Platform));
            Assert.Equal(1, ((T716_0x0002)received[0].Message).LinkType);
            var show = (T716_0x0101)received[1].Message;
            // Left -10 checks a negative field, and the version's brace and backslash characters
            // are among the bytes Encode escapes.
            Assert.Equal(new object[] { (ushort)12, (ushort)3, false, Hwnd, -10, 20, 1920, 1080, "{PowerPoint}\\16" },
                new object[] { show.TotalPage, show.PageNo, show.IsFake, show.Hwnd, show.Left, show.Top, show.Width, show.Height, show.Version });
            var turn = (T716_0x0110)received[2].Message;
            Assert.Equal(Hwnd, turn.Hwnd);
            Assert.Equal(4, turn.PageNo);
            Assert.Equal(Hwnd, ((T716_0x0100)received[4].Message).Hwnd);
        }

        [Fact]
        public void ImageLargerThanOnePacketArrivesWhole()
        {
            // The image is 0x3FFF*2+100 = 32866 bytes, each i*7 truncated to a byte so the content
            // varies.
            var image = Enumerable.Range(0, 0x3FFF * 2 + 100).Select(i => (byte)(i * 7)).ToArray();
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);

            // The heartbeat is made first, so its serial is the one the upload's packets follow.
            var heartbeat = maker.MakeClientHeartbeatMessage("dongle-1", session, false);
            var messages = maker.MakeClientImageUploadMessage("dongle-1", session, false, 12, 5, Hwnd, 1920, 1080, file);
            var received = Receive(BaseMessageHandler.CreateMessageHandler(true, true), Join(messages));

            Assert.True(messages.Length > 1);
            // The packets take the serial numbers that follow the last one used.
            var serials = messages.Prepend(heartbeat).Cast<T716Message>().Select(m => (int)m.Header.MessageSerialNo).ToList();
            Assert.Equal(Enumerable.Range(serials[0], serials.Count), serials);
            var body = (T716_0x0200)Assert.Single(received).Message;
            Assert.Equal(image, body.ImageBuffer);
            Assert.Equal(new object[] { Hwnd, (ushort)5, (ushort)1920, (ushort)1080, file },
                new object[] { body.Hwnd, body.PageNo, body.Width, body.Height, body.ImageName });
        }

        [Fact]
        public void BadFramesThrow()
        {
            var frame = maker.MakeClientHeartbeatMessage("dongle-1", session, false).WriteToBytes();
            var raw = T716Utility.Decode(frame);
            // Strips the marker at each end of a raw frame, escapes the rest and puts the markers
            // back. The raw byte just before the end marker is the check code over raw[1..len-2).
            Func<byte[], byte[]> wrap = r => new byte[] { 0x7b }.Concat(T716Utility.Encode(r.Skip(1).Take(r.Length - 2).ToArray())).Concat(new byte[] { 0x7d }).ToArray();

            var wrongCheck = (byte[])raw.Clone();
            // Flipping the low bit of the check code leaves the content intact but makes the check
            // fail.
            wrongCheck[raw.Length - 2] ^= 0x01;
            var unknownType = (byte[])raw.Clone();
            unknownType[2] = 0x77;
            // The check code is recomputed, so only the change to byte 2 can reject this frame,
            // and it must be reported as an unknown message ID.
            unknownType[raw.Length - 2] = T716Utility.Verify(unknownType, 1, raw.Length - 2);

            // The middle case keeps the first ten bytes of the escaped frame and closes them with
            // an end marker.
            var cases = new[] { (wrap(wrongCheck), "校验码错误"), (frame.Take(10).Concat(new byte[] { 0x7d }).ToArray(), "数据包太短"), (wrap(unknownType), "未知消息ID") };
            foreach (var (bytes, error) in cases)
            {
                var ex = Assert.ThrowsAny<Exception>(() => BaseMessageHandler.CreateMessageHandler(true, true).HandleMessage(bytes));
                Assert.Contains(error, ex.Message);
            }
            // The unchanged raw frame, rewrapped, gives exactly one message, so the failures above
            // come from the changes alone.
            Assert.Single(Receive(BaseMessageHandler.CreateMessageHandler(true, true), wrap(raw)));
        }

        [Fact]
        public void ServerCommandsReachTheClient()
        {
            var stream = Join(new[]
            {
                maker.MakeServerSlideQuitMessage("dongle-1", session, Hwnd),
                maker.MakeServerSlideNextMessage("dongle-1", session, Hwnd),
                maker.MakeServerSlidePreviousMessage("dongle-1", session, Hwnd),
                maker.MakeServerSlideActivateMessage("dongle-1", session, Hwnd),
                maker.MakeServerImageUploadMessage("dongle-1", session, Hwnd, 7, 1280, 720),
            });

            // The single-argument handler receives the server-made commands.
            var received = Receive(BaseMessageHandler.CreateMessageHandler(true), stream);

            // Quit, next, previous, activate and image request map to these types in the order
            // they were made.
            Assert.Equal(new ushort[] { 0x8100, 0x8112, 0x8111, 0x8113, 0x8200 }, received.Select(e => e.Message.MessageType));
            Assert.All(received, e => Assert.Equal(Hwnd, ((T716ShowMessageBody)e.Message).Hwnd));
            var request = (T716_0x8200)received[4].Message;
            Assert.Equal(new[] { 7, 1280, 720 }, new[] { (int)request.PageNo, request.Width, request.Height });
        }

        [Fact]
        public void MessageTypeNames()
        {
            Assert.Equal("ServerSlideNext", T716Utility.GetMessageTypeString(0x8112));
            // 0x1234 matches no T716Constant field.
            Assert.Equal("Unknown", T716Utility.GetMessageTypeString(0x1234));
        }
    }
}
