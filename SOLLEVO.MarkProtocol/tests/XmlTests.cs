/*
 * Exercises the XML format (isT716 false) end to end: a maker builds messages, Join turns them
 * into one byte stream, and Receive feeds chosen slices of it to a fresh handler and collects what
 * it raises. The tests check that each client command arrives after a type-2 entry, that framing
 * survives arbitrary cut points, that bytes without a frame start throw, and that server commands
 * keep Hwnd.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SOLLEVO.MarkProtocol;
using Xunit;
using static SOLLEVO.MarkProtocol.Tests.T716Tests;

namespace SOLLEVO.MarkProtocol.Tests
{
    public class XmlTests
    {
        readonly IMarkMessageMaker maker = BaseMessageMaker.GetMessageMaker(false);

        [Fact]
        public void ClientCommandsEachFollowALogin()
        {
            var stream = Join(new[]
            {
                maker.MakeClientSlideShowMessage("dongle-1", Guid.Empty, false, 12, 3, Hwnd, -10, 20, 1920, 1080, "PowerPoint_16"),
                maker.MakeClientSlideNextMessage("dongle-1", Guid.Empty, false, 12, 4, Hwnd),
                maker.MakeClientSlideQuitMessage("dongle-1", Guid.Empty, Hwnd, false),
                maker.MakeClientHeartbeatMessage("dongle-1", Guid.Empty, false),
            });

            // The second argument is isServer, so this handler reads client messages; cutting
            // after 33 bytes leaves a partial frame that the handler must hold until the second
            // chunk arrives.
            var received = Receive(BaseMessageHandler.CreateMessageHandler(false, true), stream.Take(33).ToArray(), stream.Skip(33).ToArray());

            // Every client command is expected to come out as a type-2 entry followed by the
            // command itself, so four makes yield eight entries.
            Assert.Equal(new ushort[] { 2, 0x0101, 2, 0x0110, 2, 0x0100, 2, 0x0001 }, received.Select(e => e.Message.MessageType));
            // The type-2 entries sit at even indexes; only the one paired with the heartbeat
            // carries LinkType 2.
            Assert.Equal(new byte[] { 0, 0, 0, 2 }, received.Where((e, i) => i % 2 == 0).Select(e => ((T716_0x0002)e.Message).LinkType));
            Assert.All(received, e => Assert.Equal("dongle-1", e.ClientID));
            var show = (T716_0x0101)received[1].Message;
            // Both sides are boxed into object arrays, so each expected value must have the
            // property's exact type: an int 12 would not equal a boxed ushort 12.
            Assert.Equal(new object[] { (ushort)12, (ushort)3, false, Hwnd, -10, 20, 1920, 1080, "PowerPoint_16" },
                new object[] { show.TotalPage, show.PageNo, show.IsFake, show.Hwnd, show.Left, show.Top, show.Width, show.Height, show.Version });
            var turn = (T716_0x0110)received[3].Message;
            Assert.Equal(new[] { Hwnd, 4 }, new[] { turn.Hwnd, turn.PageNo });
            Assert.Equal(Hwnd, ((T716_0x0100)received[5].Message).Hwnd);
        }

        [Fact]
        public void UploadCutAcrossReadsGivesTheImageAndCommandsAfterIt()
        {
            // The UTF-16 tag text at the front, followed by bytes 0..255 repeating (i = 256 gives
            // 0), must come back unchanged inside ImageBuffer, so the handler cannot end the image
            // where these bytes resemble markup.
            var image = Encoding.Unicode.GetBytes("<prot></prot>").Concat(Enumerable.Range(0, 5000).Select(i => (byte)i)).ToArray();
            // MakeClientImageUploadMessage is given this path and reads the content already
            // written to it.
            var file = Path.GetTempFileName();
            File.WriteAllBytes(file, image);
            var stream = Join(maker.MakeClientImageUploadMessage("dongle-1", Guid.Empty, false, 12, 5, Hwnd, 1920, 1080, file)
                .Append(new XmlCommandMessage { ClientID = "dongle-1", Mode = XmlCommandMode.FileSendCompleted, Platform = SenderPlatform.Windows }));
            // Consecutive cut points give five slices, [0,40), [40,300), [300,2000), [2000,len-30)
            // and [len-30,len), so frame heads and the image body are split in several places.
            var cuts = new[] { 0, 40, 300, 2000, stream.Length - 30, stream.Length };

            // Zip pairs each cut with the next one, and each pair becomes one HandleMessage chunk.
            var received = Receive(BaseMessageHandler.CreateMessageHandler(false, true),
                cuts.Zip(cuts.Skip(1), (from, to) => stream.Skip(from).Take(to - from).ToArray()).ToArray());

            Assert.Equal(new ushort[] { 2, 0x0200, 2 }, received.Select(e => e.Message.MessageType));
            // Both type-2 entries around the upload carry LinkType 1, unlike those in the command
            // test.
            Assert.All(new[] { received[0], received[2] }, e => Assert.Equal(1, ((T716_0x0002)e.Message).LinkType));
            var body = (T716_0x0200)received[1].Message;
            Assert.Equal(image, body.ImageBuffer);
            // ImageName is expected to equal the full temp path that was passed to the maker.
            Assert.Equal(new object[] { Hwnd, (ushort)5, (ushort)1920, (ushort)1080, file },
                new object[] { body.Hwnd, body.PageNo, body.Width, body.Height, body.ImageName });

            // An empty file is complete at once, and a command cut after it still arrives.
            File.WriteAllBytes(file, new byte[0]);
            stream = Join(maker.MakeClientImageUploadMessage("dongle-1", Guid.Empty, false, 12, 6, Hwnd, 1920, 1080, file)
                .Append(maker.MakeClientSlideNextMessage("dongle-1", Guid.Empty, false, 12, 4, Hwnd)));
            // Only the last 30 bytes go in the second call, so the trailing slide-next command is
            // split across the two reads.
            received = Receive(BaseMessageHandler.CreateMessageHandler(false, true), stream.Take(stream.Length - 30).ToArray(), stream.Skip(stream.Length - 30).ToArray());
            Assert.Equal(new ushort[] { 2, 0x0200, 2, 0x0110 }, received.Select(e => e.Message.MessageType));
            Assert.Empty(((T716_0x0200)received[1].Message).ImageBuffer);
        }

        [Fact]
        public void BytesThatAreNotAFrameThrow()
        {
            var handler = BaseMessageHandler.CreateMessageHandler(false, true);
            // The bytes are UTF-16 text that starts with a message element and a closing tag but
            // has no opening frame; ThrowsAny accepts an exception of any type.
            Assert.ThrowsAny<Exception>(() => handler.HandleMessage(Encoding.Unicode.GetBytes("<msg mode=\"17\"/></prot>")));
        }

        [Fact]
        public void ServerCommandsCarryTheFullHandle()
        {
            var stream = Join(new[]
            {
                maker.MakeServerSlideQuitMessage("dongle-1", Guid.Empty, Hwnd),
                maker.MakeServerSlideNextMessage("dongle-1", Guid.Empty, Hwnd),
                maker.MakeServerSlidePreviousMessage("dongle-1", Guid.Empty, Hwnd),
                maker.MakeServerImageUploadMessage("dongle-1", Guid.Empty, Hwnd, 7, 1280, 720),
            });

            var received = Receive(BaseMessageHandler.CreateMessageHandler(false), stream);

            // Types come back in the order the messages were made, and no type-2 entries appear
            // between them.
            Assert.Equal(new ushort[] { 0x8100, 0x8112, 0x8111, 0x8200 }, received.Select(e => e.Message.MessageType));
            Assert.All(received, e => Assert.Equal(Hwnd, ((T716ShowMessageBody)e.Message).Hwnd));
            var request = (T716_0x8200)received[3].Message;
            // PageNo is cast to int so that all three values fit one int array.
            Assert.Equal(new[] { 7, 1280, 720 }, new[] { (int)request.PageNo, request.Width, request.Height });
        }
    }
}
