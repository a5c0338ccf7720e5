/*
 * Connects PowerPoint to a marking client chosen by registry settings. Startup hooks slide-show
 * starts, builds and runs the client, and watches the settings key so that a change closes the
 * client and builds a new one. Each show that begins is handed to the current client, and a closed
 * client is run again after a second. The host's event thread, the registry monitor and the
 * reconnect timer all share m_client and m_isShutdown, so both are read and written under
 * m_syncRoot. Once Shutdown sets the flag, no client is installed or run again.
 */
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 插件入口：PowerPoint creates it with its Application, calls Startup when it loads the add-in
    /// and Shutdown when it unloads it.
    /// </summary>
    public class ThisAddIn
    {
        const string ProcessName = "MultipleMark";

        readonly object m_syncRoot = new object();
        IMarkClient m_client;
        RegistryMonitor m_registryMonitor;
        bool m_isShutdown = false;

        public ThisAddIn(Application application)
        {
            Application = application;
            Globals.ThisAddIn = this;
        }

        public Application Application { get; }

        public void Startup()
        {
            Log.InitLog(Application.HWND);
            Application.SlideShowBegin += Application_SlideShowBegin;

            StartClient();

            // 监听配置变化
            var regInfo = new RegInfo(@"SOFTWARE\SOLLEVO\" + ProcessName, RegistryHive.CurrentUser);
            var (success, registryMonitor) = RegistryUtility.StartMonitorRegistry(regInfo.Path, regInfo.Hive);
            if (success)
            {
                m_registryMonitor = registryMonitor;
                m_registryMonitor.RegChanged += RegistryMonitor_RegChanged;
            }
        }

        public void Shutdown()
        {
            lock (m_syncRoot)
            {
                // This is set first, so a StartClient or reconnect already under way sees it and
                // leaves its client unrun.
                m_isShutdown = true;
            }
            m_registryMonitor?.Stop();
            Application.SlideShowBegin -= Application_SlideShowBegin;
            m_client?.Close();
            Log.Info("插件已关闭");
        }

        void Application_SlideShowBegin(SlideShowWindow Wn)
        {
            IMarkClient client;
            lock (m_syncRoot)
            {
                client = m_client;
            }
            // This is null when no client is running, for example after bad settings, and then the
            // show is not reported.
            client?.PowerPoint.CreateSlideShow(Wn, new IntPtr(Wn.HWND));
        }

        void RegistryMonitor_RegChanged(object sender, EventArgs e)
        {
            Log.Info("配置已改变，重新创建远程批注客户端");
            IMarkClient client;
            lock (m_syncRoot)
            {
                client = m_client;
                // The field is cleared before Close, so the old client's Closed handler finds that
                // client is no longer current and does not reconnect it.
                m_client = null;
            }
            client?.Close();
            StartClient();
        }

        /// <summary>
        /// 按注册表配置创建并运行客户端
        /// </summary>
        void StartClient()
        {
            var client = CreateClient();
            if (client == null)
            {
                return;
            }
            // The handlers are attached before the client is published, so no Closed event raised
            // during Run is missed.
            client.Closed += Client_Closed;
            client.MarkClientReady += (s, e) => Log.Info("远程批注客户端已连接");
            client.NotifySlideState += (s, e) => Log.Info($"放映状态：{e.IsShowing}，句柄：{e.Hwnd}，宽高比：{e.Ratio}");
            lock (m_syncRoot)
            {
                // A client built while Shutdown ran is dropped without being run.
                if (m_isShutdown)
                {
                    return;
                }
                m_client = client;
            }
            client.Run();
        }

        IMarkClient CreateClient()
        {
            var arguments = RegistryUtility.GetProcessRegValueStr(ProcessName, "Arguments");
            var isT716 = RegistryUtility.GetProcessRegValueInt(ProcessName, "IsT716") == 1;
            try
            {
                ArgumentsInfo info;
                using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(arguments)))
                {
                    info = (ArgumentsInfo)new DataContractJsonSerializer(typeof(ArgumentsInfo)).ReadObject(stream);
                }
                Log.Info($"配置：{arguments}，IsT716：{isT716}");
                // The value is matched exactly against the enum member names, so only "Usb",
                // "Local" and "RemoteIp" give a client. Anything else, such as "5", is logged and
                // gives null.
                switch (info.ClientType)
                {
                    case nameof(MarkClientType.Usb):
                        return new UsbMarkClient(info.Port, isT716, info.ClientId, AppFolder.TempFolder);
                    case nameof(MarkClientType.Local):
                        return new LocalMarkClient(IPAddress.Parse(info.ServerIp), info.Port, isT716, info.ClientId, AppFolder.TempFolder);
                    case nameof(MarkClientType.RemoteIp):
                        return new RemoteIpMarkClient(IPAddress.Parse(info.ServerIp), info.Port, isT716, info.ClientId, AppFolder.TempFolder);
                    default:
                        Log.Info("未知的客户端类型：" + info.ClientType);
                        return null;
                }
            }
            catch (Exception ex)
            {
                // Truncated JSON, or a server address that IPAddress.Parse rejects, ends here and
                // leaves the add-in with no client until the settings change.
                Log.Error("读取配置失败：" + arguments, ex);
                return null;
            }
        }

        /// <summary>
        /// 连接断开1秒后重新连接，除非插件正在关闭或客户端已被替换. The wait is off the closing
        /// link's thread, so the other links of the client finish closing before new ones take
        /// their place.
        /// </summary>
        void Client_Closed(object sender, EventArgs e)
        {
            var client = (IMarkClient)sender;
            Log.Info($"远程批注客户端已断开，内部错误：{client.IsInternalError}，1秒后重新连接");
            Task.Delay(1000).ContinueWith(task =>
            {
                lock (m_syncRoot)
                {
                    // This check runs under the lock, so a client replaced by a settings change,
                    // or a shutdown during the wait, stops it from being run again.
                    if (m_isShutdown || client != m_client)
                    {
                        return;
                    }
                }
                client.Run();
            });
        }
    }

    /// <summary>
    /// Static access point to the add-in. Each ThisAddIn constructor overwrites it, so it holds the
    /// last one built.
    /// </summary>
    internal static class Globals
    {
        internal static ThisAddIn ThisAddIn { get; set; }
    }
}
