/*
 * Adapts Velopack's file downloader interface to an OriginHttpClient. Small payloads are read
 * whole into memory under a short timeout, and DownloadString decodes them as UTF-8. Large files
 * are streamed to disk under a long deadline, with percentage progress reported as the data
 * arrives.
 */
namespace Conflux.Launcher;

using System.IO;
using System.Net.Http;
using Velopack.Sources;

sealed class OriginFileDownloader : IFileDownloader
{
    OriginHttpClient http;

    public OriginFileDownloader(OriginHttpClient http) => this.http = http;

    public async Task<byte[]> DownloadBytes(string url,
        IDictionary<string, string>? headers = null, double timeout = 30)
    {
        // The caller's timeout is capped at 15 seconds, so the default 30 becomes 15 and a 10
        // stays 10; one token covers both the request and the body read.
        using var cancellation = new CancellationTokenSource(
            TimeSpan.FromSeconds(Math.Min(timeout, 15)));
        using var response = await http.GetAsync(url, cancellation.Token)
            .ConfigureAwait(false);
        return await response.Content.ReadAsByteArrayAsync(cancellation.Token)
            .ConfigureAwait(false);
    }

    public async Task<string> DownloadString(string url,
        IDictionary<string, string>? headers = null, double timeout = 30)
    {
        var bytes = await DownloadBytes(url, headers, timeout).ConfigureAwait(false);
        return System.Text.Encoding.UTF8.GetString(bytes);
    }

    public async Task DownloadFile(string url, string targetFile,
        Action<int>? progress = null, IDictionary<string, string>? headers = null,
        double timeout = 30, CancellationToken cancelToken = default)
    {
        // The artefacts are large; allow them a long deadline to finish.
        using var deadline = new CancellationTokenSource(TimeSpan.FromMinutes(30));
        // Either the caller's token or the 30-minute deadline cancels the request, the reads, the
        // writes and the flush.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(
            cancelToken, deadline.Token);
        using var response = await http.GetAsync(url, linked.Token)
            .ConfigureAwait(false);
        using var input = await response.Content.ReadAsStreamAsync(linked.Token)
            .ConfigureAwait(false);
        using var output = new FileStream(targetFile, FileMode.Create,
            FileAccess.Write, FileShare.None, 81920, useAsync: true);

        var buffer = new byte[81920];
        var transferred = 0L;
        // Progress starts at 0 and stays at most 99 while copying, so 100 is reported only after
        // the flush succeeds.
        progress?.Invoke(0);
        while (true)
        {
            var count = await input.ReadAsync(buffer, linked.Token)
                .ConfigureAwait(false);
            if (count == 0) break;
            await output.WriteAsync(buffer.AsMemory(0, count), linked.Token)
                .ConfigureAwait(false);
            transferred += count;
            // With no Content-Length, or a zero one, only 0 and 100 are reported; otherwise 50 of
            // 200 bytes gives 25.
            if (response.Content.Headers.ContentLength is { } total && total > 0)
                progress?.Invoke((int)Math.Min(99L, transferred * 100 / total));
        }
        await output.FlushAsync(linked.Token).ConfigureAwait(false);
        progress?.Invoke(100);
    }
}
