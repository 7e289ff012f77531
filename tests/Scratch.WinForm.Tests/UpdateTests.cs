/*
 * Checks the update check against an update.xml served from the asset server fixture's folder.
 * Feed writes a feed for one soft name and version, and CheckUpdate calls the private static
 * Program.CheckUpdate through reflection with a single null argument. A newer version for SoftName
 * must start the updater stub, which logs its arguments beside the program. The same version,
 * another name or an unreachable feed must find no update.
 */
using System;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace Scratch.WinForm.Tests
{
    public class UpdateTests : IClassFixture<AssetServerFixture>
    {
        static readonly string SoftName = ConfigurationManager.AppSettings["SoftName"];
        readonly AssetServerFixture server;

        public UpdateTests(AssetServerFixture server)
        {
            this.server = server;
        }

        void Feed(string name, string version)
        {
            File.WriteAllText(Path.Combine(server.Folder, "update.xml"),
                $"<Update><Soft Name=\"{name}\"><Version>{version}</Version><DownLoadUrl>http://localhost/Scratch-{version}.zip</DownLoadUrl></Soft></Update>");
        }

        static bool CheckUpdate()
        {
            return (bool)TestProgram.Program.GetMethod("CheckUpdate", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { null });
        }

        [Fact]
        public void Start_WithNewerVersionInFeed_StartsUpdaterWithDownloadUrl()
        {
            string log = Path.Combine(Application.StartupPath, "AutoUpdate.log");
            // Removed first so only this run's updater call can create the log.
            File.Delete(log);
            Feed(SoftName, "9.0.0");

            TestProgram.Run(form => { });

            // The updater stub runs as its own process, so the test polls for the log.
            Assert.Equal("http://localhost/Scratch-9.0.0.zip", TestProgram.WaitFor(() => File.Exists(log) ? File.ReadAllText(log) : null).Trim());
        }

        [Fact]
        public void CheckUpdate_FindsNoUpdate_ForSameVersionOtherSoftOrUnreachableFeed()
        {
            Feed(SoftName, typeof(MainForm).Assembly.GetName().Version.ToString());
            Assert.False(CheckUpdate());

            Feed("Other" + SoftName, "9.0.0");
            Assert.False(CheckUpdate());

            FieldInfo url = TestProgram.Program.GetField("CheckUpdateUrl", BindingFlags.NonPublic | BindingFlags.Static);
            object configured = url.GetValue(null);
            // Nothing listens on port 1, so the feed can't be fetched; the field is static and is
            // restored in finally so later tests see the configured address.
            url.SetValue(null, "http://localhost:1/update.xml");
            try
            {
                Feed(SoftName, "9.0.0");
                Assert.False(CheckUpdate());
            }
            finally
            {
                url.SetValue(null, configured);
            }
        }
    }
}
