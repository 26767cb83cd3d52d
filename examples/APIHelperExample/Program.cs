using APIHelper;

// Starts one job of each kind against the base URL given on the command line and prints each
// result once the job has written it.
if (args.Length < 2)
{
    Console.WriteLine("Usage: APIHelperExample <base-url> <file-name>");
    return 1;
}

var baseUrl = args[0].TrimEnd('/') + "/";
var fileUrl = baseUrl + args[1];

var downloadPath = Path.Combine(Path.GetTempPath(), args[1]);
var jobs = new (string Name, int Id)[]
{
    ("CallAPI GET", Helper.CallAPI(baseUrl, "page#1|q#hello world", "", "Get")),
    ("CallAPI POST", Helper.CallAPI(baseUrl, "Authorization#token123|user#demo", "secret", "Post")),
    ("CheckConnection", Helper.CheckConnection(baseUrl)),
    ("UrlGetFileSize", Helper.UrlGetFileSize(fileUrl)),
    ($"DownloadFile to {downloadPath}", Helper.DownloadFile(fileUrl, downloadPath)),
};

foreach (var (name, id) in jobs)
{
    // An empty result means pending, but also an empty response body, so the wait is capped.
    var deadline = DateTime.UtcNow.AddSeconds(10);
    string result;
    while ((result = Helper.GetApiResult(id)) == "" && DateTime.UtcNow < deadline)
        Thread.Sleep(100);
    var oneLine = result.ReplaceLineEndings(" ");
    Console.WriteLine($"{name} (job {id}): {(oneLine.Length > 100 ? oneLine[..100] + "..." : oneLine)}");
    Helper.ClearApiResult(id);
}

var host = new Uri(baseUrl).Host;
Console.WriteLine($"CheckConnection2 ({host}:80): {Helper.CheckConnection2(host)}");
Console.WriteLine($"CheckConnection3 ({host}): {Helper.CheckConnection3(host)}");
return 0;
