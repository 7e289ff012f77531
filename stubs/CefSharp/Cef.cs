// 替身：CefSharp（Chromium Embedded）的 Cef、CefSettings、CefSharpSettings、BindingOptions。
// 真正的 CefSharp 只能在 Windows 上运行，这里只保留程序调用到的成员，不启动 Chromium。
namespace CefSharp
{
    /// <summary>
    /// Chromium 初始化设置
    /// </summary>
    public class CefSettings
    {
        public string Locale { get; set; }
    }

    /// <summary>
    /// 全局设置
    /// </summary>
    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    /// <summary>
    /// JS 对象绑定选项
    /// </summary>
    public class BindingOptions
    {
        public static BindingOptions DefaultBinder { get; } = new BindingOptions();
    }

    /// <summary>
    /// Chromium 的初始化与关闭
    /// </summary>
    public static class Cef
    {
        public static bool IsInitialized { get; private set; }

        /// <summary>
        /// Always succeeds, even after Shutdown; CefSharp initializes only once per process.
        /// </summary>
        public static bool Initialize(CefSettings settings, bool performDependencyCheck, object browserProcessHandler)
        {
            IsInitialized = true;
            return true;
        }

        public static void Shutdown()
        {
            IsInitialized = false;
        }
    }
}
