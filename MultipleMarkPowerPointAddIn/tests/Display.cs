/*
 * Fake display server for the add-in tests. A background thread accepts TCP links on a loopback
 * port the OS picks, numbers them in accept order and gives each one a reader thread that feeds a
 * server-side message handler. Every decoded message goes into one queue, tagged with its link.
 * Until and WaitFor consume that queue in order with a timeout, and Send writes a message to a
 * chosen link. Dispose stops the listener and closes every link, which ends those threads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using SOLLEVO.MarkProtocol;
using Xunit;

namespace MultipleMarkPowerPointAddIn.Tests
{
    /// <summary>
    /// Plays the display on 127.0.0.1 with the protocol library's server side: each accepted link,
    /// numbered from 0 in accept order, gets its own handler.
    /// </summary>
    sealed class Display : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose the port, and Port reads the chosen one after Start.
        /// </summary>
        readonly TcpListener m_listener = new TcpListener(IPAddress.Loopback, 0);
        readonly BlockingCollection<(int Link, IT716MessageBody Message)> m_received = new BlockingCollection<(int, IT716MessageBody)>();

        public Display(bool isT716)
        {
            Maker = BaseMessageMaker.GetMessageMaker(isT716);
            m_listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        // When Dispose calls Stop, AcceptSocket throws a SocketException, which
                        // ends this loop.
                        var socket = m_listener.AcceptSocket();
                        int link;
                        // Links is locked while numbering, so each link's number equals its
                        // socket's index in Links.
                        lock (Links)
                        {
                            link = Links.Count;
                            Links.Add(socket);
                        }
                        var handler = BaseMessageHandler.CreateMessageHandler(isT716, true);
                        handler.MessageReceived += (s, e) => m_received.Add((link, e.Message));
                        new Thread(() => Serve(socket, handler)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException)
                {
                }
            }) { IsBackground = true }.Start();
        }

        public IMarkMessageMaker Maker { get; }

        public List<Socket> Links { get; } = new List<Socket>();

        public int Port => ((IPEndPoint)m_listener.LocalEndpoint).Port;

        static void Serve(Socket socket, IMarkMessageHandler handler)
        {
            var buffer = new byte[32768];
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    // Each read is copied into its own array of exactly count bytes. The handler
                    // joins frames that are split across reads.
                    var bytes = new byte[count];
                    Buffer.BlockCopy(buffer, 0, bytes, 0, count);
                    handler.HandleMessage(bytes);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Send(int link, IMarkMessage message) => Links[link].Send(message.WriteToBytes());

        /// <summary>
        /// Everything received up to and including the first message that matches.
        /// </summary>
        public List<(int Link, IT716MessageBody Message)> Until(Func<int, IT716MessageBody, bool> match, int seconds = 10)
        {
            var items = new List<(int, IT716MessageBody)>();
            var deadline = DateTime.Now.AddSeconds(seconds);
            // The wait shrinks to the time left, clamped at 0, so the whole call stops at the
            // deadline. Every message taken is consumed whether it matches or not, and later waits
            // never see it.
            while (m_received.TryTake(out var item, Math.Max(0, (int)(deadline - DateTime.Now).TotalMilliseconds)))
            {
                items.Add(item);
                if (match(item.Link, item.Message))
                {
                    return items;
                }
            }
            throw new TimeoutException("no matching message; received: " + string.Join(", ", items));
        }

        public T WaitFor<T>(int link, Func<T, bool> match = null) where T : IT716MessageBody
        {
            var items = Until((l, m) => l == link && m is T body && (match == null || match(body)));
            // The last item is the match, because Until returns as soon as one matches.
            return (T)items[items.Count - 1].Message;
        }

        /// <summary>
        /// A T716 client logs in on its two links, as link types 0 and 1.
        /// </summary>
        public void AssertT716Logins()
        {
            // Each Until call stops at the next login on either link, and messages taken before it
            // are dropped. Sorting by link then checks that link 0 logged in as type 0 and link 1
            // as type 1.
            var logins = Until((link, m) => m is T716_0x0002).Concat(Until((link, m) => m is T716_0x0002))
                .Where(x => x.Message is T716_0x0002).OrderBy(x => x.Link).Select(x => (T716_0x0002)x.Message).ToList();
            Assert.Equal(new[] { 0, 1 }, logins.Select(l => (int)l.LinkType));
            Assert.All(logins, l => Assert.Equal("pc-1", l.ClientID));
        }

        public void Dispose()
        {
            m_listener.Stop();
            lock (Links)
            {
                Links.ForEach(socket => socket.Close());
            }
        }

        /// <summary>
        /// Writes the settings where the add-in reads them, then starts it as PowerPoint does.
        /// </summary>
        public static ThisAddIn StartAddIn(string arguments, bool isT716)
        {
            // Both values are written before Startup, because Startup reads them to build the
            // client.
            WriteSetting("IsT716", isT716 ? 1 : 0);
            WriteSetting("Arguments", arguments);
            var addIn = new ThisAddIn(new Application());
            addIn.Startup();
            return addIn;
        }

        /// <summary>
        /// Flushed at once: Mono's registry otherwise writes to disk a few seconds later, and a
        /// key opened again in between reads the old values.
        /// </summary>
        public static void WriteSetting(string name, object value)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SOLLEVO\MultipleMark"))
            {
                key.SetValue(name, value);
                key.Flush();
            }
        }

        public static string Arguments(int port, string clientType) =>
            $"{{\"port\":{port},\"serverIp\":\"127.0.0.1\",\"clientId\":\"pc-1\",\"clientType\":\"{clientType}\"}}";
    }
}
