// Stand-in for CefSharp (CefSharp.Wpf): the JavaScript binding types. With no page behind them, a
// script callback or evaluation answers that it did not run.
using System.Threading.Tasks;

namespace CefSharp
{
    /// <summary>How a .NET object is shown to scripts.</summary>
    public class BindingOptions
    {
        public bool CamelCaseJavascriptNames { get; set; } = true;
    }

    /// <summary>The outcome of running a script.</summary>
    public class JavascriptResponse
    {
        public bool Success { get; set; }

        public string Message { get; set; }

        public object Result { get; set; }

        internal static JavascriptResponse NotRun()
        {
            return new JavascriptResponse { Success = false, Message = "No browser is running the page (CefSharp stand-in)." };
        }
    }

    /// <summary>A script function handed to .NET.</summary>
    public interface IJavascriptCallback
    {
        Task<JavascriptResponse> ExecuteAsync(params object[] parms);
    }
}
