/*
 * Declares the contracts that tie the add-in's mark clients, message links, slide shows and
 * PowerPoint host together, with no behavior of their own. An IMarkClient exposes an IPowerPoint,
 * which exposes a list of ISlideShow objects and can look one up by window handle. Links receive
 * mark messages through IMarkMessageReceived and accept outgoing ones.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Collections.Generic;

namespace MultipleMarkPowerPointAddIn
{
    enum MarkClientType
    {
        Usb,
        Local,
        RemoteIp
    }

    interface IMarkClientLink : IMarkMessageReceived
    {
        int LinkID { get; }
        bool Connected { get; }
        bool IsInternalError { get; }
        event EventHandler Closed;
        /// <summary>
        /// Because of params, this accepts any number of messages in one call, including none,
        /// while ForceSendMessage takes exactly one.
        /// </summary>
        void EnqueueMessages(params IMarkMessage[] messages);
        void ForceSendMessage(IMarkMessage message);
        void Close();
        void Start();
        void ClearSendQueue();
    }

    interface IMarkClient
    {
        bool IsT716 { get; }
        int Port { get; }
        IPowerPoint PowerPoint { get; }
        void Run();
        event EventHandler Closed;
        bool IsInternalError { get; }
        bool IsReady { get; }
        void Close();
        event EventHandler MarkClientReady;
        event EventHandler<SlideShowStateEventArgs> NotifySlideState;
    }

    interface ISlideShow
    {
        long Hwnd { get; }
        int CurrentPosition { get; }
        IntPtr Handle { get; }
        bool HasExited { get; }
        int Left { get; }
        int Top { get; }
        int Width { get; }
        int Height { get; }
        int SlideCount { get; }
        /// <summary>
        /// Ratio is the only settable member here; every other ISlideShow property is read-only.
        /// </summary>
        double Ratio { get; set; }
        event EventHandler Exited;
        event EventHandler SlideTurned;
        void Exit();
        void Next();
        void Previous();
        void Activate();
        string SaveAsImage(int slideNo, int width, int height);
    }

    interface IPowerPoint
    {
        bool HasSlideShow { get; }
        List<ISlideShow> SlideShows { get; }
        event EventHandler<SlideShownEventArgs> SlideShown;
        void CreateSlideShow(Microsoft.Office.Interop.PowerPoint.SlideShowWindow window, IntPtr hwnd);
        /// <summary>
        /// Follows the Try pattern: the return value says whether a slide show was found for the
        /// handle, and slideShow carries it out.
        /// </summary>
        bool TryGetSlideShow(IntPtr hwnd, out ISlideShow slideShow);
    }
}
