// Stand-in for CefSharp (CefSharp.Wpf): Cef, CefSettings, CefSharpSettings and the cookie manager. There
// is no Chromium here: the settings and cookies are accepted and kept, and nothing is started.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace CefSharp
{
    public enum LogSeverity
    {
        Disable
    }

    public class CefSettings
    {
        public string BrowserSubprocessPath { get; set; }

        public int RemoteDebuggingPort { get; set; }

        public LogSeverity LogSeverity { get; set; }

        /// <summary>Chromium command-line switches and their values.</summary>
        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public static class Cef
    {
        private static readonly CookieManager GlobalCookieManager = new CookieManager();

        internal static bool IsInitialized { get; private set; }

        /// <summary>The settings given to Initialize.</summary>
        internal static CefSettings Settings { get; private set; }

        internal static bool HighDpiSupportEnabled { get; private set; }

        public static void EnableHighDPISupport()
        {
            HighDpiSupportEnabled = true;
        }

        /// <summary>Keeps the settings; no browser process is started.</summary>
        public static bool Initialize(CefSettings settings)
        {
            Settings = settings;
            IsInitialized = true;
            return true;
        }

        public static ICookieManager GetGlobalCookieManager()
        {
            return GlobalCookieManager;
        }
    }

    public class Cookie
    {
        public string Name { get; set; }

        public string Value { get; set; }
    }

    public interface ICookieManager
    {
        /// <summary>Stores a cookie for the URL; true when it was stored.</summary>
        Task<bool> SetCookieAsync(string url, Cookie cookie);
    }

    internal sealed class CookieManager : ICookieManager
    {
        private readonly Dictionary<string, Cookie> cookies = new Dictionary<string, Cookie>();

        public Task<bool> SetCookieAsync(string url, Cookie cookie)
        {
            if (string.IsNullOrEmpty(url) || cookie == null || string.IsNullOrEmpty(cookie.Name))
            {
                return Task.FromResult(false);
            }
            lock (cookies)
            {
                cookies[url + "\n" + cookie.Name] = cookie;
            }
            return Task.FromResult(true);
        }
    }
}
