/*
 * Tracks running PowerPoint slide shows by window handle. CreateSlideShow adds a LocalSlideShow
 * the first time a handle is seen, sets its width-to-height ratio and raises SlideShown. The
 * show's Exited event removes it again. Every dictionary access takes the dictionary's own lock,
 * and SlideShown is raised after the lock is released.
 */
using Microsoft.Office.Interop.PowerPoint;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MultipleMarkPowerPointAddIn
{
    class LocalPowerPoint : IPowerPoint
    {
        readonly string m_baseFolder;

        /// <summary>
        /// Keyed by the show window handle and locked on each access.
        /// </summary>
        readonly Dictionary<IntPtr, ISlideShow> m_slideShowDic
            = new Dictionary<IntPtr, ISlideShow>();
        public event EventHandler<SlideShownEventArgs> SlideShown;

        public LocalPowerPoint(string baseFolder)
        {
            m_baseFolder = baseFolder;
        }

        public bool HasSlideShow { get { lock (m_slideShowDic) { return m_slideShowDic.Count > 0; } } }

        /// <summary>
        /// Returns a copy, so callers can iterate over it while shows are added or removed.
        /// </summary>
        public List<ISlideShow> SlideShows { get { lock (m_slideShowDic) { return m_slideShowDic.Values.ToList(); } } }

        /// <summary>
        /// 创建
        /// </summary>
        public void CreateSlideShow(SlideShowWindow window, IntPtr hwnd)
        {
            LocalSlideShow slideShow = null;
            lock (m_slideShowDic)
            {
                // 创建PowerPoint窗口对象
                if (!m_slideShowDic.ContainsKey(hwnd))
                {
                    slideShow = new LocalSlideShow(window, hwnd, m_baseFolder);
                    slideShow.Exited += SlideShow_Exited;
                    m_slideShowDic[hwnd] = slideShow;
                }
            }
            if (slideShow != null)
            {
                // 获取SlideShowWindow的宽高比
                if (window != null && window.Presentation.PageSetup.SlideHeight > 0.01)
                {
                    var presentation = window.Presentation;
                    // For example, a 960 by 540 slide gives 1.7777..., which is stored as 1.778.
                    var whRatio = presentation.PageSetup.SlideWidth / presentation.PageSetup.SlideHeight;
                    // 保留小数点后三位是为了保证与大板算出来的值一致
                    slideShow.Ratio = Math.Round(whRatio, 3);
                }

                OnSlideShown(new SlideShownEventArgs(slideShow));
            }
        }

        /// <summary>
        /// 尝试根据PPT窗口句柄获取PPT放映对象
        /// </summary>
        public bool TryGetSlideShow(IntPtr hwnd, out ISlideShow slideShow)
        {
            lock (m_slideShowDic)
            {
                return m_slideShowDic.TryGetValue(hwnd, out slideShow);
            }
        }

        /// <summary>
        /// Removes the show by its Handle and unhooks this handler, so the dictionary keeps only
        /// shows that have not exited.
        /// </summary>
        private void SlideShow_Exited(object sender, EventArgs e)
        {
            var slideShow = sender as LocalSlideShow;
            if (slideShow != null)
            {
                lock (m_slideShowDic)
                {
                    m_slideShowDic.Remove(slideShow.Handle);
                }
                slideShow.Exited -= SlideShow_Exited;
            }
        }

        void OnSlideShown(SlideShownEventArgs e)
        {
            SlideShown?.Invoke(this, e);
        }
    }
}
