// Stand-in for the maker's SDK entry point: version, proxy and licence initialisation.
namespace PdfTools
{
    /// <summary>
    /// Global SDK settings. No licence key is valid in this replacement: Initialize always throws.
    /// </summary>
    public static class Sdk
    {
        public static string Version => typeof(Sdk).Assembly.GetName().Version?.ToString() ?? "Unspecified";

        /// <summary>
        /// Proxy used for the SDK's own HTTP requests, such as time-stamp requests; null means direct.
        /// </summary>
        public static Uri Proxy { get; set; }

        public static void Initialize(string license, string producerSuffix = null)
        {
            throw new LicenseException("The license key is not valid.");
        }

        /// <summary>
        /// An HTTP client that goes through <see cref="Proxy"/> when it is set.
        /// </summary>
        internal static HttpClient CreateHttpClient()
        {
            var handler = new HttpClientHandler();
            if (Proxy != null)
            {
                handler.Proxy = new System.Net.WebProxy(Proxy);
                handler.UseProxy = true;
            }
            return new HttpClient(handler);
        }
    }

    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    public class CorruptException : Exception
    {
        public CorruptException(string message, Exception inner = null) : base(message, inner) { }
    }

    public class ProcessingException : Exception
    {
        public ProcessingException(string message, Exception inner = null) : base(message, inner) { }
    }
}
