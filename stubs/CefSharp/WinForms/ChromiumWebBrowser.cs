// 替身：CefSharp.WinForms 的 ChromiumWebBrowser 控件。
// 不加载页面，只把地址显示为文字（Label），并按名称保存注册给页面的 JS 对象，供调用方（页面的替身）取用。
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Label
    {
        /// <summary>
        /// 已注册给页面的 JS 对象，按名称保存
        /// </summary>
        public Dictionary<string, object> JsObjects { get; } = new Dictionary<string, object>();

        public ChromiumWebBrowser(string address)
        {
            Text = address;
        }

        public void RegisterJsObject(string name, object objectToBind, BindingOptions options = null)
        {
            JsObjects[name] = objectToBind;
        }

        /// <summary>
        /// This stub only prints the address; CefSharp opens a DevTools window.
        /// </summary>
        public void ShowDevTools()
        {
            Console.WriteLine("ShowDevTools: " + Text);
        }
    }
}
