/*
 * Works out the add-in's folders under the roaming application-data folder and the process base
 * directory. Each folder is created on first read, because every folder property passes its path
 * through EnsureDirectoryExist. The static constructor fixes all paths once, with a new temp
 * folder for each process. It then hands cleanup to a thread-pool thread, which deletes log files
 * more than a week old and temp folders whose process is no longer running. Every cleanup step
 * swallows its exceptions, so a cleanup failure does not reach the add-in, and a deletion that
 * fails is simply tried again on a later start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace MultipleMarkPowerPointAddIn
{
    /// <summary>
    /// 产品默认数据文件夹处理
    /// </summary>
    internal static class AppFolder
    {

        #region Folders

        private static string m_logFolder;

        private static string m_tempFolder;

        private static string m_dataFolder;

        private static string m_productFolder;

        private static string m_configFolder;

        #endregion

        /// <summary>
        /// 初始化
        /// </summary>
        static AppFolder()
        {
            StartupFolder = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
            m_productFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MultipleMark");
            // Order matters here: each path below is built through the getter of the one before
            // it, and that getter also creates the folder, so ProductFolder and DataFolder exist
            // on disk once the constructor has run.
            m_dataFolder = Path.Combine(ProductFolder, "MarkClient");
            m_logFolder = Path.Combine(DataFolder, "Log");
            // One folder per process start, named by the start time down to the tenth of a
            // microsecond and by the process ID, so two add-in instances do not share a temp
            // folder. ClearTempFolder deletes every sibling of it whose process is not running.
            m_tempFolder = Path.Combine(DataFolder, string.Format(@"Temp\{0:yy.MM.dd,HH-mm-ss,fffffff}_{1}", DateTime.Now, Process.GetCurrentProcess().Id));
            m_configFolder = Path.Combine(DataFolder, "Config");

            //执行一些清理工作
            ThreadPool.QueueUserWorkItem(delegate
            {
                // Runs on a pool thread so the type initializer returns at once; reading LogFolder
                // and TempFolder inside these methods also creates those two folders.
                ClearLogFolder();
                ClearTempFolder();
            });
        }

        /// <summary>
        /// 获取文件临时文件夹，每次进程启动是一个新的文件夹
        /// </summary>
        public static string TempFolder => EnsureDirectoryExist(m_tempFolder);

        /// <summary>
        /// 获取日志文件夹
        /// </summary>
        public static string LogFolder => EnsureDirectoryExist(m_logFolder);

        /// <summary>
        /// 获取产品的后台数据文件夹，是所有工具程序的父文件夹
        /// </summary>
        public static string ProductFolder => EnsureDirectoryExist(m_productFolder);

        /// <summary>
        /// 获取当前产品的相关文件夹
        /// </summary>
        public static string DataFolder => EnsureDirectoryExist(m_dataFolder);

        /// <summary>
        /// 获取当前进程启动目录
        /// </summary>
        public static string StartupFolder { get; }

        /// <summary>
        /// Like the other folder properties, this creates DataFolder\Config when it is missing and
        /// returns the path even if creation failed with an IOException.
        /// </summary>
        public static string ConfigFolder => EnsureDirectoryExist(m_configFolder);

        #region Private Methods

        /// <summary>
        /// 清空日志文件夹
        /// </summary>
        private static void ClearLogFolder()
        {
            try
            {
                string[] logFiles = Directory.GetFiles(LogFolder, "*.log", SearchOption.TopDirectoryOnly);
                foreach (string file in logFiles)
                {
                    DateTime dtFromFileName;
                    // Only the first ten characters of each name are parsed, which for names Log
                    // writes is the yyyy-MM-dd part before the underscore. A name shorter than ten
                    // characters makes Substring throw, and the outer catch then ends the whole
                    // pass.
                    if (DateTime.TryParse(Path.GetFileNameWithoutExtension(file).Substring(0, 10), out dtFromFileName))
                    {
                        //清除一个周旧的日志文件
                        if (dtFromFileName.AddDays(7) < DateTime.Today)
                        {
                            // A file dated D is deleted when D plus 7 days is earlier than today,
                            // which means it is at least eight days old; a file exactly seven days
                            // old is kept until the next day.
                            try
                            {
                                File.Delete(file);
                            }
                            catch
                            {
                                //ignore
                            }
                        }
                    }
                }
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// 清空临时文件夹
        /// </summary>
        private static void ClearTempFolder()
        {
            try
            {
                // Reading TempFolder creates this process's folder first, so it exists and can be
                // left out by a full-path comparison that ignores case, as Windows paths do; its
                // parent is DataFolder\Temp.
                string currentTempfolder = Path.GetFullPath(TempFolder);
                string parentFolder = Directory.GetParent(currentTempfolder).FullName;
                IEnumerable<string> foldersToDelete = Directory.GetDirectories(parentFolder)
                    .Where(x => !(Path.GetFullPath(x).Equals(currentTempfolder, StringComparison.InvariantCultureIgnoreCase)) && !IsProcessRunning(x));//所有非当前、且其进程已退出的临时文件夹均要删除
                // ToArray runs the filter, including every process check, before any folder is
                // removed.
                foreach (string folder in foldersToDelete.ToArray())
                {
                    ClearDirectory(folder);
                }
                //删除一些可能存在的临时文件
                string[] files = Directory.GetFiles(parentFolder);
                // Loose files directly in the Temp folder are removed too; one that cannot be
                // deleted throws to the outer catch and leaves the remaining files for a later
                // start.
                foreach (string file in files)
                {
                    File.SetAttributes(file, FileAttributes.Normal);
                    File.Delete(file);
                }
            }
            catch
            {
                //ignore
            }
        }

        /// <summary>
        /// 清空指定文件夹 
        /// </summary>
        /// <param name="directory"></param>
        private static void ClearDirectory(string directory)
        {
            //分文件夹和文件，两次方式
            Stack<string> stack = new Stack<string>();
            // Walks the tree with an explicit stack instead of recursion, emptying each folder of
            // files before pushing its subfolders; a folder that cannot be listed counts as empty.
            stack.Push(directory);
            while (stack.Any())//有子文件夹
            {
                string currentFolder = stack.Pop();
                //先删除文件，因为一个文件夹的属性，可能受里面文件的影响
                foreach (string file in TryGetFiles(currentFolder))
                {
                    try
                    {
                        // Clearing the attributes first lets File.Delete remove read-only files,
                        // which it otherwise refuses.
                        File.SetAttributes(file, FileAttributes.Normal);
                        File.Delete(file);
                    }
                    catch
                    {
                        //ignore
                    }
                }

                //再获取子文件夹
                foreach (string subfolder in TryGetSubdirectories(currentFolder))
                {
                    stack.Push(subfolder);//记录其子文件夹给stack，等待下次删除
                }
            }
            //全部文件删除完毕后，直接删除该文件夹
            try
            {
                // A failure here, such as a file still held open, is ignored and the folder stays
                // until a later start tries again.
                Directory.Delete(directory, true);//可能会存在权限问题，所以还是全部清空文件夹内容的方式较为理想
            }
            catch { }
        }

        /// <summary>
        /// 临时文件夹名以进程ID结尾，该进程仍在运行则文件夹仍在使用
        /// </summary>
        private static bool IsProcessRunning(string folder)
        {
            int processId;
            // Takes the text after the last underscore, e.g. 4120 from a name ending in _4120. A
            // name without a number there counts as not running, so its folder is deleted; any
            // running process with that ID, even an unrelated one, keeps the folder.
            if (!int.TryParse(folder.Substring(folder.LastIndexOf('_') + 1), out processId))
            {
                return false;
            }
            try
            {
                // GetProcessById throws ArgumentException when no process has that ID.
                Process.GetProcessById(processId);
                return true;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// 确保文件夹存在
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        private static string EnsureDirectoryExist(string directory)
        {
            // Only IOException is swallowed, which covers a concurrent creation of the same
            // folder; other failures such as denied access reach the property's caller. The path
            // is returned whether or not the folder now exists.
            if (Directory.Exists(directory))
            {
                return directory;
            }
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (IOException)
            {
                //IOException 多次创建相同文件夹时报错，这里直接忽略
            }

            return directory;
        }

        /// <summary>
        /// 尝试获取文件夹里的文件集合，如果出错则返回空集合
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        private static IEnumerable<string> TryGetFiles(string directory)
        {
            try
            {
                return Directory.GetFiles(directory);
            }
            catch (Exception)
            {
                return new string[0];//返回空集合
            }
        }

        /// <summary>
        /// 尝试获取文件夹里的子文件夹集合
        /// </summary>
        /// <param name="directory"></param>
        /// <returns></returns>
        private static IEnumerable<string> TryGetSubdirectories(string directory)
        {
            try
            {
                return Directory.GetDirectories(directory);
            }
            catch (Exception)
            {
                return new string[0];
            }
        }

        #endregion


    }
}
