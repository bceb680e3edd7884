// Plain stand-in for the CefSharp browser (nothing is rendered): Cef keeps the settings, above all the registered schemes.
using System.Collections.Generic;

namespace CefSharp
{
    public static class Cef
    {
        internal static CefSettings Settings { get; private set; }

        public static bool IsInitialized => Settings != null;

        /// <summary>
        /// Only keeps the settings; CefSharp's Initialize starts the browser subsystem, which this
        /// stub does not.
        /// </summary>
        public static bool Initialize(CefSettings settings)
        {
            Settings = settings;
            return IsInitialized;
        }

        public static void Shutdown()
        {
            Settings = null;
        }
    }

    public class CefSettings
    {
        private readonly List<CefCustomScheme> schemes = new List<CefCustomScheme>();

        public LogSeverity LogSeverity { get; set; }

        public IDictionary<string, string> CefCommandLineArgs { get; } = new Dictionary<string, string>();

        public IEnumerable<CefCustomScheme> CefCustomSchemes => schemes;

        public void RegisterScheme(CefCustomScheme scheme)
        {
            schemes.Add(scheme);
        }
    }

    public class CefCustomScheme
    {
        public string SchemeName { get; set; }

        public ISchemeHandlerFactory SchemeHandlerFactory { get; set; }
    }

    public static class CefSharpSettings
    {
        public static bool LegacyJavascriptBindingEnabled { get; set; }
    }

    public enum LogSeverity
    {
        Disable = 99
    }
}
