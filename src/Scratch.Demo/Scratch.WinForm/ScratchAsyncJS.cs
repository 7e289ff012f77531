/*
 * Bridge object registered in the browser as scratchAsyncJS; the editor page calls its public
 * methods. Its state is static, so every instance shares the login values, last save folder, local
 * URL and ScratchForm, which Program sets before the form runs. Saving a project writes the bytes
 * to a temporary .sb3 file on a task while a separate STA thread marshals the save dialog onto the
 * UI thread. After the user confirms, the temporary file is copied to the chosen path once the
 * write task has finished.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Scratch.WinForm
{
    /// <summary>
    /// 异步函数
    /// </summary>
    public class ScratchAsyncJS
    {
        /// <summary>
        /// 用户唯一识别码
        /// </summary>
       static string LoginUserGuid = string.Empty;

        /// <summary>
        /// 用户账号
        /// </summary>
        static string LoginAccount = ConfigurationManager.AppSettings["LoginAccount"];

        /// <summary>
        /// 最后一次成功保存路径
        /// </summary>
        static string LastSaveDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);

        /// <summary>
        /// Holds the outcome of the most recent save dialog.
        /// </summary>
        private static System.Windows.Forms.DialogResult result = DialogResult.None;
        /// <summary>
        /// 主窗体指针，该静态变量无法窗体对象，需要在窗体初始化时赋值
        /// </summary>
        public static MainForm ScratchForm;
        /// <summary>
        /// 本地Web地址
        /// </summary>
        static string LocalUrl = string.Empty;

        /// <summary>
        /// Signature used to re-invoke SaveDialogShow on the UI thread through Control.Invoke.
        /// </summary>
        private delegate void SaveDialogShowCallBack(string sourceFileName);

        /// <summary>
        /// 获取用户唯一识别码
        /// </summary>
        /// <returns></returns>
        public string getLoginUserGuid()
        {
            return LoginUserGuid;
        }

        public void setLoginUserGuid(string data)
        {
            LoginUserGuid = data ?? "";
        }

        /// <summary>
        /// 获取用户名
        /// </summary>
        /// <returns></returns>
        public string getLoginAccount()
        {
            return LoginAccount;
        }
        public void setLoginAccount(string data)
        {
            LoginAccount = data ?? "";
            // A null value is stored as empty and also written to the exe configuration, so the
            // account survives a restart through the LoginAccount initializer.
            SetAppSetting("LoginAccount", LoginAccount);
        }

        /// <summary>
        /// 将项目另存到本地目录
        /// </summary>
        /// <param name="ProjectGuid">项目GUID</param>
        /// <param name="ProjectName">项目名称</param>
        /// <param name="blob">项目资源</param>
        public void projectSaveAs(string ProjectGuid, string ProjectName, Dictionary<string, object> blob)
        {
            string dir = Application.StartupPath + "\\ScratchProjectTemp\\";
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            ProjectGuid = string.IsNullOrEmpty(ProjectGuid) ? "Temp" : ProjectGuid;
            // Temporary files go into ScratchProjectTemp under the startup path and are named
            // GUID_yyyyMMddHHmmss.sb3, with "Temp" for a missing GUID. A missing name defaults to
            // the current time and becomes the dialog's suggested file name.
            ProjectName = string.IsNullOrEmpty(ProjectName) ? DateTime.Now.ToString("yyyy_MM_dd HH_mm_ss") : ProjectName;

            string sourceFileName = dir + ProjectGuid + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".sb3";

            // Writes one byte per dictionary entry, in enumeration order. A value outside 0–255
            // makes Convert.ToByte throw, which faults this task and so also the later Wait before
            // copying.
            saveTempFileTask = Task.Run(() =>
            {
                using (FileStream fs = new FileStream(sourceFileName, FileMode.Create))
                {
                    foreach (var item in blob)
                    {
                        fs.WriteByte(Convert.ToByte(item.Value));
                    }
                }
            });

            string[] files = new string[] { sourceFileName, ProjectName };

            //新线程ShowDialog，避免阻塞UI线程
            Thread th = new Thread(SaveDialog);
            // The dialog thread is set to STA for the Windows dialog. As a background thread, it
            // does not keep the process alive.
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start(files);

        }

        /// <summary>
        /// 保存作品的选择路径
        /// </summary>
        /// <param name="files"></param>
        private void SaveDialog(object files)
        {

            string[] _files = files as string[];

            string sourceFileName = _files[0];
            string FileName = _files[1];
            ScratchForm.saveFileDialog.FileName = FileName;
            ScratchForm.saveFileDialog.InitialDirectory = LastSaveDirectory;
            SaveDialogShow(sourceFileName);

        }
        /// <summary>
        /// 保存作品的选择路径
        /// </summary>
        /// <param name="sourceFileName"></param>
        private void SaveDialogShow(string sourceFileName)
        {

            // Called from the STA thread, so Invoke runs this method again synchronously on the UI
            // thread and the dialog is shown modal to the main form.
            if (ScratchForm.InvokeRequired)
            {
                SaveDialogShowCallBack call = new SaveDialogShowCallBack(SaveDialogShow);
                ScratchForm.Invoke(call, sourceFileName);
            }
            else
            {
                result = ScratchForm.saveFileDialog.ShowDialog(ScratchForm);
                // On cancel the temporary file is left in ScratchProjectTemp. On OK the folder is
                // remembered for the next save.
                if (result == System.Windows.Forms.DialogResult.OK)
                {
                    //开新线程避免阻塞当前线程
                    string destFileName = ScratchForm.saveFileDialog.FileName;
                    LastSaveDirectory = Path.GetDirectoryName(destFileName);
                    Task.Run(() =>
                    {
                        // The copy waits until the temporary file is fully written; passing true
                        // overwrites an existing destination.
                        saveTempFileTask.Wait();
                        File.Copy(sourceFileName, destFileName, true);
                    });
                }
            }
        }


        /// <summary>
        /// 保存应用程序配置
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        private void SetAppSetting(string key, string value)
        {
            System.Configuration.Configuration config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            if (config.AppSettings.Settings[key] != null)
            {
                config.AppSettings.Settings[key].Value = value;
            }
            else
            {
                AppSettingsSection appSection = (AppSettingsSection)config.GetSection("appSettings");
                appSection.Settings.Add(key, value);
            }
            // Modified mode writes only changed settings. RefreshSection makes
            // ConfigurationManager.AppSettings reread the saved value instead of a cached one.
            config.Save(ConfigurationSaveMode.Modified);
            ConfigurationManager.RefreshSection("appSettings");
        }

        Task saveTempFileTask;

        /// <summary>
        /// 本地WEB调用地址
        /// </summary>
        /// <param name="localurl"></param>
        public ScratchAsyncJS(string localurl)
        {
            // Static, so each new instance replaces the URL that getLocalUrl returns to the page.
            LocalUrl = localurl;
        }

        /// <summary>
        /// 获取本地WEB调用地址
        /// </summary>
        /// <returns></returns>
        public string getLocalUrl()
        {
            return LocalUrl;
        }
    }
}
