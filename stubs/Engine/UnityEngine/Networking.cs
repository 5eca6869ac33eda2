// Stand-in of Unity's UnityWebRequest: real HTTP(S) through HttpClient; the request's
// certificateHandler is asked about the server's certificate, as Unity does.
using System;
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class CertificateHandler : IDisposable
    {
        protected virtual bool ValidateCertificate(byte[] certificateData) => false;
        internal bool Validate(byte[] certificateData) => ValidateCertificate(certificateData);
        public void Dispose() { }
    }

    public class DownloadHandler : IDisposable
    {
        internal byte[] data;
        public string text => data == null ? null : System.Text.Encoding.UTF8.GetString(data);
        internal virtual Stream Open() => new MemoryStream();
        internal virtual void Finish(Stream s) => data = ((MemoryStream)s).ToArray();
        public void Dispose() { }
    }

    public class DownloadHandlerBuffer : DownloadHandler { }

    public class DownloadHandlerFile : DownloadHandler
    {
        readonly string path;
        public DownloadHandlerFile(string path) { this.path = path; }
        internal override Stream Open() { Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))); return File.Create(path); }
        internal override void Finish(Stream s) => s.Dispose();
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation { }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        public string url { get; set; }
        public CertificateHandler certificateHandler { get; set; }
        public DownloadHandler downloadHandler { get; set; } = new DownloadHandlerBuffer();
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }
        public long responseCode { get; private set; }
        public bool isDone { get; private set; }
        public float downloadProgress { get; private set; }
        volatile bool disposed;

        public static UnityWebRequest Get(string uri) => new UnityWebRequest { url = uri };

        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation();
            Task.Run(async () =>
            {
                try { await Run(); }
                catch (Exception ex) { error = ex.InnerException?.Message ?? ex.Message; result = Result.ConnectionError; }
                op.isDone = isDone = true;
            });
            return op;
        }

        async Task Run()
        {
            var handler = new HttpClientHandler();
            if (certificateHandler != null)
                handler.ServerCertificateCustomValidationCallback = (msg, cert, chain, errors) => certificateHandler.Validate(cert.RawData);
            // The 30-second timeout is fixed and cannot be changed. In Unity a UnityWebRequest has
            // no timeout unless its timeout property is set.
            using (var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) })
            using (HttpResponseMessage response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
            {
                responseCode = (long)response.StatusCode;
                long? total = response.Content.Headers.ContentLength;
                using (Stream body = await response.Content.ReadAsStreamAsync())
                {
                    Stream target = downloadHandler.Open();
                    var buffer = new byte[16384];
                    long got = 0;
                    int n;
                    while (!disposed && (n = await body.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    {
                        target.Write(buffer, 0, n);
                        got += n;
                        if (total > 0) downloadProgress = (float)got / total.Value;
                    }
                    downloadHandler.Finish(target);
                }
                downloadProgress = 1f;
                if (response.IsSuccessStatusCode) result = Result.Success;
                else { result = Result.ProtocolError; error = "HTTP/1.1 " + responseCode + " " + response.ReasonPhrase; }
            }
        }

        /// <summary>
        /// Dispose only sets a flag that stops the body copy at the next chunk. Unlike Unity's
        /// Dispose, it does not abort the request or release the handlers.
        /// </summary>
        public void Dispose() => disposed = true;
    }
}
