/*
 * Tests ScratchLocalWeb against a real asset server. The AssetServerFixture process serves a
 * temporary folder, and xUnit builds a new instance for each test. Each test therefore gets a
 * fresh temporary folder holding Scratch/css/a.css and an empty Scratch/static/assets, with a
 * local site already listening on it. The tests fetch over HTTP and check status, content type,
 * the CORS header, the 404 cases and which downloaded files are kept. One test points the site at
 * a broken server by rewriting its private url field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using Xunit;

namespace Scratch.WinForm.Tests
{
    public class LocalWebTests : IClassFixture<AssetServerFixture>
    {
        readonly AssetServerFixture assets;
        readonly string dir = TestProgram.NewFolder();
        readonly string root;
        readonly ScratchLocalWeb web;

        public LocalWebTests(AssetServerFixture assets)
        {
            this.assets = assets;
            root = Path.Combine(dir, "Scratch");
            Directory.CreateDirectory(Path.Combine(root, "css"));
            Directory.CreateDirectory(Path.Combine(root, "static", "assets"));
            File.WriteAllText(Path.Combine(root, "css", "a.css"), "body{}");
            // The site root is passed as text ending in a backslash, while root holds the same
            // folder built with Path.Combine for the file checks below.
            web = new ScratchLocalWeb(string.Format("{0}\\Scratch\\", dir));
            web.StartListen();
        }

        [Fact]
        public void Serves_ByNameAndById_AndKeepsAssetFetchedFromAssetServer()
        {
            // The query form must find the same css/a.css file through id a and extension css.
            foreach (string path in new[] { "css/a.css", "?id=a&ext=css" })
            {
                var css = TestProgram.Get(web.WebSiteUrl + path);
                Assert.Equal(200, css.Status);
                Assert.Equal("text/css", css.ContentType);
                Assert.Equal("*", css.Headers["Access-Control-Allow-Origin"]);
                Assert.Equal("body{}", Encoding.UTF8.GetString(css.Body));
            }

            byte[] png = { 137, 80, 78, 71 };
            // b.png exists only in the asset server's folder, so a 200 here means the site fetched
            // it from there and kept a copy under static/assets.
            File.WriteAllBytes(Path.Combine(assets.Folder, "b.png"), png);
            var asset = TestProgram.Get(web.WebSiteUrl + "b.png");
            Assert.Equal(200, asset.Status);
            Assert.Equal("image/png", asset.ContentType);
            Assert.Equal(png, asset.Body);
            Assert.Equal(png, File.ReadAllBytes(Path.Combine(root, "static", "assets", "b.png")));
        }

        [Fact]
        public void Answers404_ForNoExtensionMissingFileAndNameOutsideFolder()
        {
            // x.txt sits in dir, one level above the site folder, so the last request below tries
            // to climb out of the folder and must get 404 although the file exists.
            File.WriteAllText(Path.Combine(dir, "x.txt"), "outside");

            // A name with no extension, and a name missing from both the site and the asset
            // server, must both give 404.
            Assert.Equal(404, TestProgram.Get(web.WebSiteUrl + "nothing").Status);
            Assert.Equal(404, TestProgram.Get(web.WebSiteUrl + "zz.png").Status);
            Assert.Equal(404, TestProgram.Get(web.WebSiteUrl + "?id=" + Uri.EscapeDataString("..\\..\\..\\x") + "&ext=txt").Status);
        }

        [Fact]
        public void Answers404_AndKeepsNothing_WhenAssetDownloadBreaksMidway()
        {
            // Port 0 lets the system pick a free port for a fake asset server that promises 10
            // bytes, sends 4 and closes.
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            server.Start();
            server.BeginAcceptTcpClient(ar =>
            {
                using (TcpClient client = server.EndAcceptTcpClient(ar))
                {
                    byte[] reply = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 10\r\nConnection: close\r\n\r\nABCD");
                    client.GetStream().Read(new byte[4096], 0, 4096);
                    client.GetStream().Write(reply, 0, reply.Length);
                }
            }, null);
            // The escaped braces leave a literal {0}.{1} in the url field in place of the
            // configured address, so the download goes to the fake server.
            typeof(ScratchLocalWeb).GetField("url", BindingFlags.NonPublic | BindingFlags.Instance)
                .SetValue(web, $"http://localhost:{((IPEndPoint)server.LocalEndpoint).Port}/{{0}}.{{1}}");

            Assert.Equal(404, TestProgram.Get(web.WebSiteUrl + "c.png").Status);
            // The truncated body must not leave a partial file behind.
            Assert.Empty(Directory.GetFiles(Path.Combine(root, "static", "assets")));
            server.Stop();
        }

        [Fact]
        public void Port_IsFirstFreeOneFrom14119()
        {
            // 系统所列的端口都算占用（Mono 也列出 TIME_WAIT 的连接）；占住端口，直到第一个空闲端口前有奇数个占用端口，多跳一个端口就会越过它
            List<TcpListener> held = new List<TcpListener>();
            int free;
            // Example: if 14119 is free, it is held; if 14120 is then the first free port, the
            // loop stops there with an even port, and the new site must pick that port.
            while ((free = Enumerable.Range(14119, 1000).Except(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Select(t => t.Port)).First()) % 2 == 14119 % 2)
            {
                held.Add(new TcpListener(IPAddress.Loopback, free));
                held.Last().Start();
            }
            // Port is read without StartListen, so it must already be set once the object is
            // built.
            Assert.Equal(free, new ScratchLocalWeb(root).Port);
            held.ForEach(l => l.Stop());
        }
    }
}
