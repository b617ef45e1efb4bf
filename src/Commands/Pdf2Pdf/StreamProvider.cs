using System;
using System.IO;
using PdfTools.Pdf;
using PdfTools.PdfA.Conversion;

namespace PdfTools.Shell.Commands.Pdf2Pdf
{
    /// <summary>
    /// Provides streams for embedded files from local paths or URIs.
    /// </summary>
    class StreamProvider : IDisposable
    {
        private readonly System.Net.Http.HttpClient _httpClient;
        // Static Lazy<HttpClient> to reuse a single instance
        private static readonly System.Lazy<System.Net.Http.HttpClient> HttpClientInstance = new(() =>
        {
            return new System.Net.Http.HttpClient
            {
                DefaultRequestHeaders = { ConnectionClose = false }
            };
        });

        public StreamProvider()
        {
            _httpClient = HttpClientInstance.Value;
        }

        public Stream GetStream(EmbeddedFile embeddedFile)
        {
            if (!embeddedFile.IsUri)
            {
                return CreateStreamFromLocalPath(embeddedFile);
            }

            return CreateStreamFromUri(embeddedFile);
        }

        private Stream CreateStreamFromUri(EmbeddedFile embeddedFile)
        {
            // Start the HTTP request (do not dispose the response immediately)
            var request = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, embeddedFile.FilePath);
            // ResponseHeadersRead returns once the headers arrive, and the body is streamed
            // afterwards. The response is not disposed here because the returned stream reads from
            // it.
            var response = _httpClient.Send(request, System.Net.Http.HttpCompletionOption.ResponseHeadersRead);

            if (!response.IsSuccessStatusCode)
            {
                // A non-success status fails the embedding of this file and raises an IOException.
                throw new IOException($"Failed to download URI: {embeddedFile.FilePath}, Status: {response.StatusCode}");
            }

            return response.Content.ReadAsStream();
        }

        private Stream CreateStreamFromLocalPath(EmbeddedFile embeddedFile)
        {
            return new FileStream(embeddedFile.FilePath, FileMode.Open, FileAccess.Read);
        }

        /// <summary>
        /// The client is shared by every instance, so it stays open for later fetches.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
