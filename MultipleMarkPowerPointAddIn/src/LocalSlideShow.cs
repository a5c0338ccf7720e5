/*
 * Wraps one running PowerPoint slide show as an ISlideShow: position, bounds and slide count are
 * read live from the SlideShowWindow, and Exit, Next, Previous and Activate go straight to its
 * view. The host raises slide and end events for every show, so the constructor subscribes to the
 * application-wide events and each handler keeps only those for this window's handle or
 * presentation. The first matching end event marks the show exited, unsubscribes both handlers and
 * raises Exited once.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.IO;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 本地PPT放映：one running show, read and driven through its SlideShowWindow. It follows the
    /// host's events for its own window and presentation.
    /// </summary>
    class LocalSlideShow : ISlideShow
    {
        readonly SlideShowWindow m_window;
        readonly string m_baseFolder;
        /// <summary>
        /// 0 while running and 1 once exited; it is changed only through Interlocked.Exchange, so
        /// two end events can raise Exited only once.
        /// </summary>
        int m_exited = 0;

        public LocalSlideShow(SlideShowWindow window, IntPtr hwnd, string baseFolder)
        {
            m_window = window;
            Handle = hwnd;
            m_baseFolder = baseFolder;
            m_window.Application.SlideShowNextSlide += Application_SlideShowNextSlide;
            m_window.Application.SlideShowEnd += Application_SlideShowEnd;
        }

        public long Hwnd => Handle.ToInt64();

        public IntPtr Handle { get; }

        public int CurrentPosition => m_window.View.CurrentShowPosition;

        public bool HasExited => m_exited == 1;

        /// <summary>
        /// The window's bounds are floating point and the cast truncates, so a Left of 10.7 reads
        /// as 10.
        /// </summary>
        public int Left => (int)m_window.Left;

        public int Top => (int)m_window.Top;

        public int Width => (int)m_window.Width;

        public int Height => (int)m_window.Height;

        public int SlideCount => m_window.Presentation.Slides.Count;

        public double Ratio { get; set; }

        public event EventHandler Exited;

        public event EventHandler SlideTurned;

        public void Exit() => m_window.View.Exit();

        public void Next() => m_window.View.Next();

        public void Previous() => m_window.View.Previous();

        public void Activate() => m_window.Activate();

        /// <summary>
        /// 导出指定页为PNG图片，返回文件路径
        /// </summary>
        public string SaveAsImage(int slideNo, int width, int height)
        {
            // The name comes from the handle, slide and size: handle 1234, slide 3 at 640x360
            // gives "1234_3_640x360.png". Asking again for the same image overwrites that file.
            var filePath = Path.Combine(m_baseFolder, $"{Hwnd}_{slideNo}_{width}x{height}.png");
            m_window.Presentation.Slides[slideNo].Export(filePath, "PNG", width, height);
            return filePath;
        }

        void Application_SlideShowNextSlide(SlideShowWindow Wn)
        {
            // This event fires for every show in the application, and only this window's handle
            // passes.
            if (new IntPtr(Wn.HWND) == Handle)
            {
                SlideTurned?.Invoke(this, EventArgs.Empty);
            }
        }

        void Application_SlideShowEnd(Presentation Pres)
        {
            if (Pres == m_window.Presentation && Interlocked.Exchange(ref m_exited, 1) == 0)
            {
                m_window.Application.SlideShowNextSlide -= Application_SlideShowNextSlide;
                m_window.Application.SlideShowEnd -= Application_SlideShowEnd;
                Exited?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
