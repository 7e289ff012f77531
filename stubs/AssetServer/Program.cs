// 替身：产品的资源与更新服务器。
// 用法：AssetServer.exe 目录 端口
// GET /ImgDownload/Index?id=X&ext=Y 返回目录中的文件 X.Y，其它路径返回目录中同名的文件（如 update.xml），没有则 404。
using System;
using System.IO;
using System.Net;

namespace AssetServer
{
    static class Program
    {
        static void Main(string[] args)
        {
            string root = Path.GetFullPath(args[0]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add($"http://localhost:{args[1]}/");
            listener.Start();
            Console.WriteLine("AssetServer: {0} on port {1}", root, args[1]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                HttpListenerRequest request = context.Request;
                string name = request.Url.AbsolutePath.TrimEnd('/').EndsWith("/ImgDownload/Index", StringComparison.OrdinalIgnoreCase)
                    ? request.QueryString["id"] + "." + request.QueryString["ext"]
                    : Uri.UnescapeDataString(request.Url.Segments[request.Url.Segments.Length - 1]);
                string fileName = Path.GetFullPath(Path.Combine(root, Path.GetFileName(name.Replace('\\', '/'))));
                if (File.Exists(fileName))
                {
                    byte[] bytes = File.ReadAllBytes(fileName);
                    context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }
    }
}
