/*
 * Serves the editor's resources over HTTP on localhost from a root folder, downloading any missing
 * file from the configured AssetDownloadUrl on first request and caching it on disk. The
 * constructor checks the folder and platform, picks a free port and registers WebSiteUrl as the
 * listener prefix. StartListen then runs an accept loop on a task that hands each request to the
 * thread pool; StopListen cancels that loop, which then stops and closes the listener. A request
 * names its file either by id and ext query values or by the last path segment, and the extension
 * picks both the sub-folder and the content type.
 */
using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Scratch.WinForm
{
    public class ScratchLocalWeb
    {
        public ScratchLocalWeb(string rootpath)
        {
            RootPath = rootpath;
            // A folder that cannot be created is logged and turned into an exception, which the
            // MainForm constructor catches and logs.
            if (!Directory.Exists(RootPath))
            {
                try
                {
                    Directory.CreateDirectory(RootPath);
                }
                catch (Exception ex)
                {
                    LogWriter.Default.WriteError("ScratchLocalWeb", ex);
                    throw new Exception("本地资源文件不存在！");
                }
            }
            if (!HttpListener.IsSupported)
            {
                LogWriter.Default.WriteError("Windows xp sp2 or server 2003 is required to use the HttpListener class");
                throw new Exception("当前操作系统暂不支持，请将操作系统升级到Windows XP SP3及以上。");
            }
            // Port is chosen before the prefix is added because WebSiteUrl is built from it. The
            // URL ends with a slash, as HttpListener prefixes require.
            Port = GetUnoccupiedPort();
            listener = new HttpListener();
            listener.Prefixes.Add(WebSiteUrl);
        }
        public void StopListen()
        {
            // Null means StartListen never ran.
            if (tokenSource == null)
            {
                return;
            }
            tokenSource.Cancel();
            // Cancelling interrupts the wait for the next request. The wait is capped at three
            // seconds so closing the form cannot hang on the listener.
            task.Wait(3000);
        }


        public void StartListen()
        {
            tokenSource = new CancellationTokenSource();
            CancellationToken token = tokenSource.Token;
            // Start comes before GetContextAsync, which needs a listener that is already
            // listening.
            listener.Start();
            task = Task.Run(() =>
            {
                while (!token.IsCancellationRequested)
                {
                    //等待请求时也响应取消，以便停止并关闭监听
                    Task<HttpListenerContext> getContext = listener.GetContextAsync();
                    try
                    {
                        // Waiting with the token lets StopListen end the loop even when no request
                        // arrives.
                        getContext.Wait(token);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                    HttpListenerContext context = getContext.Result;

                    // Each request runs on the thread pool, so a slow download in GetFileName does
                    // not hold up accepting the next request.
                    ThreadPool.QueueUserWorkItem(new WaitCallback(TaskProc), context);
                }
                listener.Stop();
                listener.Close();
            });
        }

        private void TaskProc(object obj)
        {
            // The finally block closes the response on every path, which also sends the 404 status
            // set by the early returns.
            try
            {
                HttpListenerContext context = (HttpListenerContext)obj;
                HttpListenerRequest request = context.Request;
                HttpListenerResponse response = context.Response;
                Stream output = response.OutputStream;
                string Id = request.QueryString["id"];
                string Ext = request.QueryString["ext"];
                string fileName = string.Empty;
                // Without both query values, the file name comes from the last path segment. For
                // /js/main.js the segments are "/", "js/" and "main.js", giving Id "main" and Ext
                // "js". A bare "/" has one segment, and a segment with no dot or a leading dot
                // gives index <= 0; both cases answer 404.
                if (string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Ext))
                {
                    if (request.Url.Segments.Length <= 1)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    string _fileName = request.Url.Segments[request.Url.Segments.Length - 1];
                    var index = _fileName.LastIndexOf('.');
                    if (index <= 0)
                    {
                        response.StatusCode = 404;
                        return;
                    }
                    Id = _fileName.Substring(0, index);
                    Ext = _fileName.Substring(index + 1);
                }
                fileName = GetFileName(Id, Ext);

                if (string.IsNullOrEmpty(fileName))
                {
                    response.StatusCode = 404;
                    return;
                }

                // Any origin may read these responses.
                response.AddHeader("Access-Control-Allow-Origin", "*");
                response.AddHeader("Access-Control-Allow-Headers", "Origin,X-Requested-With,Content-Type,accept,key");
                response.AddHeader("Access-Control-Allow-Methods", "GET, POST, PUT, DELETE, OPTIONS");
                response.ContentType = ContentType(Ext);
                var bytes = FileToByte(fileName);
                output.Write(bytes, 0, bytes.Length);
                output.Close();
                output.Dispose();
            }
            catch (Exception ex)
            {
                LogWriter.Default.WriteError("TaskProc", ex);
            }
            finally
            {
                ((HttpListenerContext)obj).Response.Close();
            }
        }

        public int Port { get; private set; }
        public string WebSiteUrl { get { return $"http://localhost:{Port}/"; } }


        /// <summary>
        /// 获取资源本地名称
        /// </summary>
        /// <param name="Name"></param>
        /// <param name="Ext"></param>
        /// <returns></returns>
        private string GetFileName(string Name, string Ext)
        {
            // Ext is matched case-sensitively here, so "CSS" falls to the default assets folder,
            // while ContentType lowercases it. Name "abc" with Ext "png" resolves to RootPath +
            // "static\\assets\\abc.png". RootPath must end in a separator because the parts are
            // concatenated directly.
            if (string.IsNullOrEmpty(Name) || string.IsNullOrEmpty(Ext))
            {
                return string.Empty;
            }
            string subdir = "";
            switch (Ext)
            {
                case "css":
                    subdir = "css\\";
                    break;
                case "js":
                    subdir = "js\\";
                    break;
                case "woff":
                case "woff2":
                    subdir = "fonts\\";
                    break;
                case "htm":
                case "html":
                    subdir = "";
                    break;
                default:
                    subdir = "static\\assets\\";
                    break;
            }
            string fileName = RootPath + subdir + Name + "." + Ext;
            // Names containing .. that resolve outside the root get no file and so a 404.
            if (!IsUnderRootPath(fileName))
            {
                return string.Empty;
            }
            if (!File.Exists(fileName))
            {
                //先下载到临时文件，完整后再改名，不完整的文件不会被当作资源
                string tempFileName = fileName + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // The configured address is a format string with {0} for the name and {1} for
                    // the extension.
                    string downloadUrl = string.Format(url, Name, Ext);
                    HttpWebRequest webReqGET = (HttpWebRequest)WebRequest.Create(downloadUrl);
                    WebResponse webResponse = webReqGET.GetResponse();
                    using (Stream s = webResponse.GetResponseStream())
                    {
                        using (FileStream filestream = new FileStream(tempFileName, FileMode.OpenOrCreate, FileAccess.Write))
                        {
                            byte[] data = new byte[512];
                            int size = 0;
                            while ((size = s.Read(data, 0, data.Length)) > 0)
                            {
                                filestream.Write(data, 0, size);
                            }
                            filestream.Flush();
                            // ContentLength is -1 when the server sends no length, and then no
                            // size check is made.
                            if (webResponse.ContentLength >= 0 && filestream.Length != webResponse.ContentLength)
                            {
                                throw new IOException("资源下载不完整：" + downloadUrl);
                            }
                        }
                    }
                    // Move fails if another request has already placed the same file. That failure
                    // is caught and logged, and the final existence check still finds the file.
                    File.Move(tempFileName, fileName);
                }
                catch (Exception ex)
                {
                    LogWriter.Default.WriteError("GetFileName", ex);
                }
                finally
                {
                    // After a successful Move the temporary name no longer exists, and File.Delete
                    // does not throw for a missing file.
                    File.Delete(tempFileName);
                }
            }

            // A failed or incomplete download leaves no file, so the caller answers 404.
            if (!File.Exists(fileName))
            {
                return string.Empty;
            }
            return fileName;
        }

        /// <summary>
        /// 判断文件路径是否位于资源根目录之内
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool IsUnderRootPath(string fileName)
        {
            // An empty root means the current directory. A separator is appended so that a root
            // ending in Scratch does not also admit a sibling folder such as ScratchX.
            string root = Path.GetFullPath(string.IsNullOrEmpty(RootPath) ? "." : RootPath);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                root += Path.DirectorySeparatorChar;
            }
            string fullName = Path.GetFullPath(fileName);
            // Case is ignored, matching Windows file paths.
            return fullName.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 将文件转换成字节数据然后进行传送 
        /// </summary>
        /// <param name="FileName">文件绝对路径</param>
        /// <returns></returns>
        private byte[] FileToByte(string FileName)
        {
            //获得文件的输入流 
            using (FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
            {
                //创建一个与此流相关联的BinaryReader对象
                BinaryReader sReader = new BinaryReader(fileStream);
                // The whole file is read into memory, and its length is cast to int, so files must
                // stay under 2 GB.
                sReader.BaseStream.Seek(0, SeekOrigin.Begin);
                //将二进制读取器中的当前字节序列读入到给定的字节数组中。
                byte[] buf = sReader.ReadBytes((int)sReader.BaseStream.Length);
                return buf;
            }
        }

        /// <summary>
        /// 获取未占用端口
        /// </summary>
        /// <param name="port"></param>
        /// <returns></returns>
        private int GetUnoccupiedPort(int port = 14119)
        {
            System.Net.NetworkInformation.IPGlobalProperties iPGlobalProperties = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            var ipendpoints = iPGlobalProperties.GetActiveTcpListeners();
            // Only ports at or above the start value matter. With 14119 and 14120 already
            // listening, the loop stops at 14121. If every port up to 60000 is taken, 60001 is
            // returned.
            var ls = ipendpoints.Select(t => t.Port).Where(t => t >= port).OrderBy(t => t).ToList();
            while (port <= 60000)
            {
                if (ls.Contains(port))
                {
                    port++;
                }
                else
                {
                    break;
                }
            }
            return port;
        }



        private HttpListener listener;
        private string url = ConfigurationManager.AppSettings["AssetDownloadUrl"];
        private string RootPath = string.Empty;
        /// <summary>
        /// Both this and tokenSource are created by StartListen and used by StopListen to end the
        /// accept loop.
        /// </summary>
        private Task task;
        private CancellationTokenSource tokenSource;
        /// <summary>
        /// 获取Http响应类型
        /// </summary>
        /// <param name="ext"></param>
        /// <returns></returns>
        private string ContentType(string ext)
        {
            string _contentType = "image/svg+xml";
            // The extension is lowercased before matching. Anything unlisted is served as
            // application/octet-stream and logged.
            switch (ext.ToLower())
            {
                case "svg":
                    _contentType = "image/svg+xml";
                    break;
                case "png":
                    _contentType = "image/png";
                    break;
                case "jpg":
                case "jpeg":
                    _contentType = "image/jpeg";
                    break;
                case "gif":
                    _contentType = "image/gif";
                    break;
                case "bmp":
                    _contentType = "image/bmp";
                    break;
                case "wav":
                    _contentType = "audio/wav";
                    break;
                case "cur":
                    _contentType = "application/octet-stream";
                    break;
                case "ogg":
                case "mp3":
                    _contentType = "audio/mpeg";
                    break;
                case "js":
                    _contentType = "application/x-javascript";
                    break;
                case "htm":
                case "html":
                    _contentType = "text/html";
                    break;
                case "woff":
                    _contentType = "font/woff";
                    break;
                case "woff2":
                    _contentType = "font/woff2";
                    break;
                case "css":
                    _contentType = "text/css";
                    break;
                default:
                    _contentType = "application/octet-stream";
                    LogWriter.Default.WriteError("未知的扩展名ext:" + ext);
                    break;
            }
            return _contentType;
        }
    }
}
