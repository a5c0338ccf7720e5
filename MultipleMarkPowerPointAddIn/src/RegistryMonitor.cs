using Microsoft.Win32;
using System;
using System.Linq;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 监听注册表键值变化. It keeps the key's name, since the caller disposes the key, and reads
    /// the values again every short while (the Windows call for change notices isn't there under
    /// Mono), raising RegChanged when they differ from the last read.
    /// </summary>
    class RegistryMonitor
    {
        const int Interval = 500;

        readonly string m_keyName;
        string m_values;
        volatile bool m_running;

        public event EventHandler RegChanged;

        public RegistryMonitor(RegistryKey registryKey)
        {
            m_keyName = registryKey.Name;
            m_values = ReadValues();
        }

        public void Start()
        {
            m_running = true;
            new Thread(() =>
            {
                while (m_running)
                {
                    Thread.Sleep(Interval);
                    var values = ReadValues();
                    if (m_running && values != m_values)
                    {
                        m_values = values;
                        RegChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            })
            { IsBackground = true }.Start();
        }

        public void Stop()
        {
            m_running = false;
        }

        private string ReadValues()
        {
            int index = m_keyName.IndexOf('\\');
            var baseKey = m_keyName.Substring(0, index) == Registry.LocalMachine.Name ? Registry.LocalMachine : Registry.CurrentUser;
            using (var key = baseKey.OpenSubKey(m_keyName.Substring(index + 1)))
            {
                return key == null ? null : string.Join("\n", key.GetValueNames().Select(name => name + "=" + key.GetValue(name)));
            }
        }
    }
}
