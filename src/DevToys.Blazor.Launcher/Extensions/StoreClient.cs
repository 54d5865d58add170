/*
 * Talks to an extension store over HTTPS, pinned to one validated origin. Small JSON queries go
 * through GetAsync, which applies a 30-second limit and a 4 MiB cap and unwraps an ok/data
 * envelope. DownloadAsync first checks a StoreVersion with ValidateVersion and confines its
 * download URL to the store path with Resource. It then streams the package to a new file while
 * counting bytes and hashing them with SHA-256.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Serialization;
using DevToys.Extensions;

namespace DevToys.Blazor.Launcher.Extensions;

public sealed class StoreClient : IDisposable
{
    /// <summary>
    /// Every JSON request is built under this prefix, and Resource rejects any download path
    /// outside it.
    /// </summary>
    const string Api="/tools/extension_store/api/";
    readonly HttpClient _http;readonly Uri _origin;
    public StoreClient(string origin,HttpMessageHandler? handler=null)
    {
        _origin=ValidateOrigin(origin);
        // Redirects are off, so a 3xx reply fails the 200 check instead of being followed
        // elsewhere. The 30-minute client timeout bounds downloads, while GetAsync adds its own
        // 30-second limit.
        _http=new HttpClient(handler??new HttpClientHandler{AllowAutoRedirect=false}){Timeout=TimeSpan.FromMinutes(30)};
    }
    public static Uri ValidateOrigin(string origin)
    {
        // The origin must be a bare https root: an origin with the path "/store", a query, a
        // fragment or user info is rejected, since AbsolutePath must be exactly "/".
        if(!Uri.TryCreate(origin,UriKind.Absolute,out var u)||u.Scheme!="https"||u.UserInfo.Length!=0||u.AbsolutePath!="/"||u.Query.Length!=0||u.Fragment.Length!=0)
            throw new ArgumentException("请填写真实的 HTTPS 源站地址，不带账号、路径、查询参数或片段。");
        return u;
    }
    public Uri Resource(string path)
    {
        // The path is checked both raw and after resolving against the origin. For example,
        // "/tools/extension_store/api/../x" passes the prefix test but normalises to
        // "/tools/extension_store/x" and is rejected.
        if(string.IsNullOrEmpty(path)||!path.StartsWith(Api,StringComparison.Ordinal)||path.Contains('\\')||
           !Uri.TryCreate(_origin,path,out var u)||u.Scheme!=_origin.Scheme||u.IdnHost!=_origin.IdnHost||u.Port!=_origin.Port||u.UserInfo.Length!=0||
           !u.AbsolutePath.StartsWith(Api,StringComparison.Ordinal)||u.Query.Length!=0||u.Fragment.Length!=0)
            throw new InvalidDataException("服务端资源地址不属于已配置的同源商店路径。");
        return u;
    }
    /// <summary>
    /// The page size is fixed at 24, and each text argument is escaped so it cannot add query
    /// parameters.
    /// </summary>
    public Task<StorePage?> BrowseAsync(string platform,string search,string category,int page,CancellationToken token) =>
        GetAsync<StorePage>($"extensions?platform={Uri.EscapeDataString(platform)}&search={Uri.EscapeDataString(search)}&category={Uri.EscapeDataString(category)}&page={page}&page_size=24",token);
    public async Task<string[]> CategoriesAsync(CancellationToken token) => (await GetAsync<CategoryList>("categories",token)).Items;
    public Task<StoreExtension?> DetailAsync(string id,CancellationToken token)
    {ExtensionContract.ValidateIdentity(id);return GetAsync<StoreExtension>("extensions/"+Uri.EscapeDataString(id),token);}
    public Task<StoreVersion?> CurrentAsync(string id,string platform,CancellationToken token)
    {ExtensionContract.ValidateIdentity(id);return GetAsync<StoreVersion>("extensions/"+Uri.EscapeDataString(id)+"/current?platform="+Uri.EscapeDataString(platform),token);}
    public Task<LauncherUpdateRelease?> LatestReleaseAsync(string platform,CancellationToken token) =>
        GetAsync<LauncherUpdateRelease>("toolbox/latest?platform="+Uri.EscapeDataString(platform),token);
    async Task<T> GetAsync<T>(string path,CancellationToken token)
    {
        // The linked source cancels on either the caller's token or 30 seconds, covering both the
        // headers and the whole body read.
        using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);timeout.CancelAfter(TimeSpan.FromSeconds(30));
        using var response=await _http.GetAsync(new Uri(_origin,Api+path),HttpCompletionOption.ResponseHeadersRead,timeout.Token);
        if(response.StatusCode!=HttpStatusCode.OK)throw new HttpRequestException($"商店请求失败：HTTP {(int)response.StatusCode}。",null,response.StatusCode);
        if(response.Content.Headers.ContentType?.MediaType!="application/json")throw new InvalidDataException("商店没有返回 JSON。");
        using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var body=new MemoryStream();var buffer=new byte[81920];int count;
        // The cap is checked before each write, so the buffered body never exceeds 4 MiB.
        while((count=await stream.ReadAsync(buffer,timeout.Token))!=0){if(body.Length+count>4*1024*1024)throw new InvalidDataException("商店响应超过 4 MiB。");body.Write(buffer,0,count);}
        var result=JsonSerializer.Deserialize<Envelope<T>>(body.ToArray(),ExtensionContract.Json);
        // A reply with ok false or data null fails here, so callers get data or an exception.
        if(result is null||!result.Ok||result.Data is null)throw new InvalidDataException("商店响应缺少有效的成功数据。");
        return result.Data;
    }
    public async Task DownloadAsync(StoreVersion version,string path,IProgress<ExtensionProgress> progress,CancellationToken token)
    {
        ValidateVersion(version);
        using var response=await _http.GetAsync(Resource(version.DownloadUrl),HttpCompletionOption.ResponseHeadersRead,token);
        if(response.StatusCode!=HttpStatusCode.OK)throw new HttpRequestException($"下载失败：HTTP {(int)response.StatusCode}。",null,response.StatusCode);
        if(response.Content.Headers.ContentType?.MediaType!="application/zip")throw new InvalidDataException("下载响应不是 ZIP。");
        var length=response.Content.Headers.ContentLength;
        // A missing Content-Length is allowed, because the loop below still enforces the declared
        // size.
        if(length!=null&&length.Value!=version.Size)throw new InvalidDataException("下载大小与版本记录不符。");
        // CreateNew throws if the target file already exists, so an existing file is never
        // overwritten.
        using var source=await response.Content.ReadAsStreamAsync(token);using var output=new FileStream(path,FileMode.CreateNew,FileAccess.Write,FileShare.None);
        using var hash=System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
        long received=0;int count;var buffer=new byte[81920];var clock=System.Diagnostics.Stopwatch.StartNew();
        while((count=await source.ReadAsync(buffer,token))!=0){received+=count;if(received>version.Size)throw new InvalidDataException("下载内容超出声明大小。");
            await output.WriteAsync(buffer.AsMemory(0,count),token);hash.AppendData(buffer,0,count);
            // Progress is reported at most about every 100 ms while downloading.
            if(clock.ElapsedMilliseconds>=100){progress.Report(new ExtensionProgress(received,version.Size,"正在下载扩展包"));clock.Restart();}
        }
        // Hex output is uppercase, so the comparison ignores case to accept lowercase checksums.
        if(received!=version.Size||!Convert.ToHexString(hash.GetHashAndReset()).Equals(version.Sha256,StringComparison.OrdinalIgnoreCase))throw new InvalidDataException("扩展包大小或 SHA-256 不匹配，已停止安装。");
        progress.Report(new ExtensionProgress(received,version.Size,"下载校验通过，正在检查扩展包"));
    }
    public static void ValidateVersion(StoreVersion version)
    {
        ExtensionContract.ValidateIdentity(version.ExtensionId);ExtensionContract.ValidateVersion(version.Version);
        // The size must be between 1 byte and 256 MiB, and the checksum must be exactly 64 hex
        // digits.
        if(version.Id<=0||version.Size<=0||version.Size>ExtensionContract.MaxPackageSize||version.Sha256==null||version.Sha256.Length!=64||version.Sha256.Any(c=>!Uri.IsHexDigit(c)))
            throw new InvalidDataException("服务端版本大小、校验值或身份无效。");
    }
    public void Dispose() => _http.Dispose();
    sealed record Envelope<T>(bool Ok,T? Data);sealed record CategoryList(string[] Items);
}

/// <summary>
/// Snake_case JSON names are mapped explicitly for the multiword fields.
/// </summary>
public sealed record StoreVersion(long Id,[property:JsonPropertyName("extension_id")]string ExtensionId,string Version,string Platform,long Size,string Sha256,
string Notes,[property:JsonPropertyName("published_at")]DateTimeOffset? PublishedAt,[property:JsonPropertyName("is_current")]bool IsCurrent,[property:JsonPropertyName("download_url")]string DownloadUrl,
[property:JsonPropertyName("schema_version")]int SchemaVersion);
