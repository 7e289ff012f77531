/*
 * Runs the real program for the tests and supplies helpers. Run starts the assembly's entry point
 * on an STA thread, finds the window through the static ScratchAsyncJS.ScratchForm, hands it to
 * the test and closes it. Page returns the bridge object registered with the browser stub, WaitFor
 * polls, and Get returns any HTTP reply, errors included. AssetServerFixture starts the asset
 * server stub as a separate process on the port of CheckUpdateUrl. Parallel test runs are turned
 * off for the whole assembly, since runs share that static, the config file, the log files and the
 * ports.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Scratch.WinForm.Tests
{
    /// <summary>
    /// 像用户一样运行程序：Program.Main 在 STA 线程上启动，测试扮演页面
    /// </summary>
    static class TestProgram
    {
        public static readonly Type Program = typeof(MainForm).Assembly.GetType("Scratch.WinForm.Program");

        /// <summary>
        /// 运行 Program.Main，窗口打开后执行 whileOpen，然后关闭窗口并等待 Main 返回
        /// </summary>
        public static void Run(Action<MainForm> whileOpen)
        {
            // Cleared first so the wait below can't pick up the window of an earlier run.
            ScratchAsyncJS.ScratchForm = null;
            Thread main = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null));
            // Windows Forms dialogs and controls need a single-threaded apartment.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            // The handle must exist before Invoke can be used on the form.
            MainForm form = WaitFor(() => ScratchAsyncJS.ScratchForm != null && ScratchAsyncJS.ScratchForm.IsHandleCreated ? ScratchAsyncJS.ScratchForm : null);
            // An empty Invoke returns only once the message loop is running.
            form.Invoke((Action)(() => { }));
            try
            {
                whileOpen(form);
            }
            finally
            {
                // BeginInvoke queues Close without blocking on the UI thread; Main must then
                // return within 15 seconds, or the test fails.
                form.BeginInvoke((Action)form.Close);
                Assert.True(main.Join(15000), "Program.Main did not return after the window was closed");
            }
        }

        /// <summary>
        /// 页面拿到的桥接对象
        /// </summary>
        public static ScratchAsyncJS Page(MainForm form)
        {
            return (ScratchAsyncJS)form.chromeBrowser.JsObjects["scratchAsyncJS"];
        }

        public static T WaitFor<T>(Func<T> get, int milliseconds = 10000) where T : class
        {
            Stopwatch watch = Stopwatch.StartNew();
            T value;
            // Example: with the 10000 ms default, get is retried every 50 ms, about 200 times,
            // until it gives a non-null value.
            while ((value = get()) == null && watch.ElapsedMilliseconds < milliseconds)
            {
                Thread.Sleep(50);
            }
            // A timeout shows up as this assertion failing.
            Assert.NotNull(value);
            return value;
        }

        /// <summary>
        /// GET 请求，返回状态码、内容类型和内容
        /// </summary>
        public static (int Status, string ContentType, byte[] Body, WebHeaderCollection Headers) Get(string url)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Timeout = 5000;
            HttpWebResponse response;
            try
            {
                response = (HttpWebResponse)request.GetResponse();
            }
            catch (WebException ex) when (ex.Response != null)
            {
                response = (HttpWebResponse)ex.Response;
            }
            using (response)
            using (MemoryStream body = new MemoryStream())
            {
                response.GetResponseStream().CopyTo(body);
                return ((int)response.StatusCode, response.ContentType, body.ToArray(), response.Headers);
            }
        }

        public static string NewFolder()
        {
            // Each call gives a unique folder, and the folders are not deleted afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "scratch-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    /// <summary>
    /// 资源与更新服务器替身（stubs/AssetServer），在 App.config 所指的端口上提供一个临时目录
    /// </summary>
    public sealed class AssetServerFixture : IDisposable
    {
        public readonly string Folder = TestProgram.NewFolder();
        readonly Process process;

        public AssetServerFixture()
        {
            // Using the port of CheckUpdateUrl makes the program's own update and asset requests
            // land on this server.
            int port = new Uri(ConfigurationManager.AppSettings["CheckUpdateUrl"]).Port;
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AssetServer.exe");
            process = Process.Start(new ProcessStartInfo(exe, $"\"{Folder}\" {port}") { UseShellExecute = false });
            TestProgram.WaitFor(() =>
            {
                // The root path names no file, so a 404 means the server is up; a refused
                // connection throws WebException, and the wait goes on.
                try { return TestProgram.Get($"http://localhost:{port}/").Status == 404 ? "up" : null; }
                catch (WebException) { return null; }
            });
        }

        public void Dispose()
        {
            process.Kill();
        }
    }
}
