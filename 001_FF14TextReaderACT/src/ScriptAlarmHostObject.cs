/*
 * Gives an alarm page's script a fixed set of calls into the ScriptAlarmWindow it was built with.
 * Each method passes its arguments straight through and hands back whatever the window gives, so
 * all checks and effects happen in the window.
 */
using System.Runtime.InteropServices;

namespace FF14TextReaderACT
{
    /// <summary>
    /// The object an alarm page reaches as chrome.webview.hostObjects.class. WebView2 needs a
    /// COM-visible class; each call is handed on to the page's window.
    /// </summary>
    [ComVisible(true)]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class ScriptAlarmHostObject
    {
        /// <summary>
        /// Set once in the constructor; every call goes to this window.
        /// </summary>
        private readonly ScriptAlarmWindow _window;

        public ScriptAlarmHostObject(ScriptAlarmWindow window)
        {
            _window = window;
        }

        public void SaveJsConfig(string jsonText) => _window.SaveJsConfig(jsonText);

        public void RequestJSConfig() => _window.RequestJSConfig();

        public void RequestActorList() => _window.RequestActorList();

        public void RequestPlayer() => _window.RequestPlayer();

        /// <summary>
        /// The only call that returns a value; the window's string is what the page receives.
        /// </summary>
        public string CreateChildWindow(string childWindowId, string rootFilePath) => _window.CreateChildWindow(childWindowId, rootFilePath);

        public void SetChildWindowVisible(string childWindowId, bool isVisible) => _window.SetChildWindowVisible(childWindowId, isVisible);

        public void CallWindowMethod(string childWindowId, string methodName, string paramText) => _window.CallWindowMethod(childWindowId, methodName, paramText);

        /// <summary>
        /// A page that calls without an id passes an empty string on to the window, and the window
        /// decides what that closes.
        /// </summary>
        public void CloseWidget(string windowId = "") => _window.CloseWidget(windowId);
    }
}
