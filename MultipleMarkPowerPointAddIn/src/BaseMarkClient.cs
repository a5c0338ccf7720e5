/*
 * Runs one annotation session that links local PowerPoint slide shows to a board over two links,
 * or three outside T716 mode. Run connects on a pool thread and starts Link1 for show control and
 * Link2 for image data. Outside T716 mode it also starts Link3, which carries a five-second
 * heartbeat. LinksReady then marks the client ready, subscribes to new shows and replays any show
 * already running. Show start, page turn and exit go out on Link1, while board messages from any
 * link drive the matching show, found by its window handle. The first link to close closes the
 * others and raises Closed once.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 本地或远程批注客户端
    /// </summary>
    abstract class BaseMarkClient : IMarkClient
    {
        public const int BufferSize = 32 * 1024;

        public event EventHandler MarkClientReady;
        public event EventHandler<SlideShowStateEventArgs> NotifySlideState;

        /// <summary>
        /// 0 while the session is live and 1 once any link has closed. Link_Closed swaps it with
        /// Interlocked so OnClosed runs only once, LinksReady resets it to 0 on a new run, and the
        /// slide-show handlers read it to drop events after close.
        /// </summary>
        int m_closed = 0;
        /// <summary>
        /// Exists only outside T716 mode; Run disposes the previous run's timer before it creates a
        /// new one.
        /// </summary>
        Timer m_timer;
        /// <summary>
        /// Made once per client instance and passed with every message built here, so it stays the
        /// same across repeated calls to Run.
        /// </summary>
        protected Guid SessionGuid { get; } = Guid.NewGuid();
        /// <summary>
        /// Read by Connect's retry loop and twice by Run; Close sets it false and Run sets it true
        /// again.
        /// </summary>
        protected bool IsContinueConnect { get; private set; } = true;
        /// <summary>
        /// Set by LinksReady and cleared by OnClosed; Close queues link teardown only while it is
        /// true.
        /// </summary>
        bool m_ready = false;

        /// <summary>
        /// Builds the PowerPoint tracker for baseDir and picks the message maker for the protocol
        /// mode; nothing connects until Run.
        /// </summary>
        protected BaseMarkClient(int port, bool isT716, string dongleID, string baseDir)
        {
            Port = port;
            IsT716 = isT716;
            ClientID = dongleID;
            PowerPoint = new LocalPowerPoint(baseDir);
            MessageMaker = BaseMessageMaker.GetMessageMaker(IsT716);
        }

        protected IMarkMessageMaker MessageMaker { get; }
        /// <summary>
        /// The links are assigned on Run's pool thread. Link3 stays null in T716 mode, so code that
        /// uses it either checks the mode or uses ?.
        /// </summary>
        protected IMarkClientLink Link1 { get; private set; }
        protected IMarkClientLink Link2 { get; private set; }
        protected IMarkClientLink Link3 { get; private set; }

        protected string ClientID { get; }
        protected abstract MarkClientType ClientType { get; }

        public IPowerPoint PowerPoint { get; }

        public bool IsT716 { get; }
        public int Port { get; }

        public bool IsInternalError
        {
            // A null link counts as no error, so this is false before Run creates any link.
            get => (Link1?.IsInternalError ?? false) || (Link2?.IsInternalError ?? false) || (Link3?.IsInternalError ?? false);
        }

        public bool IsReady { get => m_ready; }

        /// <summary>
        /// No-op hook; RemoteIpMarkClient overrides it to raise NotifySlideState, so the other
        /// clients publish no show state.
        /// </summary>
        protected virtual void NotifySlideShowState(SlideShowStateEventArgs args) { }

        #region PPT

        /// <summary>
        /// Runs for each new show and, from LinksReady, for each show already open. It does nothing
        /// once the session has closed or the show has already ended.
        /// </summary>
        void PowerPoint_SlideShown(object sender, SlideShownEventArgs e)
        {
            if (m_closed == 1)
            {
                return;
            }

            var slideShow = e.SlideShow;
            if (slideShow.HasExited)
            {
                return;
            }

            // 下发放映
            Log.Info($"通知大板PPT开始放映，总页数：{slideShow.SlideCount}，当前页：{slideShow.CurrentPosition}");
            // Hooked before the start message is queued, so a page turn or exit right after
            // starting is still reported; unhooked first, as a show replayed after a reconnect is
            // already hooked.
            slideShow.Exited -= SlideShow_Exited;
            slideShow.SlideTurned -= SlideShow_SlideTurned;
            slideShow.Exited += SlideShow_Exited;
            slideShow.SlideTurned += SlideShow_SlideTurned;
            // 通知大板开始放映
            Link1.EnqueueMessages(MessageMaker.MakeClientSlideShowMessage(ClientID, SessionGuid, false,
                slideShow.SlideCount, slideShow.CurrentPosition, slideShow.Handle.ToInt64(),
                slideShow.Left, slideShow.Top, slideShow.Width, slideShow.Height,
                $"{Globals.ThisAddIn.Application.Name}_{Globals.ThisAddIn.Application.Version}"
            ));

            // XML模式需要发送本地图片给大板
            if (!IsT716) { SendXmlImages(slideShow, new Size(1920, 1080), Enumerable.Range(1, slideShow.SlideCount)); }
            // 通知UI线程显示/关闭远程批注按钮
            NotifySlideShowState(new SlideShowStateEventArgs(true, slideShow.Handle.ToInt32(), slideShow.Ratio));
        }

        /// <summary>
        /// Queues a page-turn message with the page count and current page on Link1; it is ignored
        /// once m_closed is 1.
        /// </summary>
        private void SlideShow_SlideTurned(object sender, EventArgs e)
        {
            if (m_closed == 0)
            {
                var slideShow = sender as ISlideShow;
                if (slideShow != null)
                {
                    Log.Info($"通知大板PPT翻页，总页数：{slideShow.SlideCount}，当前页：{slideShow.CurrentPosition}");
                    Link1.EnqueueMessages(MessageMaker.MakeClientSlideNextMessage(ClientID, SessionGuid, false, slideShow.SlideCount, slideShow.CurrentPosition, slideShow.Hwnd));
                }
            }
        }

        /// <summary>
        /// Unhooks both handlers so a later replay hooks the show only once. It then uses
        /// ForceSendMessage instead of EnqueueMessages for the quit message and clears Link2's send
        /// queue, dropping pending messages there such as image uploads. Unlike the other show
        /// handlers it does not check m_closed.
        /// </summary>
        private void SlideShow_Exited(object sender, EventArgs e)
        {
            var slideShow = sender as ISlideShow;
            if (slideShow != null)
            {
                Log.Info("通知大板PPT结束放映");
                slideShow.Exited -= SlideShow_Exited;
                slideShow.SlideTurned -= SlideShow_SlideTurned;
                Link1.ForceSendMessage(MessageMaker.MakeClientSlideQuitMessage(ClientID, SessionGuid, slideShow.Hwnd, false));
                Link2.ClearSendQueue();
                NotifySlideShowState(new SlideShowStateEventArgs(false, 0, 0));
            }
        }
        #endregion

        #region Link

        /// <summary>
        /// Handles Closed from any link: the sender is unhooked and all three links are closed, so
        /// one dropped link ends the whole session. The Interlocked swap lets only the first
        /// closing link call OnClosed.
        /// </summary>
        private void Link_Closed(object sender, EventArgs e)
        {
            var link = sender as IMarkClientLink;
            if (link != null)
            {
                link.Closed -= Link_Closed;
                link.MessageReceived -= Link_MessageReceived;
                // Run assigns Link1 before it starts any link, so Link1 is not null whenever this
                // handler is hooked.
                Link1.Close();
                // Link2 is not created yet when Link1 closes right after it starts.
                Link2?.Close();
                Link3?.Close();
                // 通知上层，连接已断开
                if (Interlocked.Exchange(ref m_closed, 1) == 0)
                {
                    OnClosed(EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Handles board messages from every link. Only T716ShowMessageBody messages are acted on;
        /// the show is looked up by the window handle the message carries, and a handle with no
        /// tracked show is only logged.
        /// </summary>
        private void Link_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            Log.Info("收到大板消息：0x" + e.Message.MessageType.ToString("X4") + "，" + T716Utility.GetMessageTypeString(e.Message.MessageType));

            var message = e.Message as T716ShowMessageBody;
            if (message != null)
            {
                ISlideShow slideShow;
                if (PowerPoint.TryGetSlideShow(new IntPtr(message.Hwnd), out slideShow))
                {
                    if (e.Message.MessageType == T716Constant.ServerSlideQuit)
                    {
                        // 关闭放映
                        slideShow.Exit();
                    }
                    else if (e.Message.MessageType == T716Constant.ServerSlideNext)
                    {
                        slideShow.Next();
                    }
                    else if (e.Message.MessageType == T716Constant.ServerSlidePrevious)
                    {
                        slideShow.Previous();
                    }
                    else if (e.Message.MessageType == T716Constant.ServerSlideActivate)
                    {
                        slideShow.Activate();
                    }
                    else if (e.Message.MessageType == T716Constant.ServerRequestImage)
                    {
                        // The request carries the page number and the pixel size, and the page is
                        // rendered at that size. A Local client renders it but sends nothing back;
                        // other client types upload it on Link2.
                        var imageRequest = e.Message as T716_0x8200;
                        if (imageRequest != null)
                        {
                            var imageFile = slideShow.SaveAsImage(imageRequest.PageNo, imageRequest.Width, imageRequest.Height);
                            if (ClientType != MarkClientType.Local)
                            {
                                var messages = MessageMaker.MakeClientImageUploadMessage(ClientID, SessionGuid, false, slideShow.SlideCount, imageRequest.PageNo, slideShow.Hwnd, imageRequest.Width, imageRequest.Height, imageFile);
                                // T716
                                Link2.EnqueueMessages(messages);
                            }
                        }
                    }
                }
                else
                {
                    Log.Info($"TryGetSlideShow Fail: {message.Hwnd}");
                }
            }
        }

        /// <summary>
        /// Renders each listed page at the given size and queues it on Link2, then queues a
        /// FileSendCompleted command. Each page goes out with list.Count() as its total: with
        /// Range(1, 3), pages 1, 2 and 3 each carry the total 3.
        /// </summary>
        void SendXmlImages(ISlideShow slideShow, Size size, IEnumerable<int> list)
        {
            foreach (var pageNo in list)
            {
                var imageFile = slideShow.SaveAsImage(pageNo, size.Width, size.Height);
                var messages = MessageMaker.MakeClientImageUploadMessage(ClientID, SessionGuid, false, list.Count(), pageNo, slideShow.Hwnd, size.Width, size.Height, imageFile);
                // PC
                Link2.EnqueueMessages(messages);

            }

            // 图片发送完成
            Link2.EnqueueMessages(new XmlCommandMessage
            {
                ClientID = ClientID,
                Mode = XmlCommandMode.FileSendCompleted,
                Platform = SenderPlatform.Windows
            });
        }

        /// <summary>
        /// Handlers are hooked before Start so a message or a close right after start is not
        /// missed. In T716 mode the first queued message authenticates the link, with linkType 0, 1
        /// or 2 matching Link1, Link2 or Link3.
        /// </summary>
        void StartLink(IMarkClientLink link, int linkType)
        {
            link.MessageReceived += Link_MessageReceived;
            link.Closed += Link_Closed;
            link.Start();

            if (IsT716)
            {
                link.EnqueueMessages(MessageMaker.MakeClientAuthenticateMessage(ClientID, SessionGuid, linkType));
            }
        }

        /// <summary>
        /// 所有Link已就绪
        /// </summary>
        void LinksReady()
        {
            // 通知远程批注按钮
            Log.Info($"远程批注客户端已就绪");
            // Reset so the slide-show handlers work again after an earlier session closed.
            m_closed = 0;
            m_ready = true;
            MarkClientReady?.Invoke(this, EventArgs.Empty);

            // 订阅新PPT放映事件（订阅必须在MarkClientReady之后，防止PPT放映事件先于MarkClientReady发出）
            PowerPoint.SlideShown += PowerPoint_SlideShown;

            // 如果当前已有PPT在放映
            if (PowerPoint.HasSlideShow)
            {
                // SlideShows returns a copy taken under the tracker's lock, so replaying the shows
                // here does not hold that lock.
                foreach (var item in PowerPoint.SlideShows)
                {
                    PowerPoint_SlideShown(PowerPoint, new SlideShownEventArgs(item));
                }
            }
        }
        #endregion

        /// <summary>
        /// 开始运行
        /// </summary>
        public void Run()
        {
            // Connect blocks and retries until it succeeds or Close is called, so it runs off the
            // caller's thread. The flag is set here, so a Close before the work item starts holds.
            IsContinueConnect = true;
            // The order inside is to connect, create and start the links in order 1, 2 and,
            // outside T716 mode, 3, start the heartbeat, and only then mark the client ready.
            ThreadPool.QueueUserWorkItem(a =>
            {
                // 具体连接
                Connect();


                // 可能是中途被放弃的无效连接
                if (!IsContinueConnect)
                {
                    return;
                }

                // 每个LINK收发消息都是一对一的
                // 创建新的端口连接，未完成新的连接至少保证旧的还能用
                Link1 = CreateLink1();
                // Link1 must be assigned before any link starts, because Link_Closed calls
                // Link1.Close without a null check.
                StartLink(Link1, 0);

                Link2 = CreateLink2();
                StartLink(Link2, 1);

                // if not T716
                if (!IsT716)
                {
                    Link3 = CreateLink3();
                    StartLink(Link3, 2);

                    // 开启定时器，先释放上次运行的定时器
                    m_timer?.Dispose();
                    // Due time 0 and period 5000 ms queue the first heartbeat on Link3 at once and
                    // then one every five seconds.
                    m_timer = new Timer(b =>
                    {
                        Link3.EnqueueMessages(MessageMaker.MakeClientHeartbeatMessage(ClientID, SessionGuid, false));
                    }, null, 0, 5000);
                }

                LinksReady();

                // A Close that came while the links were made found no ready client to close.
                if (!IsContinueConnect)
                {
                    Close();
                }
            });
        }

        /// <summary>
        /// 创建Link，实际上是创建底层Socket对象
        /// </summary>
        protected abstract void Connect();

        /// <summary>
        /// 用于PPT上屏
        /// 如果是本地批注或IP方式的远程批注，可能以局域网方式建立连接
        /// </summary>
        protected abstract IMarkClientLink CreateLink1();

        /// <summary>
        /// 用于接收数据请求（白板、Padpro图片请求;XML、T716图片）
        /// 如果是本地批注或IP方式的远程批注，可能以局域网方式建立连接
        /// </summary>
        protected abstract IMarkClientLink CreateLink2();

        /// <summary>
        /// 用于心跳维护（T716使用自有协议，无心跳Link）
        /// 必定以IP方式建立连接
        /// </summary>
        protected abstract IMarkClientLink CreateLink3();

        /// <summary>
        /// Clears ready and stops listening for new shows before raising Closed, so handlers of
        /// Closed see a client that is no longer ready.
        /// </summary>
        protected virtual void OnClosed(EventArgs e)
        {
            m_ready = false;
            PowerPoint.SlideShown -= PowerPoint_SlideShown;
            Closed?.Invoke(this, e);
        }

        /// <summary>
        /// Lets derived classes raise NotifySlideState, which only this class can invoke directly.
        /// </summary>
        protected void OnNotifySlideState(SlideShowStateEventArgs args)
        {
            NotifySlideState?.Invoke(this, args);
        }

        #region IMarkClient

        public event EventHandler Closed;

        /// <summary>
        /// 关闭，由上层调用
        /// </summary>
        public void Close()
        {
            // Stops a Connect loop that is still running. If the client never became ready, no
            // links are closed here; Run closes them once they are ready.
            IsContinueConnect = false;
            if (!m_ready)
            {
                return;
            }

            // Teardown runs on a pool thread, so the caller does not wait for the links to close.
            ThreadPool.QueueUserWorkItem(a =>
            {
                // 被本层调用则是因连接失败
                // 不用关注重试或待连接中，直接关闭
                Link1?.Close();
                Link2?.Close();
                // if not T716
                if (!IsT716)
                {
                    Link3?.Close();
                    // Change(-1, -1) stops further heartbeat callbacks before Dispose; the timer
                    // exists only outside T716 mode.
                    m_timer?.Change(-1, -1);
                    m_timer?.Dispose();
                }
            });
        }
        #endregion
    }
}
