/*
 * Runs the whole program and checks what start and close leave behind. On start it checks the
 * window title built from the assembly version, the icon, the browser address, the local site, the
 * startup log entry and the removal of old logs. On close it checks that the window is hidden, the
 * site port is released, the browser is disposed and Chromium is shut down.
 */
using System;
using System.IO;
using System.Windows.Forms;
using CefSharp;
using Xunit;

namespace Scratch.WinForm.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_OpensVersionedWindowWithBrowserBridgeAndLocalWeb()
        {
            // A log dated 31 days back is planted before start; start must delete it but keep
            // today's file.
            string oldLog = Path.Combine(LogWriterTests.LogFolder, DateTime.Now.AddDays(-31).ToString("yyyy-MM-dd") + ".log");
            Directory.CreateDirectory(LogWriterTests.LogFolder);
            File.WriteAllText(oldLog, "old");

            TestProgram.Run(form =>
            {
                Version version = typeof(MainForm).Assembly.GetName().Version;
                Assert.Equal($"示例区趣味编程平台  版本号：{version.Major}.{version.Minor}.{version.Build}", form.Text);
                Assert.NotNull(form.Icon);
                // The browser stub shows its address as its text, so this checks the page the
                // window opens.
                Assert.Equal(Application.StartupPath + "\\Scratch\\index.html", form.chromeBrowser.Text);
                string localUrl = TestProgram.Page(form).getLocalUrl();
                // getLocalUrl points at img.html, and swapping the name asks the same site for
                // index.html.
                var index = TestProgram.Get(localUrl.Replace("img.html", "index.html"));
                Assert.Equal(200, index.Status);
                Assert.Equal("text/html", index.ContentType);
            });
            // 当天的日志保留，31 天前的删除
            Assert.Contains("INFO  Logger - Scratch started.", LogWriterTests.ReadToday());
            Assert.False(File.Exists(oldLog));
        }

        [Fact]
        public void Close_DoesClosingWorkOnceAndEndsMessageLoop()
        {
            MainForm closed = null;
            int port = 0;
            TestProgram.Run(form =>
            {
                closed = form;
                port = new Uri(TestProgram.Page(form).getLocalUrl()).Port;
            });
            Assert.False(closed.Visible);
            // 本地网站已停止并释放端口
            Assert.Equal(port, new ScratchLocalWeb(TestProgram.NewFolder() + "\\").Port);
            Assert.True(closed.chromeBrowser.IsDisposed);
            Assert.False(Cef.IsInitialized);
        }
    }
}
