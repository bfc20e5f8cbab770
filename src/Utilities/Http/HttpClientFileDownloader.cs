/*
 * Downloads one URL into a file by streaming the response body in 8 KB chunks, raising
 * ProgressChanged every 50 chunks and DownloadCompleted once the body ends. The StartDownload
 * overloads either take the URL and path directly or use those stored by the constructor. Each
 * overload sends a GET that returns after the headers, checks the status, then passes the body
 * stream to ProcessContentStream. Each chunk read is raced against a two-minute delay in
 * ReadAsyncWithTimeout. Because the class derives from HttpClient, its requests carry the
 * User-Agent added in the constructors, and instances are disposed like any HttpClient.
 */
using ImprovedSetup.Core.Configuration.Product;
using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ImprovedSetup.Utilities.Http
{
    public delegate void ProgressChangedHandler(object sender, HttpClientEventArgs e);
    public delegate void DownloadCompletedHandler();

    public class HttpClientFileDownloader : HttpClient
    {
        /// <summary>
        /// URL and path are shared between the constructors or StartDownload(url, path) and the
        /// read loop; the parameterless overloads depend on them having been set first.
        /// </summary>
        private string _DownloadUrl;
        private string _DestinationFilePath;
        /// <summary>
        /// Timeout source and token are replaced on every chunk read, so they only ever describe
        /// the most recent read.
        /// </summary>
        private CancellationTokenSource tokenSource;
        private CancellationToken token;

        public event ProgressChangedHandler ProgressChanged;
        public event DownloadCompletedHandler DownloadCompleted;

        private String UserAgentContent { get; set; }

        /// <summary>
        /// This constructor leaves URL and path null, so it goes with StartDownload(url, path).
        /// </summary>
        public HttpClientFileDownloader()
        {
            UserAgentContent = ProductInformation.GetHttpHeaderUserAgentContent();
            // TryParseAdd skips a value it cannot parse instead of throwing, in which case no
            // User-Agent header is sent.
            DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgentContent);
        }

        /// <summary>
        /// Stores URL and path for the parameterless and token-taking StartDownload overloads.
        /// </summary>
        public HttpClientFileDownloader(string downloadUrl, string destinationFilePath, string appName)
        {
            _DownloadUrl = downloadUrl;
            _DestinationFilePath = destinationFilePath;
            UserAgentContent = ProductInformation.GetHttpHeaderUserAgentContent();
            DefaultRequestHeaders.UserAgent.TryParseAdd(UserAgentContent);
        }

        public async Task StartDownload(string downloadUrl, string destinationFilePath)
        {
            _DownloadUrl = downloadUrl;
            _DestinationFilePath = destinationFilePath;

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory; disposing the response releases the connection after
            // the copy.
            using (HttpResponseMessage response = await this.GetAsync(_DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                await DownloadFileFromHttpResponseMessage(response);
            }
        }

        public async Task StartDownload()
        {
            using (HttpResponseMessage response = await this.GetAsync(_DownloadUrl, HttpCompletionOption.ResponseHeadersRead))
            {
                await DownloadFileFromHttpResponseMessage(response);
            }
        }

        public async Task StartDownload(CancellationToken cancellationToken)
        {
            // The token cancels the request, every chunk read and every file write; cancellation
            // surfaces as an OperationCanceledException and DownloadCompleted is not raised.
            using (HttpResponseMessage response = await this.GetAsync(_DownloadUrl, HttpCompletionOption.ResponseHeadersRead, cancellationToken))
            {
                await DownloadFileFromHttpResponseMessage(response, cancellationToken);
            }
        }

        private async Task DownloadFileFromHttpResponseMessage(HttpResponseMessage response, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A non-success status throws HttpRequestException before the destination file is
            // created or truncated.
            response.EnsureSuccessStatusCode();

            // ContentLength is null when the server sends no length, for example with chunked
            // transfer, which makes every progress percentage null.
            long? totalBytes = response.Content.Headers.ContentLength;

            using (var contentStream = await response.Content.ReadAsStreamAsync())
            {
                await ProcessContentStream(totalBytes, contentStream, cancellationToken);
            }
        }

        private async Task<int> ReadAsyncWithTimeout(Stream stream, byte[] buffer, int offset, int count, CancellationToken cancellationToken)
        {
            if (stream.CanRead)
            {
                // A fresh source per read lets the finished read's delay timer be cancelled
                // without touching the next read's timer.
                tokenSource = new CancellationTokenSource();
                token = tokenSource.Token;

                // The delay times the read out: not every response stream takes a ReadTimeout.
                Task<int> readTask = stream.ReadAsync(buffer, offset, count, cancellationToken);
                Task taskTimeout = Task.Delay(TimeSpan.FromMinutes(2.0), token);

                // If the read finishes first its delay is cancelled and the byte count returned.
                // If the delay wins, the TimeoutException ends the download and leaves the partly
                // written file in place.
                if (await Task.WhenAny(readTask, taskTimeout) == readTask)
                {
                    tokenSource.Cancel();
                    return await readTask;
                }
                else
                    throw new TimeoutException("Operation has Timed Out");
            }
            else
                throw new NotSupportedException("Stream is not Readable");
        }

        private async Task ProcessContentStream(long? totalDownloadSize, Stream contentStream, CancellationToken cancellationToken)
        {
            long totalBytesRead = 0L;
            long readCount = 0L;
            // The read buffer and the FileStream buffer are both 8192 bytes.
            byte[] buffer = new byte[8192];
            bool isMoreToRead = true;

            // FileMode.Create truncates an existing file, FileShare.None blocks other opens until
            // the loop ends, and the final true opens the file for asynchronous writes.
            using (var fileStream = new FileStream(_DestinationFilePath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
            {
                do
                {
                    var bytesRead = await ReadAsyncWithTimeout(contentStream, buffer, 0, buffer.Length, cancellationToken);
                    
                    // Only a zero-byte read ends the loop; shorter reads are normal and are
                    // written as they come.
                    if (bytesRead == 0)
                    {
                        isMoreToRead = false;
                    }
                    else
                    {
                        await fileStream.WriteAsync(buffer, 0, bytesRead, cancellationToken);

                        totalBytesRead += bytesRead;
                        readCount += 1;

                        // Progress fires every 50 reads, at most 50 × 8192 = 409,600 bytes apart;
                        // a body ending between multiples gets no final progress event, so
                        // listeners learn of the end from DownloadCompleted.
                        if (readCount % 50 == 0)
                            TriggerProgressChanged(totalDownloadSize, totalBytesRead);
                    }
                }
                while (isMoreToRead);
            }

            // Raised only after the file stream is closed, so handlers can open the finished file.
            TriggerDownloadCompleted();
        }

        private void TriggerProgressChanged(long? totalDownloadSize, long totalBytesRead)
        {
            // Without subscribers nothing is computed or allocated.
            if (ProgressChanged == null)
                return;

            // Example: 409,600 of 1,000,000 bytes gives 40.96; with no known length the percentage
            // stays null.
            double? progressPercentage = null;
            if (totalDownloadSize.HasValue)
                progressPercentage = Math.Round((double)totalBytesRead / totalDownloadSize.Value * 100, 2);

            ProgressChanged(this, new HttpClientEventArgs(totalDownloadSize, totalBytesRead, progressPercentage));
        }

        private void TriggerDownloadCompleted()
        {
            DownloadCompleted?.Invoke();
        }
    }
}
