namespace GDownloader
{
    public static class Helpers
    {
        /// <summary>
        /// The host that SearchHostsAsync last found; HasInternetAsync asks it.
        /// </summary>
        private static string? _host;

        /// <summary>
        /// Sends through AppConfig._http, whose own redirects are off. At most ten requests are
        /// sent, each built fresh by the factory, and a relative Location is resolved against the
        /// URL that returned it.
        /// </summary>
        public static async Task<HttpResponseMessage> SendWithRedirectAsync(Func<string, HttpRequestMessage> requestFactory, string url, HttpCompletionOption option, CancellationToken ct = default)
        {
            var currentUrl = url;
            for (var i = 0; i < 10; i++)
            {
                using var req = requestFactory(currentUrl);
                var resp = await AppConfig._http.SendAsync(req, option, ct).ConfigureAwait(false);
                if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400 && resp.Headers.Location != null)
                {
                    currentUrl = new Uri(new Uri(currentUrl), resp.Headers.Location).ToString();
                    resp.Dispose();
                    continue;
                }
                return resp;
            }
            throw new HttpRequestException("Too many redirects");
        }

        /// <summary>
        /// Returns the first host's URL for the file that answers a HEAD request with success, or
        /// null when none does.
        /// </summary>
        public static async Task<string?> SearchHostsAsync(List<string> hosts, string url)
        {
            foreach (var host in hosts)
            {
                var fileUrl = host.TrimEnd('/') + "/" + Uri.EscapeDataString(url);
                try
                {
                    using var resp = await SendWithRedirectAsync(u => new HttpRequestMessage(HttpMethod.Head, u), fileUrl, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                    if (resp.IsSuccessStatusCode)
                    {
                        _host = host;
                        return fileUrl;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or UriFormatException)
                {
                }
            }
            return null;
        }

        /// <summary>
        /// Whether the host that SearchHostsAsync chose answers at all within timeoutMs.
        /// </summary>
        public static async Task<bool> HasInternetAsync(int timeoutMs, CancellationToken ct)
        {
            if (_host is null)
                return false;

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(timeoutMs);
            try
            {
                using var resp = await AppConfig._http.SendAsync(new HttpRequestMessage(HttpMethod.Head, _host), cts.Token).ConfigureAwait(false);
                return true;
            }
            catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException)
            {
                return false;
            }
        }

        /// <summary>
        /// Decimal text of the CRC-32 of the first length bytes, the form of a Manifest.HashType.Crc32
        /// hash.
        /// </summary>
        public static string XXComputeHash(byte[] buffer, int length) => Crc32.Compute(buffer, 0, length).ToString();
    }
}
