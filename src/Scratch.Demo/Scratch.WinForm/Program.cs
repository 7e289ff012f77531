/*
 * Starts the application. It configures log4net from LogWriterConfig.xml in the startup folder,
 * logs the start, prunes old logs, then checks a remote XML document for a newer release. When one
 * is found, the external updater is launched with the download address, and startup still
 * continues to MainForm. The form is stored in ScratchAsyncJS.ScratchForm before Application.Run
 * so the page's save calls can reach its dialog.
 */
using CefSharp;
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;

namespace Scratch.WinForm
{
    static class Program
    {
        /// <summary>
        /// 检查更新文件的完整路径，可以放在任何可公开访问服务器上
        /// </summary>
        static string CheckUpdateUrl = ConfigurationManager.AppSettings["CheckUpdateUrl"];

        /// <summary>
        /// 需要自动更新的软件名称
        /// </summary>
        static string SoftName = ConfigurationManager.AppSettings["SoftName"];
        /// <summary>
        /// 执行自动更新的软件名称
        /// </summary>
        static string AutoUpdateSoftName = ConfigurationManager.AppSettings["AutoUpdateSoftName"];

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            #region 初始化日志
            // Logging is configured before anything else because every later step reports errors
            // through LogWriter.Default.
            var file = new FileInfo(Application.StartupPath + "\\LogWriterConfig.xml");
            log4net.Config.XmlConfigurator.Configure(file);
            LogWriter.Default.WriteInfo("Scratch started.");
            LogWriter.Default.DeleteLog();
            #endregion

            #region 检查更新
            if (CheckUpdate(out string DownloadUrl))
            {
                StartAutoUpdate(DownloadUrl);
            }
            #endregion


            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            ScratchAsyncJS.ScratchForm = new MainForm();
            Application.Run(ScratchAsyncJS.ScratchForm);


        }

        /// <summary>
        /// 检测更新
        /// </summary>
        /// <returns></returns>
        private static bool CheckUpdate(out string DownloadUrl)
        {
            DownloadUrl = string.Empty;
            //检查有没有更新
            bool IsNeedAutoUpdate = false;
            string Version = string.Empty;
            try
            {

                WebClient webClient = new WebClient();
                // The expected shape is an Update root whose Soft children carry a Name attribute
                // and Version and DownLoadUrl child elements. Any network, XML or version parsing
                // error lands in the catch and means no update.
                Stream s = webClient.OpenRead(CheckUpdateUrl);
                XmlDocument xml = new XmlDocument();
                // With no resolver, external DTDs or entities referenced by the downloaded
                // document are not fetched.
                xml.XmlResolver = null;
                xml.Load(s);
                XmlNode update = xml.SelectSingleNode("Update");
                foreach (XmlNode item in update)
                {
                    // The name match ignores case. If several Soft entries match, the last Version
                    // and DownLoadUrl read win.
                    if (item.Name == "Soft" && item.Attributes["Name"].Value.ToLower() == SoftName.ToLower())
                    {
                        foreach (XmlNode sub in item)
                        {
                            if (sub.Name == "Version")
                            {
                                Version = sub.InnerText;
                            }
                            else if (sub.Name == "DownLoadUrl")
                            {
                                DownloadUrl = sub.InnerText;
                            }
                        }
                    }
                }
                if (string.IsNullOrEmpty(Version))
                {
                    IsNeedAutoUpdate = false;
                    return IsNeedAutoUpdate;
                }
                Version minVersion = new System.Version(Version);

                //获取当前程序集的版本
                System.Version curVersion = Assembly.GetExecutingAssembly().GetName().Version;
                //比较版本
                int i = curVersion.CompareTo(minVersion);
                if (i < 0)
                {
                    IsNeedAutoUpdate = true;
                }
                else
                {
                    IsNeedAutoUpdate = false;
                }

            }
            catch (Exception)
            {
                IsNeedAutoUpdate = false;
            }
            return IsNeedAutoUpdate;
        }
        /// <summary>
        /// 开始更新
        /// </summary>
        /// <param name="DownloadUrl"></param>
        private static void StartAutoUpdate(string DownloadUrl)
        {
            //取商业级别的自动更新程序名
            string AutoUpdateFilePath = $"{Application.StartupPath}\\{AutoUpdateSoftName}.exe";
            if (!File.Exists(AutoUpdateFilePath))
            {
                return;
            }

            // Process names are matched without the .exe extension, which is why
            // AutoUpdateSoftName is used here and not the path.
            Process[] pros = Process.GetProcessesByName(AutoUpdateSoftName);
            if (pros.Length > 0)
            {
                //如果有一个软件正在更新，那就算了
                return;
            }

            //启动自动更新程序，并传入参数
            ProcessStartInfo psi = new ProcessStartInfo();
            psi.FileName = AutoUpdateFilePath;
            psi.Arguments = DownloadUrl;//传入的参数就是下载地址
            Process.Start(psi);
        }


    }
}
