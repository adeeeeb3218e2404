// Stand-in for CefSharp (CefSharp.Wpf): Cef, CefSettings, CefSharpSettings and the cookie manager. There
// is no Chromium here: the settings and cookies are accepted and dropped, and nothing is started.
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

        public static void EnableHighDPISupport()
        {
            // No Chromium to set up.
        }

        /// <summary>No browser process is started.</summary>
        public static bool Initialize(CefSettings settings)
        {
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
        /// <summary>No browser reads cookies here, so none is stored.</summary>
        public Task<bool> SetCookieAsync(string url, Cookie cookie)
        {
            return Task.FromResult(false);
        }
    }
}
