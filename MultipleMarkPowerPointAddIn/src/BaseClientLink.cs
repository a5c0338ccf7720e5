/*
 * Base for a link to the mark service: derived classes supply only the raw Send and Receive, and
 * this class runs the protocol around them. Received bytes go to a message handler chosen by the
 * T716 flag, and its parsed messages are raised again as this link's MessageReceived. Outgoing
 * messages wait in a locked queue until the send thread writes them. Either thread calls Close on
 * failure, which stops both loops.
 */
using SOLLEVO.MarkProtocol;
using System;
using System.Collections.Generic;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// Each link runs a receive thread, which hands bytes to the message handler, and a send
    /// thread, which drains the queue and sends T716 heartbeats. m_connected is 1 while open, and
    /// Close sets it to 0.
    /// </summary>
    abstract class BaseClientLink : IMarkClientLink, IMarkMessageReceived
    {
        /// <summary>
        /// Shared receive buffer, used only by the receive thread; each read is copied out to an
        /// array of exactly count bytes so the next Receive can overwrite it.
        /// </summary>
        private readonly byte[] m_buffer = new byte[BaseMarkClient.BufferSize];

        private Thread m_threadReceive;

        /// <summary>
        /// An int rather than a bool so Close can swap it atomically with Interlocked.Exchange; it
        /// starts at 1, so a link reads as connected even before Start.
        /// </summary>
        private int m_connected = 1;

        private Thread m_threadSend;

        private readonly Queue<IMarkMessage> m_sendQueue = new Queue<IMarkMessage>();

        /// <summary>
        /// Starts signalled; ForceSendMessage resets it, and the send thread sets it each time it
        /// finds the queue empty.
        /// </summary>
        private readonly System.Threading.EventWaitHandle _syncWaitHandle = new System.Threading.EventWaitHandle(true, System.Threading.EventResetMode.ManualReset);

        /// <summary>
        /// Picks the handler and the message maker in the constructor, and decides whether the send
        /// thread sends heartbeats at all.
        /// </summary>
        readonly bool m_isT716;
        protected BaseClientLink(string dongleID, Guid dongleGuid, bool isT716)
        {
            this.m_isT716 = isT716;
            DongleGuid = dongleGuid;
            DongleID = dongleID;
            MessageHandler = BaseMessageHandler.CreateMessageHandler(isT716,false);
            MessageHandler.MessageReceived += MessageHandler_MessageReceived;
            MessageMaker = BaseMessageMaker.GetMessageMaker(isT716);
        }

        private IMarkMessageHandler MessageHandler { get; }

        private IMarkMessageMaker MessageMaker { get; }

        public event EventHandler Closed;

        public event EventHandler<MessageReceivedEventArgs> MessageReceived;

        public bool Connected => m_connected == 1;

        public bool IsInternalError { get; private set; }

        protected Guid DongleGuid { get; private set; }

        protected string DongleID { get; private set; }

        public int LinkID { get; protected set; }

        private void MessageHandler_MessageReceived(object sender, MessageReceivedEventArgs e)
        {
            MessageReceived?.Invoke(this, e);
        }

        protected abstract bool Send(byte[] buffer);

        protected abstract int Receive(byte[] buffer);

        private void StartReceive()
        {
            m_threadReceive = new Thread(ThreadReceive);
            m_threadReceive.IsBackground = true;
            m_threadReceive.Start();
        }

        private void ThreadReceive()
        {
            Log.Info($"[{LinkID}]接收线程已启动");
            while (m_connected == 1)
            {
                int count = 0;
                try
                {
                    // An exception here leaves count at 0, so it ends the loop the same way as a
                    // receive that returns 0.
                    count = Receive(m_buffer);
                    Log.Info($"[{LinkID}]接收到新消息");
                }
                catch (Exception ex)
                {
                    Log.Error(ex);
                }

                if (count > 0)
                {
                    byte[] buffer = new byte[count];
                    Buffer.BlockCopy(m_buffer, 0, buffer, 0, count);
                    try
                    {
                        // A handler exception counts as fatal: IsInternalError is set and the link
                        // closes instead of skipping the bad data.
                        MessageHandler.HandleMessage(buffer);
                    }
                    catch (Exception ex)
                    {
                        IsInternalError = true;
                        Log.Error(ex);
                        break;
                    }
                }
                else
                {
                    break;
                }
            }

            // Reached on every exit path, so a failed receive also closes the link and stops the
            // send thread.
            Close();
            Log.Info($"[{LinkID}]连接已关闭，接收线程退出");
        }

        private void StartSend()
        {
            m_threadSend = new Thread(ThreadSend);
            m_threadSend.IsBackground = true;
            m_threadSend.Start();
        }

        private void ThreadSend()
        {
            Log.Info($"[{LinkID}]发送线程已启动");

            // Counts empty 100 ms passes; 24 of them, about 2.4 seconds with nothing queued,
            // trigger a heartbeat, and every send resets the count to 0.
            int heartbeatCounter = 0;

            while (m_connected == 1)
            {
                IMarkMessage message = null;
                // Only the dequeue runs under the lock, so producers are not blocked while Send
                // runs.
                lock (this.m_sendQueue)
                {
                    if (this.m_sendQueue.Count > 0)
                    {
                        message = this.m_sendQueue.Dequeue();
                    }
                }

                if (message == null)
                {
                    _syncWaitHandle.Set();
                    // For a link without the T716 flag the counter keeps rising and no heartbeat
                    // is ever sent.
                    if (heartbeatCounter >= 24 && m_isT716)
                    {
                        //空闲约2.4秒后发送一次心跳
                        Log.Poll($"[{LinkID}]发送心跳");
                        message = MessageMaker.MakeClientHeartbeatMessage(this.DongleID, this.DongleGuid, false);
                    }
                    else
                    {
                        Thread.Sleep(100);
                        heartbeatCounter++;
                        continue;
                    }
                }

                // A failed send closes the link and drops the message; the loop then ends because
                // m_connected is 0.
                if (!Send(message.WriteToBytes()))
                {
                    Close();
                }
                else
                {
                    // The counter still holds its idle value here, so heartbeats, and any message
                    // sent after 24 or more idle passes, are logged with Poll, which does not
                    // write to the log file.
                    if (heartbeatCounter < 24)
                    {
                        Log.Info($"[{LinkID}]已发送消息：{message.ToString()}");
                    }
                    else
                    {
                        Log.Poll($"[{LinkID}]已发送消息：{message.ToString()}");
                    }
                }
                heartbeatCounter = 0;
            }

            Log.Info($"[{LinkID}]发送线程退出");
        }

        public virtual void EnqueueMessages(params IMarkMessage[] messages)
        {
            // Messages offered after Close are dropped without notice.
            if (m_connected == 0)
            {
                return;
            }

            if (messages == null || messages.Length == 0)
            {
                return;
            }

            // All messages go in under one lock, so they stay consecutive and in order in the
            // queue.
            lock (this.m_sendQueue)
            {
                foreach (var message in messages)
                {
                    this.m_sendQueue.Enqueue(message);
                }
            }
        }

        public virtual void ForceSendMessage(IMarkMessage message)
        {
            if (m_connected == 0)
            {
                return;
            }

            lock (this.m_sendQueue)
            {
                _syncWaitHandle.Reset();
                this.m_sendQueue.Enqueue(message);
            }
            // Waits outside the lock, which the send thread needs to drain the queue, and returns
            // after at most 200 ms.
            _syncWaitHandle.WaitOne(200);
        }

        public virtual void Close()
        {
            // Both threads and outside callers may call Close; only the call that changes 1 to 0
            // raises Closed.
            if (Interlocked.Exchange(ref m_connected, 0) == 1)
            {
                Closed?.Invoke(this, EventArgs.Empty);
            }
        }

        public virtual void Start()
        {
            // Set back to 1 before the threads start, so a link closed before Start is open again,
            // and one closed after it stays closed.
            m_connected = 1;
            StartReceive();
            StartSend();
        }

        public void ClearSendQueue()
        {
            // Drops pending messages only; a message the send thread has already dequeued is still
            // sent.
            lock (this.m_sendQueue)
            {
                this.m_sendQueue.Clear();
            }
        }
    }
}
