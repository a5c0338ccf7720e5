using System;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// A slide show that PowerPoint has started.
    /// </summary>
    class SlideShownEventArgs : EventArgs
    {
        public SlideShownEventArgs(ISlideShow slideShow)
        {
            SlideShow = slideShow;
        }

        public ISlideShow SlideShow { get; }
    }

    /// <summary>
    /// (true, handle, ratio) when a show starts, (false, 0, 0) when it ends.
    /// </summary>
    class SlideShowStateEventArgs : EventArgs
    {
        public SlideShowStateEventArgs(bool isShowing, int hwnd, double ratio)
        {
            IsShowing = isShowing;
            Hwnd = hwnd;
            Ratio = ratio;
        }

        public bool IsShowing { get; }

        public int Hwnd { get; }

        public double Ratio { get; }
    }
}
