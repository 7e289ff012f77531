/*
 * Checks that LogWriter.Default reaches today's log file through the log4net settings in
 * LogWriterConfig.xml, which the constructor loads before every test. Plain messages are expected
 * under the logger name Logger, with the level padded to five characters. The error overload that
 * takes a type must log under that type's full name and write each SqlParameter as its name and
 * value on its own line.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using Xunit;

namespace Scratch.WinForm.Tests
{
    public class LogWriterTests
    {
        public static readonly string LogFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");

        public LogWriterTests()
        {
            log4net.Config.XmlConfigurator.Configure(new FileInfo(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LogWriterConfig.xml")));
        }

        /// <summary>
        /// 读取当天的日志文件
        /// </summary>
        public static string ReadToday()
        {
            string path = Path.Combine(LogFolder, DateTime.Now.ToString("yyyy-MM-dd") + ".log");
            // FileShare.ReadWrite lets the file be read while log4net still holds it open for
            // writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        [Fact]
        public void Write_ReachesTodaysFileWithLevelAndLogger()
        {
            // A fresh id tells this run's lines apart from others already in the same day's file.
            string id = Guid.NewGuid().ToString("N");
            LogWriter.Default.WriteInfo("info " + id);
            LogWriter.Default.WriteWarning("warn " + id);
            LogWriter.Default.WriteError("error " + id);
            LogWriter.Default.WriteFatal("fatal " + id);
            LogWriter.Default.WriteError(typeof(LogWriterTests), new Exception(id), new[] { new SqlParameter("@Name", "bob"), new SqlParameter("@Id", 7) });

            string text = ReadToday();
            Assert.Contains("INFO  Logger - info " + id, text);
            Assert.Contains("WARN  Logger - warn " + id, text);
            Assert.Contains("ERROR Logger - error " + id, text);
            Assert.Contains("FATAL Logger - fatal " + id, text);
            Assert.Contains("ERROR Scratch.WinForm.Tests.LogWriterTests - SqlParameter:\t@Name\tbob" + Environment.NewLine + "SqlParameter:\t@Id\t7" + Environment.NewLine, text);
        }
    }
}
