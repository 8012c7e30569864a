/*
 * Streams one URL into a file in 16 KB chunks through the shared web client, reports progress to a
 * long operation and stops when that operation is cancelled. Start is called before any work and
 * Done in every outcome, so followers of the operation always see it begin and end.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Valvavan.Infrastructure;
using Valvavan.SDK.Web;

namespace Valvavan.SDK
{
    /// <summary> Downloads a file as a long operation, with its progress and cancellation. </summary>
    public class FileDownloader : Logger
    {
        readonly LongOperation longOperation;
        readonly string url;

        public FileDownloader(ILog log, LongOperation longOperation, string url)
            : base(nameof(FileDownloader), log)
        {
            this.longOperation = longOperation;
            this.url = url;
        }

        /// <summary>
        /// Errors end up in the long operation. The file is created first, so that whoever checks
        /// it when the operation completes always finds one; a cancelled download deletes it.
        /// </summary>
        public async Task RunAsync(string filePath)
        {
            longOperation.Start();
            try
            {
                using (var output = File.Create(filePath))
                using (var response = await WebApiClient.Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, longOperation.CancellationToken))
                {
                    response.EnsureSuccessStatusCode();
                    // Without a Content-Length header, total stays 0 and progress only jumps to
                    // 100 at the end.
                    long total = response.Content.Headers.ContentLength ?? 0;
                    long received = 0;
                    byte[] buffer = new byte[16 * 1024];

                    using (var input = await response.Content.ReadAsStreamAsync(longOperation.CancellationToken))
                    {
                        int count;
                        while ((count = await input.ReadAsync(buffer, 0, buffer.Length, longOperation.CancellationToken)) > 0)
                        {
                            await output.WriteAsync(buffer, 0, count, longOperation.CancellationToken);
                            received += count;
                            if (total > 0)
                                longOperation.Progress = received * 100d / total;
                        }
                    }
                }

                longOperation.Progress = 100;
            }
            catch (OperationCanceledException)
            {
                longOperation.ErrorCode = ValvavanErrorCode.Cancelled;
                // The using blocks have already closed the file, so it can be deleted here; any
                // other failure leaves the partial file in place.
                File.Delete(filePath);
            }
            catch (Exception ex)
            {
                WriteLine(ex);
                longOperation.ErrorCode = ValvavanErrorCode.Failed;
                longOperation.ErrorMessage = ex.FlattenMessage();
            }
            finally
            {
                longOperation.Done();
            }
        }
    }
}
