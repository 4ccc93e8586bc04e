/*
 * Wraps one HttpClient so every GET is resolved against the base address and refused unless it
 * stays on HTTPS with the same host and port and carries no user info. Redirects are not followed
 * by the handler but by the loop in SendAsync, which re-checks each Location the same way and
 * gives up after five hops. The caller owns each returned response and must dispose it.
 */
namespace Conflux.Launcher;
/// <summary>
/// Single HTTP entry point that validates the origin for every request and every redirect hop.
/// </summary>
public sealed class OriginHttpClient : IDisposable
{
    private readonly HttpClient client;

    public OriginHttpClient(Uri origin, HttpMessageHandler? handler = null)
    {
        BaseUri = origin;
        // Automatic redirects are switched off so each 3xx reaches the loop below and its target
        // can be checked; a handler passed in by the caller is used as it is.
        var innerHandler = handler ?? new HttpClientHandler { AllowAutoRedirect = false };
        // With an infinite timeout, requests end only through the caller's cancellation token.
        client = new HttpClient(innerHandler) { Timeout = Timeout.InfiniteTimeSpan };
        // Checks the origin itself, so the constructor throws InvalidDataException for a base
        // address that is not HTTPS or that carries user info.
        Resolve(origin.AbsoluteUri);
    }

    public Uri BaseUri { get; }

    public Uri Resolve(string url)
    {
        // A relative url is combined with BaseUri; an absolute url replaces it, so a plain HTTP
        // address, another host or another port fails here.
        if (!Uri.TryCreate(BaseUri, url, out var target) ||
            target.Scheme != Uri.UriSchemeHttps ||
            target.IdnHost != BaseUri.IdnHost ||
            target.Port != BaseUri.Port ||
            !string.IsNullOrEmpty(target.UserInfo))
        {
            throw new InvalidDataException("The update address is not trusted.");
        }
        return target;
    }

    public Task<HttpResponseMessage> GetAsync(string url, CancellationToken cancellationToken) =>
        SendAsync(url, null, cancellationToken);

    public Task<HttpResponseMessage> GetRangeAsync(string url, long from, long to, CancellationToken cancellationToken) =>
        SendAsync(url, new System.Net.Http.Headers.RangeHeaderValue(from, to), cancellationToken);

    private async Task<HttpResponseMessage> SendAsync(
        string url,
        System.Net.Http.Headers.RangeHeaderValue? range,
        CancellationToken cancellationToken)
    {
        var uri = Resolve(url);
        var hops = 0;
        while (true)
        {
            // A new request is built for each hop, and the same range header is sent to every hop.
            using var request = new HttpRequestMessage(HttpMethod.Get, uri);
            request.Headers.Range = range;
            // ResponseHeadersRead returns once headers arrive, leaving the body to be streamed by
            // the caller.
            var response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            var status = response.StatusCode;
            if (status is not (System.Net.HttpStatusCode.Moved or
                    System.Net.HttpStatusCode.Found or
                    System.Net.HttpStatusCode.SeeOther or
                    System.Net.HttpStatusCode.TemporaryRedirect or
                    System.Net.HttpStatusCode.PermanentRedirect))
            {
                try
                {
                    // Any status that is neither a listed redirect nor a success, 304 included,
                    // disposes the response and throws.
                    response.EnsureSuccessStatusCode();
                    return response;
                }
                catch
                {
                    response.Dispose();
                    throw;
                }
            }

            using (response)
            {
                // hops counts redirects already followed, so five are allowed and the sixth
                // throws; a redirect with no Location fails with the same message.
                if (hops >= 5 || response.Headers.Location is null)
                {
                    throw new InvalidDataException("The update server redirected too many times.");
                }
                // Location may be relative, so it is combined with the current hop's address
                // before the origin check.
                uri = Resolve(new Uri(uri, response.Headers.Location).AbsoluteUri);
            }
            hops++;
        }
    }

    public void Dispose() => client.Dispose();
}
