// Stand-in for the host's downloader, not the host itself: downloads over HTTP with one shared
// HttpClient.
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;

namespace HostInterfaces.Adapters
{
    /// <summary>Downloads over HTTP; no proxy, default timeout.</summary>
    public sealed class HttpDownloader : IDownloaderV1
    {
        private static readonly HttpClient Client = new HttpClient();

        /// <summary>The response body, or None on any failure or a non-success status.</summary>
        public FSharpOption<byte[]> DownloadByteArray(Uri uri)
        {
            try {
                return FSharpOption<byte[]>.Some(Client.GetByteArrayAsync(uri).GetAwaiter().GetResult());
            }
            catch (Exception) {
                return null;
            }
        }

        /// <summary>
        /// Downloads url to destPath when the returned async runs, under its cancellation token.
        /// Gives Some((false, null)) on success, Some((true, null)) when the transfer is cancelled
        /// (the HttpClient timeout included) and Some((false, exception)) on any other failure (a
        /// non-success status included). Cancelling the async itself cancels it the F# way.
        /// progress is never called: DownloadProgressChangedEventArgs has no public constructor.
        /// </summary>
        public FSharpAsync<FSharpOption<Tuple<bool, Exception>>> DownloadFile(string url, string destPath, FSharpFunc<DownloadProgressChangedEventArgs, Unit> progress)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind(FSharpAsync.CancellationToken,
                FSharpFunc<CancellationToken, FSharpAsync<FSharpOption<Tuple<bool, Exception>>>>.FromConverter(token => FSharpAsync.AwaitTask(Download(url, destPath, token))));
        }

        private static async Task<FSharpOption<Tuple<bool, Exception>>> Download(string url, string destPath, CancellationToken token)
        {
            try {
                using (HttpResponseMessage response = await Client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) {
                    response.EnsureSuccessStatusCode();
                    using (Stream source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
                    using (FileStream target = File.Create(destPath)) {
                        await source.CopyToAsync(target, token).ConfigureAwait(false);
                    }
                }
                return FSharpOption<Tuple<bool, Exception>>.Some(Tuple.Create(false, (Exception)null));
            }
            catch (OperationCanceledException) {
                return FSharpOption<Tuple<bool, Exception>>.Some(Tuple.Create(true, (Exception)null));
            }
            catch (Exception ex) {
                return FSharpOption<Tuple<bool, Exception>>.Some(Tuple.Create(false, ex));
            }
        }
    }
}
