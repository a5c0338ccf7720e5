// Stand-in for the display that the add-in connects to; the display can't be had here. It is built on the
// protocol library's server side: `MarkDisplay <port> t716|xml` listens on 127.0.0.1 at that port, prints
// every message that each connection brings, and sends typed commands to the newest slide show:
// next, prev, quit, activate, image <page> <width> <height>; exit ends it.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using SOLLEVO.MarkProtocol;

namespace MarkDisplay
{
    static class Program
    {
        static readonly object s_syncRoot = new object();

        // The newest slide show start (0x0101): where it came from and what it named.
        static Socket s_showSocket;
        static string s_clientID;
        static Guid s_sessionGuid;
        static long s_hwnd;

        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port) || (args[1] != "t716" && args[1] != "xml"))
            {
                Console.WriteLine("usage: MarkDisplay <port> t716|xml");
                return 1;
            }
            bool isT716 = args[1] == "t716";
            var listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine($"listening on 127.0.0.1:{port} ({args[1]}); commands: next, prev, quit, activate, image <page> <width> <height>, exit");
            new Thread(() => Accept(listener, isT716)) { IsBackground = true }.Start();

            var maker = BaseMessageMaker.GetMessageMaker(isT716);
            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "exit")
            {
                var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length > 0)
                {
                    Send(maker, words);
                }
            }
            listener.Stop();
            return 0;
        }

        static void Accept(TcpListener listener, bool isT716)
        {
            for (int number = 1; ; number++)
            {
                var socket = listener.AcceptSocket();
                int connection = number;
                Console.WriteLine($"[{connection}] connected from {socket.RemoteEndPoint}");
                new Thread(() => Serve(socket, connection, isT716)) { IsBackground = true }.Start();
            }
        }

        static void Serve(Socket socket, int connection, bool isT716)
        {
            var handler = BaseMessageHandler.CreateMessageHandler(isT716, isServer: true);
            handler.MessageReceived += (sender, e) => Print(socket, connection, e);
            var buffer = new byte[32768];
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    var bytes = new byte[count];
                    Buffer.BlockCopy(buffer, 0, bytes, 0, count);
                    handler.HandleMessage(bytes);
                }
                Console.WriteLine($"[{connection}] connection ended");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[{connection}] closed: {ex.Message}");
            }
            socket.Close();
        }

        static void Print(Socket socket, int connection, MessageReceivedEventArgs e)
        {
            var body = e.Message;
            var size = body is T716_0x0200 image ? $" ({image.ImageBuffer.Length} bytes)" : "";
            Console.WriteLine($"[{connection}] 0x{body.MessageType:X4} {T716Utility.GetMessageTypeString(body.MessageType)} client {e.ClientID} {e.Platform} {JsonConvert.SerializeObject(body)}{size}");
            if (body is T716_0x0101 show)
            {
                lock (s_syncRoot)
                {
                    s_showSocket = socket;
                    s_clientID = e.ClientID;
                    s_sessionGuid = e.SessionGuid;
                    s_hwnd = show.Hwnd;
                }
            }
        }

        static void Send(IMarkMessageMaker maker, string[] words)
        {
            lock (s_syncRoot)
            {
                IMarkMessage message;
                switch (words[0])
                {
                    case "next":
                        message = maker.MakeServerSlideNextMessage(s_clientID, s_sessionGuid, s_hwnd);
                        break;
                    case "prev":
                        message = maker.MakeServerSlidePreviousMessage(s_clientID, s_sessionGuid, s_hwnd);
                        break;
                    case "quit":
                        message = maker.MakeServerSlideQuitMessage(s_clientID, s_sessionGuid, s_hwnd);
                        break;
                    case "activate":
                        message = maker.MakeServerSlideActivateMessage(s_clientID, s_sessionGuid, s_hwnd);
                        break;
                    case "image":
                        if (words.Length != 4 || !ushort.TryParse(words[1], out ushort page) || !ushort.TryParse(words[2], out ushort width) || !ushort.TryParse(words[3], out ushort height))
                        {
                            Console.WriteLine("usage: image <page> <width> <height>");
                            return;
                        }
                        message = maker.MakeServerImageUploadMessage(s_clientID, s_sessionGuid, s_hwnd, page, width, height);
                        break;
                    default:
                        Console.WriteLine("unknown command: " + words[0]);
                        return;
                }
                if (s_showSocket == null)
                {
                    Console.WriteLine("no slide show has started");
                    return;
                }
                try
                {
                    s_showSocket.Send(message.WriteToBytes());
                    Console.WriteLine($"sent {words[0]} to show {s_hwnd}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine("send failed: " + ex.Message);
                }
            }
        }
    }
}
