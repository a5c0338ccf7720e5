/*
 * Reads values and subkey lists from the Windows registry. A missing key, a missing value, a wrong
 * type or any other exception becomes the caller's default, and the exception text is logged. An
 * empty path or name argument throws instead. Per-program values live under SOFTWARE\SOLLEVO in
 * the current user's 32-bit view, and installed products are found by subkey name under the
 * machine's 32-bit Uninstall key. StartMonitorRegistry opens a key, starts a RegistryMonitor on
 * it, and reports success as a tuple.
 */
using Microsoft.Win32;
using System;
using System.Linq;

namespace MultipleMarkPowerPointAddIn
{
    class RegistryUtility
    {
        public static T Read<T>(RegistryHive registryHive, RegistryView registryView, string regPath, string regKey, T defaultValue)
        {
            if (string.IsNullOrEmpty(regPath))
            {
                throw new ArgumentException(nameof(regPath));
            }

            if (string.IsNullOrEmpty(regKey))
            {
                throw new ArgumentException(nameof(regKey));
            }

            try
            {
                // OpenBaseKey with an explicit view picks the 32-bit or 64-bit registry whatever
                // the process's bitness.
                using (RegistryKey regBase = RegistryKey.OpenBaseKey(registryHive, registryView))//通过RegistryHive 更安全
                {
                    using (RegistryKey key = regBase.OpenSubKey(regPath))
                    {
                        if (key == null || key.GetValue(regKey) == null)
                        {
                            return defaultValue;
                        }

                        // The stored object is cast as it is: REG_DWORD comes back as int and
                        // REG_SZ as string. So Read<int> on a string value throws
                        // InvalidCastException, which the catch turns into defaultValue.
                        return (T)key.GetValue(regKey);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info(ex.Message);
                return defaultValue;
            }

        }

        /// <summary>
        /// 读取系统相关注册表Key, T716内部调用, 默认CurrentUser 32位视图
        /// </summary>
        /// <param name="regPath"></param>
        /// <param name="regKey"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static T Read<T>(string regPath, string regKey, T defaultValue)
        {
            if (string.IsNullOrEmpty(regPath))
            {
                throw new ArgumentException(nameof(regPath));
            }

            if (string.IsNullOrEmpty(regKey))
            {
                throw new ArgumentException(nameof(regKey));
            }

            // Repeats the argument checks, then reads from HKEY_CURRENT_USER in the 32-bit view.
            return Read<T>(RegistryHive.CurrentUser, RegistryView.Registry32, regPath, regKey, defaultValue);
        }

        /// <summary>
        /// 获取程序相关的Int注册表Key值
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="regKey"></param>
        /// <returns></returns>
        public static int GetProcessRegValueInt(string processName, string regKey)
        {
            if (string.IsNullOrEmpty(processName))
            {
                throw new ArgumentException(nameof(processName));
            }

            // A missing value reads as 0, so a stored 0 cannot be told apart from an absent value.
            return Read<int>(GetFormatProcessPath(processName), regKey, 0);
        }

        /// <summary>
        /// 获取程序相关的String注册表Key值
        /// </summary>
        /// <param name="processName"></param>
        /// <param name="regKey"></param>
        /// <returns></returns>
        public static string GetProcessRegValueStr(string processName, string regKey)
        {
            if (string.IsNullOrEmpty(processName))
            {
                throw new ArgumentException(nameof(processName));
            }

            // A missing value reads as an empty string.
            return Read<string>(GetFormatProcessPath(processName), regKey, string.Empty);
        }

        private static string GetFormatProcessPath(string processName)
        {
            // For example, processName Foo gives SOFTWARE\SOLLEVO\Foo.
            return @"SOFTWARE\SOLLEVO\" + processName;
        }

        /// <summary>
        /// 获取子键集合
        /// </summary>
        /// <param name="registryHive"></param>
        /// <param name="registryView"></param>
        /// <param name="regPath"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        private static string[] GetSubKeyNames(RegistryHive registryHive, RegistryView registryView, string regPath, string[] defaultValue)
        {
            if (string.IsNullOrEmpty(regPath))
            {
                throw new ArgumentException(nameof(regPath));
            }

            try
            {
                using (RegistryKey regBase = RegistryKey.OpenBaseKey(registryHive, registryView))//通过RegistryHive 更安全
                {
                    using (RegistryKey key = regBase.OpenSubKey(regPath))
                    {
                        if (key == null)
                        {
                            // A missing key yields defaultValue, which CheckAppExistsByProductCode
                            // passes as null.
                            return defaultValue;
                        }

                        return key.GetSubKeyNames();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info(ex.Message);
                return defaultValue;
            }
        }


        /// <summary>
        /// T716相关操作
        /// </summary>
        /// <param name="productCode">一般为UUID</param>
        /// <param name="isStandardCode"></param>
        /// <returns></returns>
        public static bool CheckAppExistsByProductCode(string productCode, bool isStandardCode = true)
        {
            if (string.IsNullOrEmpty(productCode))
            {
                throw new ArgumentException(nameof(productCode));
            }

            // Because of the 32-bit view, on 64-bit Windows only products listed under the
            // WOW6432Node Uninstall key are found.
            var codes = GetSubKeyNames(RegistryHive.LocalMachine, RegistryView.Registry32, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\", null);
            string key = productCode;

            if (isStandardCode)
            {
                // A standard code gets braces, e.g. ABC becomes {ABC}, the form Windows Installer
                // uses for product-code subkey names.
                key = "{" + productCode + "}";
            }

            // codes 应为注册表 HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall中的文件夹名
            if (codes == null)
            {
                return false;
            }

            // Contains uses ordinal, case-sensitive string equality, so the code must match the
            // letter case of the subkey name exactly.
            return codes.Contains(key);
        }


        public static (bool, RegistryMonitor) StartMonitorRegistry(string registryPath, RegistryHive registryHive = RegistryHive.LocalMachine)
        {
            try
            {
                // A CurrentUser path is created if missing and opened writable. Any other hive
                // value reads from LocalMachine, opened read-only, and a missing key there returns
                // (false, null).
                using (var regKey = registryHive == RegistryHive.CurrentUser ?
                                    Registry.CurrentUser.CreateSubKey(registryPath) :
                                    Registry.LocalMachine.OpenSubKey(registryPath))
                {
                    if (regKey == null)
                    {
                        return (false, null);
                    }

                    var registryMonitor = new RegistryMonitor(regKey);

                    registryMonitor.Start();

                    // The key's ToString gives its full name, starting with the hive name such as
                    // HKEY_LOCAL_MACHINE.
                    Log.Info($"监听{regKey}成功");

                    return (true, registryMonitor);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including denied access, is logged and reported as (false, null).
                Log.Error("监控注册表失败：" + ex.Message, ex);
                return (false, null);
            }

        }
    }

}
