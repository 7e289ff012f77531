/*
 * Wraps log4net loggers behind Info, Warn, Error and Fatal methods and removes old log files.
 * Default looks up the logger named "Logger" on every access and returns a new wrapper each time,
 * so log4net must be configured beforehand; Program.Main does this from LogWriterConfig.xml. The
 * WriteError overloads that take a Type ignore the wrapped logger and log through one named after
 * that type.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace Scratch.WinForm
{
    public class LogWriter
    {
        private const string DEFAULT_LOGGER_NAME = "Logger";
        /// <summary>
        /// Set once by the private constructor; instances are only created through GetLogger.
        /// </summary>
        private log4net.ILog _log4Net = null;

        #region construction

        private LogWriter(log4net.ILog log4NetInstance)
        {
            _log4Net = log4NetInstance;
        }

        /// <summary>
        /// 获取日志输出对象 
        /// </summary>
        /// <param name="configName">字符串</param>
        /// <returns></returns>
        public static LogWriter GetLogger(string configName)
        {
            log4net.ILog log = log4net.LogManager.GetLogger(configName);

            // A null lookup is turned into an ArgumentException that names the missing
            // configuration.
            if (log == null)
            {
                throw new ArgumentException(
                    string.Format("No logger configuration named '{0}' was found in the configuration.", configName),
                    "configName");
            }

            return new LogWriter(log);
        }

        public static LogWriter Default
        {
            get { return GetLogger(DEFAULT_LOGGER_NAME); }
        }

        #endregion

        #region log methods  
        /// <summary>
        /// 写Info信息
        /// </summary>
        /// <param name="message"></param>
        public void WriteInfo(object message)
        {
            _log4Net.Info(message);
        }

        /// <summary>
        /// 写Warn信息
        /// </summary>
        /// <param name="message">字符串</param>
        public void WriteWarning(object message)
        {
            _log4Net.Warn(message);
        }

        /// <summary>
        /// 写Warn信息
        /// </summary>
        /// <param name="message">字符串</param>
        /// <param name="exception">异常</param>
        public void WriteWarning(object message, Exception exception)
        {
            _log4Net.Warn(message, exception);
        }

        /// <summary>
        /// 写Error信息
        /// </summary>
        /// <param name="message">字符串</param>
        public void WriteError(object message)
        {
            _log4Net.Error(message);
        }

        /// <summary>
        /// 写Error信息
        /// </summary>
        /// <param name="message">字符串</param>
        /// <param name="exception">异常</param>
        public void WriteError(object message, Exception exception)
        {
            _log4Net.Error(message, exception); 
        }

        /// <summary>
        /// 写日志错误信息
        /// 调用这个方法之前 你应该先到 log4net里面配置你的俩
        /// 比如 log4net里面  <logger name="Model.UserDBSQLLogger">中 Model.UserDBSQLLogger 就是我们要传入的type
        /// </summary>
        /// <param name="type"></param>
        /// <param name="message"></param>
        /// <param name="exception"></param>
        public void WriteError(Type type, object message, Exception exception)
        {
            // Uses a logger keyed by the type, so output follows whatever log4net configures for
            // that name rather than the Default logger.
            log4net.ILog l = log4net.LogManager.GetLogger(type);
            l.Error(message, exception);
        }

        /// <summary>
        /// 写日志错误信息
        /// </summary>
        /// <param name="type"></param>
        /// <param name="exception"></param>
        /// <param name="sqlParameters"></param>
        /// <param name="types"></param>
        public void WriteError(Type type, Exception exception, SqlParameter[] sqlParameters, params object[] types)
        {
            log4net.ILog l = log4net.LogManager.GetLogger(type);
            var sb = new StringBuilder();
            // Each parameter becomes one line of name and value separated by tabs. With null
            // parameters the entry holds only the exception.
            if (sqlParameters != null)
                foreach (SqlParameter item in sqlParameters)
                {
                    sb.AppendFormat("SqlParameter:\t{0}\t{1}", item.ParameterName, item.Value);
                    sb.AppendLine();
                }
            l.Error(sb.ToString(), exception);
        }

        /// <summary>
        /// 写Fatal信息
        /// </summary>
        /// <param name="message">字符串</param>
        public void WriteFatal(object message)
        {
            _log4Net.Fatal(message);
        }

        /// <summary>
        /// 写Fatal信息
        /// </summary>
        /// <param name="message">字符串</param>
        /// <param name="exception">异常</param>
        public void WriteFatal(object message, Exception exception)
        {
            _log4Net.Fatal(message, exception);
        }
        #endregion

        #region 删除过期日志文件


        /// <summary>
        /// 删除30天前的文件
        /// </summary>
        public void DeleteLog()
        {
            // Logs are expected in a Log folder next to the executing assembly. If that folder
            // does not exist, nothing is done.
            var baseDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            var logDirectoryPath = Path.Combine(baseDirectory, "Log");

            if (!Directory.Exists(logDirectoryPath))
                return;

            const int expirationDays = 30;
            Directory.GetFiles(logDirectoryPath).ToList().ForEach(fileName =>
            {
                // Dots in the file name are turned into dashes before it is parsed as a date. When
                // parsing fails, createTime stays DateTime.MinValue, which is always more than 30
                // days ago, so files whose names are not dates are deleted too.
                DateTime.TryParse(Path.GetFileNameWithoutExtension(fileName).Replace("Log\\", "").Replace(".", "-"), out DateTime createTime);
                if (createTime.AddDays(expirationDays).CompareTo(DateTime.Now) < 0)
                {
                    File.Delete(fileName);
                }
            });
        }
        #endregion



    }
}
