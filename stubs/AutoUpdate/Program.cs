// 替身：商业级别的自动更新程序 AutoUpdate.exe。
// 不下载也不安装，只把传入的下载地址追加到自身旁边的 AutoUpdate.log。
using System;
using System.IO;
using System.Reflection;

namespace AutoUpdate
{
    static class Program
    {
        static void Main(string[] args)
        {
            string exe = Path.GetFullPath(Assembly.GetEntryAssembly().Location.Replace('\\', Path.DirectorySeparatorChar));
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(exe), "AutoUpdate.log"), string.Join(" ", args) + Environment.NewLine);
        }
    }
}
