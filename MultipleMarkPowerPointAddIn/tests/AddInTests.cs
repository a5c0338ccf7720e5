/*
 * End-to-end tests of the add-in against the fake display. Each test writes registry settings,
 * starts the add-in, runs a show through the PowerPoint object model and checks the messages on
 * each link in order. From the client come 0x0002 logins, 0x0001 heartbeats, 0x0101 show start,
 * 0x0110 page turn, 0x0100 show end and 0x0200 image upload. The server commands are built by
 * display.Maker. Every test calls Shutdown in finally, which stops its client from being run or
 * reconnected afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Office.Interop.PowerPoint;
using SOLLEVO.MarkProtocol;
using Xunit;

// The add-in's settings, log and Globals are shared by the whole process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MultipleMarkPowerPointAddIn.Tests
{
    public class AddInTests
    {
        [Fact]
        public void T716RemoteIpMirrorsAShowAndServesTheDisplay()
        {
            using (var display = new Display(true))
            {
                var addIn = Display.StartAddIn(Display.Arguments(display.Port, "RemoteIp"), true);
                try
                {
                    display.AssertT716Logins();

                    var window = new Presentation(addIn.Application, 3).SlideShowSettings.Run();
                    var show = display.WaitFor<T716_0x0101>(0);
                    // A handle above 0xFFFF checks that the whole handle, not just its low 16
                    // bits, reaches the display.
                    Assert.True(window.HWND > 0xFFFF);
                    Assert.Equal(new long[] { 3, 1, window.HWND }, new long[] { show.TotalPage, show.PageNo, show.Hwnd });

                    // The next command goes in on link 0, the page-2 report comes back on the same
                    // link, and the show itself moves on.
                    display.Send(0, display.Maker.MakeServerSlideNextMessage("pc-1", Guid.NewGuid(), show.Hwnd));
                    Assert.Equal(2, display.WaitFor<T716_0x0110>(0).PageNo);
                    Assert.Equal(2, window.View.CurrentShowPosition);

                    // Requests slide 3 at 640x360. The upload on link 1 must carry the same bytes
                    // as the exported file it names.
                    display.Send(0, display.Maker.MakeServerImageUploadMessage("pc-1", Guid.NewGuid(), show.Hwnd, 3, 640, 360));
                    var image = display.WaitFor<T716_0x0200>(1);
                    Assert.Equal(new long[] { window.HWND, 3, 640, 360 }, new long[] { image.Hwnd, image.PageNo, image.Width, image.Height });
                    Assert.Equal(File.ReadAllBytes(image.ImageName), image.ImageBuffer);

                    // A heartbeat on link 1 follows the upload.
                    display.WaitFor<T716_0x0001>(1);

                    display.Send(0, display.Maker.MakeServerSlideQuitMessage("pc-1", Guid.NewGuid(), show.Hwnd));
                    Assert.Equal(window.HWND, display.WaitFor<T716_0x0100>(0).Hwnd);

                    var log = Path.Combine(AppFolder.LogFolder, $"{DateTime.Today:yyyy-MM-dd}_{addIn.Application.HWND}.log");
                    // The log is named by date and application handle, and it is polled for up to
                    // 5 seconds for the end-of-show entry.
                    Assert.True(SpinWait.SpinUntil(() => File.Exists(log) && File.ReadAllText(log).Contains("通知大板PPT结束放映"), 5000));
                }
                finally
                {
                    addIn.Shutdown();
                }
            }
        }

        [Fact]
        public void XmlRemoteIpSendsEverySlideAndHeartbeats()
        {
            using (var display = new Display(false))
            {
                var addIn = Display.StartAddIn(Display.Arguments(display.Port, "RemoteIp"), false);
                try
                {
                    // Link 2, the third link accepted, logs in as type 2 and then sends
                    // heartbeats.
                    Assert.Equal(2, display.WaitFor<T716_0x0002>(2).LinkType);
                    display.WaitFor<T716_0x0001>(2);

                    var window = new Presentation(addIn.Application, 3).SlideShowSettings.Run();
                    // The show's start and the uploads go out on two links, in either order.
                    bool shown = false, uploaded = false;
                    // The non-short-circuit & updates both flags on every message, so the wait
                    // ends only once both the show start and page 3's upload have arrived.
                    var received = display.Until((link, m) => (shown |= m is T716_0x0101) & (uploaded |= link == 1 && m is T716_0x0200 i && i.PageNo == 3));
                    var show = received.Select(x => x.Message).OfType<T716_0x0101>().Single();
                    Assert.Equal(new long[] { 3, 1, window.HWND }, new long[] { show.TotalPage, show.PageNo, show.Hwnd });
                    var upload = received.Where(x => x.Link == 1).Select(x => x.Message).ToList();
                    // Each upload on link 1 comes after a type-2 login, giving three pairs for
                    // slides 1 to 3.
                    Assert.Equal(new ushort[] { 2, 0x0200, 2, 0x0200, 2, 0x0200 }, upload.Select(m => m.MessageType));
                    Assert.Equal(new[] { 1, 2, 3 }, upload.OfType<T716_0x0200>().Select(i => (int)i.PageNo));
                    Assert.All(upload.OfType<T716_0x0200>(), i => Assert.Equal(File.ReadAllBytes(i.ImageName), i.ImageBuffer));
                    // The end marker: a file-link message that brings no file.
                    Assert.Equal(1, ((T716_0x0002)display.Until((link, m) => link == 1).Last().Message).LinkType);

                    // A local page turn is reported to the display, and a previous command with an
                    // empty session GUID turns it back.
                    window.View.Next();
                    Assert.Equal(2, display.WaitFor<T716_0x0110>(0).PageNo);
                    display.Send(0, display.Maker.MakeServerSlidePreviousMessage("pc-1", Guid.Empty, show.Hwnd));
                    Assert.Equal(1, display.WaitFor<T716_0x0110>(0).PageNo);
                    Assert.Equal(1, window.View.CurrentShowPosition);
                }
                finally
                {
                    addIn.Shutdown();
                }
            }
        }

        [Fact]
        public void LocalServesAnImageRequestWithoutUploading()
        {
            using (var display = new Display(true))
            {
                var addIn = Display.StartAddIn(Display.Arguments(display.Port, "Local"), true);
                try
                {
                    var window = new Presentation(addIn.Application, 2).SlideShowSettings.Run();
                    display.WaitFor<T716_0x0101>(0);

                    display.Send(0, display.Maker.MakeServerImageUploadMessage("pc-1", Guid.NewGuid(), window.HWND, 2, 320, 240));
                    // The Local client exports the requested slide into TempFolder, named by
                    // handle and slide number.
                    Assert.True(SpinWait.SpinUntil(() => Directory.GetFiles(AppFolder.TempFolder, $"{window.HWND}_2_*").Any(), 5000));
                    // Everything up to the next heartbeat on link 1 must contain no upload.
                    var idle = display.Until((link, m) => link == 1 && m is T716_0x0001);
                    Assert.DoesNotContain(idle, x => x.Message is T716_0x0200);
                }
                finally
                {
                    addIn.Shutdown();
                }
            }
        }

        [Fact]
        public void NewSettingsMoveTheAddInAndADroppedLinkReconnects()
        {
            using (var first = new Display(true))
            using (var second = new Display(true))
            {
                var addIn = Display.StartAddIn(Display.Arguments(first.Port, "RemoteIp"), true);
                try
                {
                    first.WaitFor<T716_0x0002>(1);
                    // Rewriting Arguments fires the registry monitor, which closes the first
                    // client and connects to the second display.
                    Display.WriteSetting("Arguments", Display.Arguments(second.Port, "RemoteIp"));
                    second.WaitFor<T716_0x0002>(1);
                    var window = new Presentation(addIn.Application, 3).SlideShowSettings.Run();
                    second.WaitFor<T716_0x0101>(0);

                    // Connected again, the add-in replays the running show, then reports it once.
                    second.Links[0].Close();
                    // After the one-second reconnect delay the new links are 2 and 3, and the show
                    // start arrives again on link 2.
                    Assert.Equal(window.HWND, second.WaitFor<T716_0x0101>(2).Hwnd);
                    window.View.Next();
                    // The quit goes out as soon as the send thread takes it, within the 200 ms limit.
                    var exit = Stopwatch.StartNew();
                    window.View.Exit();
                    Assert.InRange(exit.ElapsedMilliseconds, 0, 180);
                    // Exactly one page turn comes before the end message on link 2.
                    Assert.Single(second.Until((link, m) => link == 2 && m is T716_0x0100), x => x.Message is T716_0x0110);
                    // There are four links on the second display and two on the first, so the
                    // first client was not reconnected after the switch.
                    Assert.Equal(4, second.Links.Count);
                    Assert.Equal(2, first.Links.Count);
                }
                finally
                {
                    addIn.Shutdown();
                }
            }
        }

        [Fact]
        public void ASecondInstanceClearsOnlyTempFoldersOfEndedProcesses()
        {
            var slide = Path.Combine(AppFolder.TempFolder, "slide.png");
            // This file is inside this process's own temp folder and must survive the cleanup.
            File.WriteAllBytes(slide, new byte[0]);
            // This sibling folder has int.MaxValue as its suffix, and the test expects it to be
            // cleared as the folder of an ended process.
            var ended = Directory.CreateDirectory(Path.Combine(AppFolder.TempFolder, "..", "26.01.01,00-00-00,0000000_" + int.MaxValue)).FullName;
            // A new AppDomain starts with fresh statics, so AppFolder's first-use work runs again,
            // as it would in a second instance.
            var second = AppDomain.CreateDomain("second", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                // Its first folder read starts its cleanup on the thread pool.
                second.DoCallBack(() => { var folder = AppFolder.TempFolder; Thread.Sleep(1000); });
                Assert.False(Directory.Exists(ended));
                Assert.True(File.Exists(slide));
            }
            finally
            {
                AppDomain.Unload(second);
            }
        }

        [Fact]
        public void UsbConnectsThroughTheDongleOnceItIsPluggedIn()
        {
            using (var display = new Display(true))
            {
                // With the variable unset no link is made, and after 2.5 seconds the display must
                // still have none.
                Environment.SetEnvironmentVariable("USB_DONGLE_DISPLAY_IP", null);
                var addIn = Display.StartAddIn(Display.Arguments(display.Port, "Usb"), true);
                try
                {
                    Thread.Sleep(2500);
                    Assert.Empty(display.Links);

                    // Once the variable is set, the client reaches the display at loopback and
                    // logs in on both links.
                    Environment.SetEnvironmentVariable("USB_DONGLE_DISPLAY_IP", "127.0.0.1");
                    display.AssertT716Logins();
                    var window = new Presentation(addIn.Application, 4).SlideShowSettings.Run();
                    var show = display.WaitFor<T716_0x0101>(0);
                    Assert.Equal(new long[] { 4, 1, window.HWND }, new long[] { show.TotalPage, show.PageNo, show.Hwnd });
                }
                finally
                {
                    addIn.Shutdown();
                    // The variable is cleared again so later tests start without it.
                    Environment.SetEnvironmentVariable("USB_DONGLE_DISPLAY_IP", null);
                }
            }
        }

        [Theory]
        [InlineData("{\"port\":")]
        [InlineData("{\"port\":1,\"serverIp\":\"127.0.0.1\",\"clientId\":\"pc-1\",\"clientType\":\"5\"}")]
        public void BadSettingsConnectNothing(string arguments)
        {
            using (var display = new Display(true))
            {
                // The port is swapped in so that any client built would reach this display. The
                // first case is truncated JSON and the second has an unknown client type.
                var addIn = Display.StartAddIn(arguments.Replace("\"port\":1", $"\"port\":{display.Port}"), true);
                try
                {
                    var window = new Presentation(addIn.Application, 2).SlideShowSettings.Run();
                    // 1.5 seconds is longer than the one-second reconnect delay.
                    Thread.Sleep(1500);
                    Assert.Empty(display.Links);
                }
                finally
                {
                    addIn.Shutdown();
                }
            }
        }
    }
}
