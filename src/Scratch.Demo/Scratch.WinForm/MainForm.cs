/*
 * Hosts the Scratch editor page in a Chromium control that fills the form. The constructor starts
 * a local HTTP resource server first, because InitializeChromium passes that server's address to
 * the ScratchAsyncJS object the page calls as scratchAsyncJS. Closing the form stops the server,
 * disposes the browser and shuts CEF down. The public saveFileDialog is set up on Load and shown
 * later by ScratchAsyncJS when the page saves a project.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;

namespace Scratch.WinForm
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stays null when Chromium setup fails; the closing handler checks this to skip Dispose
        /// and Cef.Shutdown.
        /// </summary>
        public ChromiumWebBrowser chromeBrowser;
        /// <summary>
        /// 保存项目对话框
        /// </summary>
        public SaveFileDialog saveFileDialog = new SaveFileDialog();
        /// <summary>
        /// 显示开发人员工具，只在调试模式下有效
        /// </summary>
        string ShowDevTools = ConfigurationManager.AppSettings["ShowDevTools"];
        ScratchLocalWeb localWeb;
        public MainForm()
        {
            try
            {
                InitializeComponent();
                this.Text = "示例区趣味编程平台" + "  版本号：" + GetVersion();
                // Resources are served from the Scratch folder under the startup path. The
                // trailing backslash is needed because ScratchLocalWeb appends sub-folders and
                // file names directly.
                localWeb = new ScratchLocalWeb(string.Format("{0}\\Scratch\\", Application.StartupPath));
                localWeb.StartListen();
            }
            catch (Exception ex)
            {
                LogWriter.Default.WriteError("MainForm.InitializeComponent", ex);
            }

            try
            {
                InitializeChromium();
            }
            catch (FileNotFoundException ex)
            {
                // A FileNotFoundException here means a dependency of the Chromium control could
                // not be loaded. The user is sent to the configured RedistributableUrl and the
                // application exits.
                Hide();
                chromeBrowser = null;
                MessageBox.Show("请先下载安装Visual C++ Redistributable Packages for Visual Studio 2013", "提示", MessageBoxButtons.OK);
                string url = ConfigurationManager.AppSettings["RedistributableUrl"];
                System.Diagnostics.Process.Start(url);
                LogWriter.Default.WriteError("MainForm.InitializeChromium", ex);
                Application.Exit();
            }
            catch (Exception ex)
            {
                LogWriter.Default.WriteError("MainForm.InitializeChromium", ex);
            }
        }

        /// <summary>
        /// 初始化Chromium控件
        /// </summary>
        public void InitializeChromium()
        {

            try
            {
                CefSettings settings = new CefSettings();
                settings.Locale = "zh-CN";
                // Legacy binding is switched on before initialization so that RegisterJsObject
                // below can expose scratchAsyncJS to the page.
                CefSharpSettings.LegacyJavascriptBindingEnabled = true;
                Cef.Initialize(settings, performDependencyCheck: true, browserProcessHandler: null);

                chromeBrowser = new ChromiumWebBrowser(string.Format("{0}\\Scratch\\index.html", Application.StartupPath));
                Controls.Add(chromeBrowser);
                chromeBrowser.Dock = DockStyle.Fill;
                //注册外部JS交互轮函数
                chromeBrowser.RegisterJsObject("scratchAsyncJS", new ScratchAsyncJS(localWeb.WebSiteUrl + "img.html"), BindingOptions.DefaultBinder);
            }
            catch (Exception ex)
            {
                LogWriter.Default.WriteError("InitializeChromium", ex);
            }
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit raises FormClosing again, so unsubscribing first keeps this cleanup
            // from running twice.
            this.FormClosing -= MainForm_FormClosing;
            this.Hide();
            localWeb.StopListen();
            // The browser is disposed before Cef.Shutdown. chromeBrowser is only assigned after
            // Cef.Initialize succeeded, so null also means there is nothing to shut down.
            if (chromeBrowser != null)
            {
                chromeBrowser.Dispose();
                Cef.Shutdown();
            }
            Application.Exit();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {

            //设置对话框的起始目录为桌面
            saveFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            //设置对话框是否记忆之前打开的目录
            saveFileDialog.RestoreDirectory = true;
            //设置对话框的文件类型
            saveFileDialog.Filter = "编程作品(*.sb3)|*.sb3|所有文件(*.*)|*.*";
            // Only the exact string "true" enables this. The five-second delay gives the browser
            // time to be created before its developer tools are opened.
            if (ShowDevTools == "true")
            {
                //打开调试窗口
                Task.Run(() =>
                {
                    System.Threading.Thread.Sleep(5000);
                    this.chromeBrowser.ShowDevTools();
                });
            }
         }

        /// <summary>
        /// 获取程序集版本号
        /// </summary>
        /// <returns></returns>
        public string GetVersion()
        {
            string _version = System.Reflection.Assembly.GetExecutingAssembly().FullName;//获得版本号
            int index = _version.IndexOf("Version");
            if (index > 0)
            {
                string _vernum = _version.Substring(index + 8);
                int index2 = _vernum.IndexOf(",");
                if (index2 > 0)
                {
                    string[] vers = _vernum.Substring(0, index2).Split('.');
                    if (vers.Length < 3)
                    {
                        return string.Empty;
                    }
                    else
                        return string.Format("{0}.{1}.{2}", vers[0], vers[1], vers[2]);
                }
            }
            return string.Empty;
        }
    }
}
