/*
 * Runs HTTP calls, reachability checks, file downloads and size lookups in the background, giving
 * each caller a numeric ticket to poll for a result string. Each public starter method takes the
 * next id from a shared counter, seeds the result map with "" and queues a closure. One background
 * thread drains the queue and starts a task per job, and a semaphore lets up to five jobs run at
 * once. Each job writes its outcome into the shared map under its id, where GetApiResult reads it
 * until ClearApiResult removes it. CheckConnection2 and CheckConnection3 instead block and return
 * their answer directly.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace APIHelper
{
    public class Helper
    {
        private static readonly HttpClient _client;
        /// <summary>
        /// Caps concurrently executing jobs at five; extra tasks wait asynchronously, so jobs may
        /// start in a different order than they were queued.
        /// </summary>
        private static readonly SemaphoreSlim _parallel = new SemaphoreSlim(5);
        /// <summary>
        /// Unbounded queue fed by the public starter methods and consumed only by WorkerLoop.
        /// </summary>
        private static readonly BlockingCollection<Action> _jobs = new BlockingCollection<Action>();
        private static Thread _worker;
        /// <summary>
        /// Incremented with Interlocked so concurrent callers each get a distinct id; the first id
        /// handed out is 1.
        /// </summary>
        private static int _jobCounter = 0;
        /// <summary>
        /// Maps ticket id to result text, with "" meaning still pending; entries stay until
        /// ClearApiResult removes them.
        /// </summary>
        private static readonly ConcurrentDictionary<long, string> _apiResults = new ConcurrentDictionary<long, string>();

        private static void WorkerLoop()
        {
            // Blocks while the queue is empty and never finishes, since nothing calls
            // CompleteAdding.
            foreach (var job in _jobs.GetConsumingEnumerable())
            {
                // The task is not awaited, so this thread goes straight back to taking the next
                // job; the semaphore, not this loop, limits parallelism.
                _ = Task.Run(async () =>
                {
                    await _parallel.WaitAsync();
                    try
                    {
                        // A job that throws still reaches the finally, so its slot is released and
                        // the pool does not shrink.
                        job();
                    }
                    catch
                    {
                    }
                    finally
                    {
                        _parallel.Release();
                    }
                });
            }
        }

        /// <summary>
        /// Runs once before the first member access, so the worker is consuming before any job can
        /// be queued.
        /// </summary>
        static Helper()
        {
            _worker = new Thread(WorkerLoop);
            // Background thread, so it does not keep the process alive on exit.
            _worker.IsBackground = true;
            _worker.Start();

            System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
            var handler = new HttpClientHandler
            {
                Proxy = null,
                UseProxy = false
            };
            _client = new HttpClient(handler);
            // The shared client bypasses any proxy, and this timeout applies to every request sent
            // through it, including each redirect hop and download.
            _client.Timeout = TimeSpan.FromSeconds(5);
        }

        /// <summary>
        /// Builds a GET or POST from a pipe-separated parameter string, sends it, and stores the
        /// body, "TIMEOUT" or "ERROR" under id.
        /// </summary>
        private static void CallApiInternal(string url, string apiParams, string key, string method, int id)
        {
            try
            {
                Dictionary<string, string> parsed = new Dictionary<string, string>();
                if (!string.IsNullOrEmpty(apiParams))
                {
                    // Example: "a#1|b#x#y|c" gives a=1 and b=x#y; "c" has no '#' so it is dropped,
                    // and a repeated key keeps its last value.
                    foreach (var item in apiParams.Split('|'))
                    {
                        var parts = SplitStr(item);
                        if (parts.Count == 2)
                        {
                            parsed[parts[0]] = parts[1];
                        }
                    }
                }

                HttpRequestMessage request;

                // Any method text other than "Post" in any letter case is sent as GET.
                if (method.Equals("Post", StringComparison.OrdinalIgnoreCase))
                {
                    request = new HttpRequestMessage(HttpMethod.Post, url);

                    if (parsed.ContainsKey("Authorization"))
                    {
                        string authKey = parsed["Authorization"];
                        string bearerAuth = "Bearer " + authKey;
                        request.Headers.Add("Authorization", bearerAuth);
                        // A fresh GUID per request is signed with the auth value, so Identity
                        // differs on every call even for the same key: it is the lowercase hex
                        // HMAC-SHA256, keyed with key, of authKey followed by the GUID text.
                        string dynamicData = Guid.NewGuid().ToString();
                        request.Headers.Add("DynamicData", dynamicData);
                        string identity = ComputeHash(authKey + dynamicData, key);
                        request.Headers.Add("Identity", identity);
                    }

                    // All parsed pairs, Authorization included, are also sent as the form body.
                    request.Content = new FormUrlEncodedContent(parsed);
                }
                else
                {
                    string query = string.Join("&", parsed.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));
                    string fullUrl = url;
                    if (!string.IsNullOrEmpty(query))
                        fullUrl += (url.Contains("?") ? "&" : "?") + query;

                    request = new HttpRequestMessage(HttpMethod.Get, fullUrl);
                }

                using (request)
                using (var response = _client.SendAsync(request).GetAwaiter().GetResult())
                {
                    // The body is stored whatever the status code, so an error page reads like any
                    // other result.
                    string content = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    _apiResults[id] = content;
                }
            }
            catch (TaskCanceledException)
            {
                // The client timeout surfaces as TaskCanceledException, which is caught before the
                // general handler.
                _apiResults[id] = "TIMEOUT";
            }
            catch (Exception)
            {
                _apiResults[id] = "ERROR";
            }
        }

        public static int CallAPI(string url, string apiParams, string key, string method)
        {
            // The entry is seeded with "" before the job is queued, so it exists while the job is
            // pending.
            int id = Interlocked.Increment(ref _jobCounter);
            _apiResults[id] = "";
            _jobs.Add(() => CallApiInternal(url, apiParams, key, method, id));
            return id;
        }

        private static List<string> SplitStr(string inputStr)
        {
            // Splits only at the first '#', returning one element when there is none; an empty
            // side is kept, so "#v" gives "" and "v".
            int index = inputStr.IndexOf('#');
            List<string> result = new List<string>();
            if (index >= 0)
            {
                string first = inputStr.Substring(0, index);
                string second = inputStr.Substring(index + 1);
                result.Add(first);
                result.Add(second);
            }
            else
            {
                result.Add(inputStr);
            }
            return result;
        }

        private static string ComputeHash(string value, string key)
        {
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                // BitConverter yields dash-separated uppercase pairs; removing dashes and
                // lowercasing leaves 64 hex characters.
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(value))).Replace("-", "").ToLower();
            }
        }

        private static void CheckConnectionInternal(string url, int id)
        {
            try
            {
                var request = new HttpRequestMessage(HttpMethod.Head, url);
                using (var response = _client.SendAsync(request).GetAwaiter().GetResult())
                {
                    // Any response other than 408, including 404 or 500, counts as reachable and
                    // gives "1".
                    string result = (response.StatusCode == System.Net.HttpStatusCode.RequestTimeout) ? "0" : "1";
                    _apiResults[id] = result;
                }
            }
            catch (TaskCanceledException)
            {
                _apiResults[id] = "TIMEOUT";
            }
            catch (Exception)
            {
                _apiResults[id] = "ERROR";
            }
        }

        public static int CheckConnection(string url)
        {
            int id = Interlocked.Increment(ref _jobCounter);
            _apiResults[id] = "";
            _jobs.Add(() => CheckConnectionInternal(url, id));
            return id;
        }

        /// <summary>
        /// Blocks the caller up to three seconds while trying a TCP connect to port 80 of the given
        /// host; "1" only if the connect completed in that time.
        /// </summary>
        public static string CheckConnection2(string url)
        {
            using (var client = new System.Net.Sockets.TcpClient())
            {
                var result = client.BeginConnect(url, 80, null, null);
                var success = result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(3));
                return success && client.Connected ? "1" : "0";
            }
        }

        public static string CheckConnection3(string ipAddress)
        {
            try
            {
                using (var ping = new System.Net.NetworkInformation.Ping())
                {
                    // 3000 ms timeout; any status other than Success gives "0", while an exception
                    // gives "ERROR".
                    var reply = ping.Send(ipAddress, 3000);
                    return (reply.Status == System.Net.NetworkInformation.IPStatus.Success) ? "1" : "0";
                }
            }
            catch (Exception)
            {
                return "ERROR";
            }
        }

        private static void DownloadFileInternal(string url, string outputPath, int id)
        {
            // The download goes to a sibling ".tmp" file and replaces outputPath only after a full
            // copy, so a failed download leaves an existing file as it was.
            string tempPath = outputPath + ".tmp";

            try
            {
                using (var fileStream = new System.IO.FileStream(tempPath, System.IO.FileMode.Create, System.IO.FileAccess.Write, System.IO.FileShare.None, 65536, System.IO.FileOptions.SequentialScan))
                using (var response = SendWithRedirect(
                        u => new HttpRequestMessage(HttpMethod.Get, u),
                        url,
                        System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    // Non-2xx throws here, which takes the failure path and yields "-1".
                    response.EnsureSuccessStatusCode();
                    using (var contentStream = response.Content.ReadAsStreamAsync().GetAwaiter().GetResult())
                    {
                        contentStream.CopyTo(fileStream, 65536);
                    }
                }

                // Runs after the using block has closed the temp stream, which was opened with
                // FileShare.None and would otherwise block the move.
                if (System.IO.File.Exists(outputPath))
                    System.IO.File.Delete(outputPath);
                System.IO.File.Move(tempPath, outputPath);

                _apiResults[id] = "0";
            }
            catch
            {
                try { if (System.IO.File.Exists(tempPath)) System.IO.File.Delete(tempPath); } catch { }
                _apiResults[id] = "-1";
            }
        }

        public static int DownloadFile(string url, string outputPath)
        {
            int id = Interlocked.Increment(ref _jobCounter);
            _apiResults[id] = "";
            _jobs.Add(() => DownloadFileInternal(url, outputPath, id));
            return id;
        }

        /// <summary>
        /// Follows up to ten 3xx responses that carry a Location header, building a fresh request
        /// per hop because a sent HttpRequestMessage cannot be sent again; a 3xx without Location
        /// is returned as is, and the caller owns the returned response.
        /// </summary>
        private static HttpResponseMessage SendWithRedirect(Func<string, HttpRequestMessage> requestFactory, string url, HttpCompletionOption option)
        {
            string currentUrl = url;
            for (int i = 0; i < 10; i++)
            {
                var req = requestFactory(currentUrl);
                var resp = _client.SendAsync(req, option).GetAwaiter().GetResult();
                if ((int)resp.StatusCode >= 300 && (int)resp.StatusCode < 400 && resp.Headers.Location != null)
                {
                    currentUrl = resp.Headers.Location.IsAbsoluteUri
                        ? resp.Headers.Location.ToString()
                        : new Uri(new Uri(currentUrl), resp.Headers.Location).ToString();
                    resp.Dispose();
                    req.Dispose();
                    continue;
                }
                return resp;
            }
            // Reached after ten consecutive redirects.
            throw new HttpRequestException("Too many redirects");
        }

        private static void UrlGetFileSizeInternal(string url, int Id)
        {
            try
            {
                // ResponseHeadersRead lets the size come from the headers without reading the
                // body.
                using (var response = SendWithRedirect(
                        u => new HttpRequestMessage(HttpMethod.Get, u),
                        url,
                        System.Net.Http.HttpCompletionOption.ResponseHeadersRead))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        var contentLength = response.Content.Headers.ContentLength;
                        // A missing Content-Length reads as "-1", the same as failure;
                        // Content-Length 1048576 gives "1048576".
                        long size = contentLength ?? -1;
                        _apiResults[Id] = size.ToString();
                        return;
                    }
                }
            }
            catch
            {
                _apiResults[Id] = "-1";
            }
            // Reached for non-success responses and after the catch.
            _apiResults[Id] = "-1";
        }

        public static int UrlGetFileSize(string url)
        {
            int id = Interlocked.Increment(ref _jobCounter);
            _apiResults[id] = "";
            _jobs.Add(() => UrlGetFileSizeInternal(url, id));
            return id;
        }

        /// <summary>
        /// Returns "" both for pending jobs and for ids never issued or already cleared.
        /// </summary>
        public static string GetApiResult(int id)
        {
            if (_apiResults.TryGetValue(id, out string result))
            {
                return result;
            }
            return "";
        }

        public static void ClearApiResult(int id)
        {
            // Removing an absent id does nothing.
            _apiResults.TryRemove(id, out _);
        }
    }
}
