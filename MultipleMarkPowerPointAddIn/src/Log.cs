/*
 * Collects log lines from any thread into one in-memory buffer and writes them to a daily file
 * from a single background thread, so callers do not wait on the file. Info and Error format a
 * line with the time, assembly version and thread ID, then buffer it. Poll formats its line but
 * does not buffer it, so its messages are not written. The writer thread takes the whole buffer at
 * once, appends it to the file, and sleeps one second when there is nothing to write.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    internal class Log
    {
        private static readonly Log Instance = new Log();

        private readonly Thread m_thread;
        private readonly StringBuilder m_buffer = new StringBuilder();

        private readonly string m_version = Assembly.GetExecutingAssembly().GetName().Version.ToString();

        /// <summary>
        /// Part of the file name; until InitLog sets it, lines go to a file ending in _0.
        /// </summary>
        private int m_logHwnd;

        private int m_active = 1;

        private Log()
        {
            m_thread = new Thread(ThreadAction)
            {
                IsBackground = true
            };

            m_thread.Start();
        }

        private void ThreadAction()
        {
            while (m_active == 1)
            {
                string message = GetLog();
                if (!string.IsNullOrEmpty(message))
                {
                    WriteLog(message);
                }
                else
                {
                    Thread.Sleep(1 * 1000);
                }
            }
        }

        private void WriteLog(string message)
        {
            if (string.IsNullOrEmpty(message))
                return;

            // The date is taken when the batch is written, not when its lines were logged; its
            // yyyy-MM-dd prefix is what AppFolder's weekly cleanup parses. A failed write loses
            // that batch.
            string filePath = Path.Combine(AppFolder.LogFolder, string.Format("{0}_{1}.log", DateTime.Today.ToString("yyyy-MM-dd"), m_logHwnd));
            try
            {
                using (var sw = new StreamWriter(filePath, true))
                    sw.Write(message);
            }
            catch (Exception)
            {
                return;
            }
        }

        private bool AddLog(string log)
        {
            if (m_active == 1)
            {
                lock (m_buffer)
                    m_buffer.AppendLine(log.TrimEnd(Environment.NewLine.ToCharArray()));

                return true;
            }
            else
            {
                return false;
            }
        }

        private string GetLog()
        {
            string str = null;

            lock (m_buffer)
            {
                if (m_buffer.Length > 0)
                {
                    // Taking and clearing the text under one lock means lines logged during a file
                    // write go into the next batch.
                    str = m_buffer.ToString();
                    m_buffer.Length = 0;
                }

            }

            return str;
        }

        private bool Output(Exception ex, string message, bool logToFile)
        {
            if (ex == null && string.IsNullOrEmpty(message))
                return false;

            var timeText = DateTime.Now.ToString("HH:mm:ss.fff");
            var threadId = Thread.CurrentThread.ManagedThreadId;
            // For example, thread 7 prints as [07]. A null message or exception formats as empty
            // text, and an exception appears through its ToString after the message.
            var logMsg = string.Format("{0} [{1}][{2:00}]: {3}{4}", timeText, m_version, threadId, message, ex);

            if (!logToFile)
                return true;

            return AddLog(logMsg);
        }

        public static void InitLog(int logHwnd)
        {
            Instance.m_logHwnd = logHwnd;
        }

        public static void Info(string message)
        {
            Instance.Output(null, message, true);
        }

        public static void Error(Exception ex)
        {
            Instance.Output(ex, null, true);
        }

        public static void Error(string message, Exception ex)
        {
            Instance.Output(ex, message, true);
        }

        public static void Poll(string message)
        {
            Instance.Output(null, message, false);
        }
    }
}
