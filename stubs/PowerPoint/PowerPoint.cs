// Stand-in for PowerPoint's interop assembly. PowerPoint is the add-in's host program and can't be had
// here, so this is a plain model of it, with the interop's own names and only the members the add-in
// calls, plus the least that the host (stubs/PowerPointHost) needs to open a presentation and run its
// show. A running show moves within slides 1..N, and each start, move and end raises its event on the
// Application; slides export as blank images; windows do not exist, so Activate does nothing.
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Reflection;
using System.Threading;

namespace Microsoft.Office.Interop.PowerPoint
{
    public delegate void EApplication_SlideShowBeginEventHandler(SlideShowWindow Wn);

    public delegate void EApplication_SlideShowNextSlideEventHandler(SlideShowWindow Wn);

    public delegate void EApplication_SlideShowEndEventHandler(Presentation Pres);

    public class Application
    {
        // Window handles above 0xFFFF, as real ones are.
        static int s_lastHwnd = 0x2A0000;

        internal static int NewHwnd() => Interlocked.Add(ref s_lastHwnd, 0x10002);

        public string Name => "Microsoft PowerPoint";

        public string Version => "16.0";

        public int HWND { get; } = NewHwnd();

        public event EApplication_SlideShowBeginEventHandler SlideShowBegin;

        public event EApplication_SlideShowNextSlideEventHandler SlideShowNextSlide;

        public event EApplication_SlideShowEndEventHandler SlideShowEnd;

        internal void OnSlideShowBegin(SlideShowWindow Wn) => SlideShowBegin?.Invoke(Wn);

        internal void OnSlideShowNextSlide(SlideShowWindow Wn) => SlideShowNextSlide?.Invoke(Wn);

        internal void OnSlideShowEnd(Presentation Pres) => SlideShowEnd?.Invoke(Pres);
    }

    public class Presentation
    {
        public Presentation(Application application, int slideCount)
        {
            Application = application;
            Slides = new Slides(slideCount);
            SlideShowSettings = new SlideShowSettings(this);
        }

        public Application Application { get; }

        public PageSetup PageSetup { get; } = new PageSetup();

        public Slides Slides { get; }

        public SlideShowSettings SlideShowSettings { get; }

        public SlideShowWindow SlideShowWindow { get; internal set; }
    }

    public class PageSetup
    {
        public float SlideWidth { get; set; } = 960;

        public float SlideHeight { get; set; } = 540;
    }

    public class Slides
    {
        readonly Slide[] m_slides;

        internal Slides(int count)
        {
            m_slides = new Slide[count];
            for (int i = 0; i < count; i++)
            {
                m_slides[i] = new Slide();
            }
        }

        public int Count => m_slides.Length;

        /// <summary>
        /// 1-based, as in PowerPoint.
        /// </summary>
        public Slide this[int index] => m_slides[index - 1];
    }

    public class Slide
    {
        /// <summary>
        /// Writes a blank image of the given size; FilterName names the format ("PNG", "BMP", "JPEG", ...).
        /// </summary>
        public void Export(string FileName, string FilterName, int ScaleWidth, int ScaleHeight)
        {
            var format = (ImageFormat)typeof(ImageFormat).GetProperty(FilterName, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase).GetValue(null);
            using (var bitmap = new Bitmap(ScaleWidth, ScaleHeight))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    graphics.Clear(Color.White);
                }
                // Through a FileStream, so that MONO_IOMAP maps the path's backslashes too.
                using (var stream = File.Create(FileName))
                {
                    bitmap.Save(stream, format);
                }
            }
        }
    }

    public class SlideShowSettings
    {
        readonly Presentation m_presentation;

        internal SlideShowSettings(Presentation presentation)
        {
            m_presentation = presentation;
        }

        /// <summary>
        /// Starts the show on its first slide.
        /// </summary>
        public SlideShowWindow Run()
        {
            var window = new SlideShowWindow(m_presentation);
            m_presentation.SlideShowWindow = window;
            m_presentation.Application.OnSlideShowBegin(window);
            return window;
        }
    }

    public class SlideShowWindow
    {
        internal SlideShowWindow(Presentation presentation)
        {
            Presentation = presentation;
            View = new SlideShowView(this);
        }

        public Application Application => Presentation.Application;

        public Presentation Presentation { get; }

        public SlideShowView View { get; }

        public int HWND { get; } = Application.NewHwnd();

        public float Left { get; set; }

        public float Top { get; set; }

        public float Width { get; set; } = 1920;

        public float Height { get; set; } = 1080;

        public void Activate()
        {
        }
    }

    public class SlideShowView
    {
        readonly SlideShowWindow m_window;
        bool m_ended;

        internal SlideShowView(SlideShowWindow window)
        {
            m_window = window;
        }

        public int CurrentShowPosition { get; private set; } = 1;

        public void Next() => GotoSlide(CurrentShowPosition + 1);

        public void Previous() => GotoSlide(CurrentShowPosition - 1);

        public void Exit()
        {
            lock (this)
            {
                if (m_ended)
                {
                    return;
                }
                m_ended = true;
            }
            m_window.Application.OnSlideShowEnd(m_window.Presentation);
        }

        void GotoSlide(int position)
        {
            lock (this)
            {
                if (m_ended || position < 1 || position > m_window.Presentation.Slides.Count)
                {
                    return;
                }
                CurrentShowPosition = position;
            }
            m_window.Application.OnSlideShowNextSlide(m_window);
        }
    }
}
