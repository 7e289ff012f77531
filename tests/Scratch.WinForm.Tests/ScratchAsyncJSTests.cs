/*
 * Drives the ScratchAsyncJS bridge the way the page would, inside a running program started by
 * TestProgram.Run. It covers login state, the local page address, and saving a project through the
 * save dialog, which AnswerSaveDialog fills in and clicks like a user. A save is checked in three
 * places: the chosen file, a temporary copy in ScratchProjectTemp, and the folder the dialog
 * starts in next time.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Scratch.WinForm.Tests
{
    public class ScratchAsyncJSTests
    {
        /// <summary>
        /// Page data as the bridge receives it, with values keyed by the string indexes 0 to 4; a
        /// save is expected to write it out as the text ABCDE.
        /// </summary>
        static readonly Dictionary<string, object> Blob = new Dictionary<string, object> { { "0", 65 }, { "1", 66 }, { "2", 67 }, { "3", 68 }, { "4", 69 } };
        static readonly string TempFolder = Path.Combine(Application.StartupPath, "ScratchProjectTemp");

        /// <summary>
        /// 像用户一样回答保存对话框：找到显示 shownName 的文件名框，填入 fileName，点击按钮
        /// </summary>
        static void AnswerSaveDialog(MainForm form, Func<string, bool> shownName, string fileName, string button)
        {
            // The dialog is any visible open form other than the main window.
            Form dialog = TestProgram.WaitFor(() => Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible));
            // The controls belong to the UI thread, so they are read and changed through Invoke.
            dialog.Invoke((Action)(() =>
            {
                // Single fails unless exactly one name box shows the expected name, so this also
                // checks the name the program proposed.
                ComboBox name = dialog.Controls.OfType<ComboBox>().Single(c => shownName(c.Text));
                name.Text = fileName;
                dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
            }));
            // WaitFor needs a non-null value, so the dialog is returned only once it is hidden.
            TestProgram.WaitFor(() => dialog.Visible ? null : dialog);
        }

        static string SavedLoginAccount()
        {
            // OpenExeConfiguration reads the config file itself, unlike the cached
            // ConfigurationManager.AppSettings, so this proves the account was written to disk.
            return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).AppSettings.Settings["LoginAccount"].Value;
        }

        [Fact]
        public void Login_GuidKeptForRun_AccountSavedInConfigAndReadBack()
        {
            TestProgram.Run(form =>
            {
                ScratchAsyncJS page = TestProgram.Page(form);
                page.setLoginUserGuid("g1");
                Assert.Equal("g1", page.getLoginUserGuid());
                // Null clears the value, and both getters then return an empty string; only the
                // account is also checked in the config file.
                page.setLoginUserGuid(null);
                Assert.Equal("", page.getLoginUserGuid());

                page.setLoginAccount("bob");
                Assert.Equal("bob", page.getLoginAccount());
                Assert.Equal("bob", SavedLoginAccount());
                page.setLoginAccount(null);
                Assert.Equal("", page.getLoginAccount());
                Assert.Equal("", SavedLoginAccount());
            });
        }

        [Fact]
        public void GetLocalUrl_IsLocalWebImgHtml()
        {
            // img.html is written into the program's Scratch folder before start, so the page
            // served at getLocalUrl can be compared with it.
            File.WriteAllText(Path.Combine(Application.StartupPath, "Scratch", "img.html"), "<p>img</p>");
            TestProgram.Run(form =>
            {
                var img = TestProgram.Get(TestProgram.Page(form).getLocalUrl());
                Assert.Equal(200, img.Status);
                Assert.Equal("<p>img</p>", Encoding.UTF8.GetString(img.Body));
            });
        }

        [Fact]
        public void ProjectSaveAs_CopiesPageBytesToChosenPath_NextSaveStartsInItsFolder()
        {
            string dest = Path.Combine(TestProgram.NewFolder(), "MyGame.sb3");
            TestProgram.Run(form =>
            {
                ScratchAsyncJS page = TestProgram.Page(form);
                page.projectSaveAs("g1", "MyGame", Blob);
                AnswerSaveDialog(form, name => name == "MyGame", dest, "Save");

                // The file may appear after the dialog closes, so the test polls until it exists.
                Assert.Equal("ABCDE", TestProgram.WaitFor(() => File.Exists(dest) ? File.ReadAllText(dest) : null));
                Assert.Equal("编程作品(*.sb3)|*.sb3|所有文件(*.*)|*.*", form.saveFileDialog.Filter);
                // The temporary copy is named after the guid: g1_ followed by any suffix.
                Assert.Contains(Directory.GetFiles(TempFolder, "g1_*.sb3"), f => File.ReadAllText(f) == "ABCDE");

                page.projectSaveAs("g1", "Second", Blob);
                AnswerSaveDialog(form, name => name == "Second", "", "Cancel");
                // After the first save, the dialog's next start folder is the folder of the chosen
                // file, even though the second save was cancelled.
                Assert.Equal(Path.GetDirectoryName(dest), form.saveFileDialog.InitialDirectory);
            });
        }

        [Fact]
        public void ProjectSaveAs_EmptyGuidAndName_TempAndTimeStamp_CancelCopiesNothing()
        {
            string folder = TestProgram.NewFolder();
            TestProgram.Run(form =>
            {
                TestProgram.Page(form).projectSaveAs("", "", Blob);
                // With an empty name, the dialog must suggest a timestamp name of four digits
                // followed by five two-digit groups, joined by underscores and one space.
                AnswerSaveDialog(form, name => Regex.IsMatch(name, @"^\d{4}_\d{2}_\d{2} \d{2}_\d{2}_\d{2}$"), Path.Combine(folder, "x.sb3"), "Cancel");

                // With an empty guid, the temporary copy is named Temp_ followed by 14 digits.
                Assert.Contains(Directory.GetFiles(TempFolder), f => Regex.IsMatch(Path.GetFileName(f), @"^Temp_\d{14}\.sb3$"));
                // The pause gives a copy that arrives late time to show up before the folder is
                // checked to be empty.
                Thread.Sleep(500);
                Assert.Empty(Directory.GetFiles(folder));
            });
        }
    }
}
