// Stand-in for Unity's UnityEngine.Networking.UnityWebRequest and its async operation: real requests over HttpClient.
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            InProgress,
            Success,
            ConnectionError,
            ProtocolError,
            DataProcessingError
        }

        static readonly HttpClient client = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        readonly string url;
        readonly string method;
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        Task transfer;
        volatile bool aborted;
        long received;
        long contentLength = -1;

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        public static UnityWebRequest Get(string uri) => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerBuffer() };

        // Seconds; 0 means no limit.
        public int timeout { get; set; }

        public DownloadHandler downloadHandler { get; set; }

        // Written by the transfer before its operation reports isDone.
        public Result result { get; private set; } = Result.InProgress;

        public string error { get; private set; }

        public ulong downloadedBytes => (ulong)Interlocked.Read(ref received);

        // Starts the transfer in the background and returns at once.
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            // Unity throws InvalidOperationException when a request is sent a second time; this
            // stub starts another transfer on the same request.
            var op = new UnityWebRequestAsyncOperation(this);
            if (timeout > 0)
                cts.CancelAfter(TimeSpan.FromSeconds(timeout));
            transfer = Task.Run(() => Transfer(op));
            return op;
        }

        internal float Progress()
        {
            long total = Interlocked.Read(ref contentLength);
            return total > 0 ? Math.Min(1f, Interlocked.Read(ref received) / (float)total) : 0f;
        }

        async Task Transfer(UnityWebRequestAsyncOperation op)
        {
            DownloadHandler handler = downloadHandler;
            try
            {
                using (var request = new HttpRequestMessage(new HttpMethod(method), url))
                using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token))
                {
                    Interlocked.Exchange(ref contentLength, response.Content.Headers.ContentLength ?? -1);
                    handler?.Open();
                    using (Stream body = await response.Content.ReadAsStreamAsync(cts.Token))
                    {
                        var chunk = new byte[81920];
                        int n;
                        while ((n = await body.ReadAsync(chunk, 0, chunk.Length, cts.Token)) > 0)
                        {
                            handler?.Receive(chunk, n);
                            Interlocked.Add(ref received, n);
                        }
                    }
                    handler?.Close(false);
                    int status = (int)response.StatusCode;
                    if (status >= 400)
                        Finish(Result.ProtocolError, "HTTP/1.1 " + status + " " + response.ReasonPhrase);
                    else
                        Finish(Result.Success, null);
                }
            }
            catch (OperationCanceledException)
            {
                handler?.Close(aborted);
                Finish(Result.ConnectionError, aborted ? "Request aborted" : "Request timeout");
            }
            catch (IOException ex) when (handler is DownloadHandlerFile)
            {
                handler.Close(false);
                Finish(Result.DataProcessingError, ex.Message);
            }
            catch (Exception ex)
            {
                handler?.Close(false);
                Finish(Result.ConnectionError, "Cannot connect to destination host: " + ex.Message);
            }
            op.done = true;
        }

        void Finish(Result r, string message)
        {
            error = message;
            result = r;
        }

        // Aborts a transfer still running, then disposes the download handler (closing its file).
        public void Dispose()
        {
            if (transfer != null && !transfer.IsCompleted)
            {
                aborted = true;
                cts.Cancel();
                try { transfer.Wait(); } catch (AggregateException) { }
            }
            downloadHandler?.Close(false);
            cts.Dispose();
        }
    }

    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        readonly UnityWebRequest request;

        internal UnityWebRequestAsyncOperation(UnityWebRequest request)
        {
            this.request = request;
        }

        internal override float Progress() => request.Progress();
    }
}
