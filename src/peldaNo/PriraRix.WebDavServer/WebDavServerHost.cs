using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace PriraRix.WebDavServer;

/// <summary>
/// 스캔 수신용 WebDAV 서버(Kestrel, HTTPS 전용). StorageRoot 를 MountPath 와 LegacyMountPath 에 노출하고
/// 스캐너·WebDAV 클라이언트가 쓰는 메서드(OPTIONS, PROPFIND, MKCOL, PUT, GET, HEAD, DELETE, MOVE, COPY)를 처리한다.
/// 모든 경로는 StorageRoot 안으로 한정된다.
/// </summary>
public sealed class WebDavServerHost
{
    private const string Allowed = "OPTIONS, PROPFIND, MKCOL, PUT, GET, HEAD, DELETE, MOVE, COPY";
    private static readonly XNamespace Dav = "DAV:";

    private readonly WebDavServerOptions _options;
    private readonly string _root;
    private WebApplication? _app;

    public WebDavServerHost(WebDavServerOptions options)
    {
        _options = options;
        _root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(options.StorageRoot));
    }

    public async Task StartAsync(CancellationToken ct)
    {
        Directory.CreateDirectory(_root);
        var cert = LoadOrCreateCertificate(_options.Certificate);
        var builder = WebApplication.CreateEmptyBuilder(new WebApplicationOptions());
        builder.Services.AddSingleton<IHostLifetime, EmbeddedLifetime>();
        builder.WebHost.UseKestrelCore().ConfigureKestrel(k =>
        {
            k.Limits.MaxRequestBodySize = null; // 대용량 스캔(PDF/TIFF) 허용
            k.Listen(IPAddress.Parse(_options.BindAddress), _options.Port, l => l.UseHttps(cert));
        });
        _app = builder.Build();
        _app.Run(HandleAsync);
        await _app.StartAsync(ct).ConfigureAwait(false);
    }

    public async Task StopAsync(CancellationToken ct)
    {
        if (_app is null) return;
        try { await _app.StopAsync(ct).ConfigureAwait(false); }
        finally { await _app.DisposeAsync().ConfigureAwait(false); _app = null; }
    }

    private async Task HandleAsync(HttpContext ctx)
    {
        var req = ctx.Request;
        var res = ctx.Response;
        if (_options.EnableAuthentication && !IsAuthorized(req.Headers.Authorization.ToString()))
        {
            res.StatusCode = StatusCodes.Status401Unauthorized;
            res.Headers.WWWAuthenticate = "Basic realm=\"PriraRix\", charset=\"UTF-8\"";
            return;
        }

        var (mount, full) = Resolve(req.Path.Value);
        if (full is null) { res.StatusCode = StatusCodes.Status403Forbidden; return; }

        switch (req.Method.ToUpperInvariant())
        {
            case "OPTIONS":
                res.Headers["DAV"] = "1";
                res.Headers["MS-Author-Via"] = "DAV";
                res.Headers.Allow = Allowed;
                return;
            case "PROPFIND":
                await PropFindAsync(ctx, mount, full).ConfigureAwait(false);
                return;
            case "MKCOL":
                if (Exists(full)) res.StatusCode = StatusCodes.Status405MethodNotAllowed;
                else if (!Directory.Exists(Path.GetDirectoryName(full))) res.StatusCode = StatusCodes.Status409Conflict;
                else { Directory.CreateDirectory(full); res.StatusCode = StatusCodes.Status201Created; }
                return;
            case "PUT":
                if (Directory.Exists(full)) { res.StatusCode = StatusCodes.Status405MethodNotAllowed; return; }
                if (!Directory.Exists(Path.GetDirectoryName(full))) { res.StatusCode = StatusCodes.Status409Conflict; return; }
                var existed = File.Exists(full);
                await using (var fs = new FileStream(full, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true))
                    await req.Body.CopyToAsync(fs, ctx.RequestAborted).ConfigureAwait(false);
                res.StatusCode = existed ? StatusCodes.Status204NoContent : StatusCodes.Status201Created;
                return;
            case "GET":
            case "HEAD":
                if (!File.Exists(full))
                {
                    res.StatusCode = Directory.Exists(full) ? StatusCodes.Status405MethodNotAllowed : StatusCodes.Status404NotFound;
                    return;
                }
                var info = new FileInfo(full);
                res.ContentType = "application/octet-stream";
                res.ContentLength = info.Length;
                res.Headers.LastModified = info.LastWriteTimeUtc.ToString("R");
                if (HttpMethods.IsGet(req.Method)) await res.SendFileAsync(full, ctx.RequestAborted).ConfigureAwait(false);
                return;
            case "DELETE":
                res.StatusCode = full == _root ? StatusCodes.Status403Forbidden
                    : Exists(full) ? Deleted(full) : StatusCodes.Status404NotFound;
                return;
            case "MOVE":
            case "COPY":
                res.StatusCode = MoveOrCopy(req, full, move: req.Method.Equals("MOVE", StringComparison.OrdinalIgnoreCase));
                return;
            default:
                res.Headers.Allow = Allowed;
                res.StatusCode = StatusCodes.Status405MethodNotAllowed;
                return;
        }
    }

    /// <summary>Basic 인증 확인(UserName:Password, 고정 시간 비교).</summary>
    private bool IsAuthorized(string header)
    {
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return false;
        try
        {
            var given = Convert.FromBase64String(header[6..].Trim());
            return CryptographicOperations.FixedTimeEquals(given, Encoding.UTF8.GetBytes(_options.UserName + ":" + _options.Password));
        }
        catch (FormatException) { return false; }
    }

    /// <summary>URL 경로 → (사용한 마운트 접두어, StorageRoot 아래 실제 경로). 마운트 밖이거나 루트를 벗어나면 null.</summary>
    private (string Mount, string? Full) Resolve(string? urlPath)
    {
        var path = string.IsNullOrEmpty(urlPath) ? "/" : urlPath;
        foreach (var mount in new[] { _options.LegacyMountPath, _options.MountPath })
        {
            if (mount is null) continue;
            var m = "/" + mount.Trim('/');
            if (m == "/") return ("", Map(path));
            if (path.Equals(m, StringComparison.OrdinalIgnoreCase) || path.StartsWith(m + "/", StringComparison.OrdinalIgnoreCase))
                return (path[..m.Length], Map(path[m.Length..]));
        }
        return ("", null);
    }

    private string? Map(string relative)
    {
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.Combine(_root, relative.TrimStart('/'))));
        return full == _root || full.StartsWith(_root + Path.DirectorySeparatorChar) ? full : null;
    }

    private async Task PropFindAsync(HttpContext ctx, string mount, string full)
    {
        FileSystemInfo? self = File.Exists(full) ? new FileInfo(full) : Directory.Exists(full) ? new DirectoryInfo(full) : null;
        if (self is null) { ctx.Response.StatusCode = StatusCodes.Status404NotFound; return; }

        // Depth 0 = 자기 자신만, 1(및 infinity) = 바로 아래 항목까지
        var items = new List<FileSystemInfo> { self };
        if (self is DirectoryInfo dir && ctx.Request.Headers["Depth"].ToString() != "0") items.AddRange(dir.EnumerateFileSystemInfos());

        var xml = new XElement(Dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", Dav.NamespaceName),
            items.Select(i => new XElement(Dav + "response",
                new XElement(Dav + "href", Href(mount, i)),
                new XElement(Dav + "propstat",
                    new XElement(Dav + "prop",
                        new XElement(Dav + "displayname", i.Name),
                        new XElement(Dav + "resourcetype", i is DirectoryInfo ? new XElement(Dav + "collection") : null),
                        i is FileInfo f ? new XElement(Dav + "getcontentlength", f.Length) : null,
                        new XElement(Dav + "creationdate", i.CreationTimeUtc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'")),
                        new XElement(Dav + "getlastmodified", i.LastWriteTimeUtc.ToString("R"))),
                    new XElement(Dav + "status", "HTTP/1.1 200 OK")))));

        ctx.Response.StatusCode = StatusCodes.Status207MultiStatus;
        ctx.Response.ContentType = "application/xml; charset=utf-8";
        await ctx.Response.WriteAsync("<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" + xml, ctx.RequestAborted).ConfigureAwait(false);
    }

    private string Href(string mount, FileSystemInfo item)
    {
        var rel = Path.GetRelativePath(_root, item.FullName).Replace(Path.DirectorySeparatorChar, '/');
        var escaped = rel == "." ? "" : string.Join('/', rel.Split('/').Select(Uri.EscapeDataString));
        return mount + "/" + escaped + (item is DirectoryInfo && escaped.Length > 0 ? "/" : "");
    }

    /// <summary>MOVE/COPY — Destination 헤더(절대 URL 또는 경로)를 같은 마운트 규칙으로 풀어 StorageRoot 안에서만 처리.</summary>
    private int MoveOrCopy(HttpRequest req, string source, bool move)
    {
        var dest = req.Headers["Destination"].ToString();
        if (dest.Length == 0) return StatusCodes.Status400BadRequest;
        var destPath = Uri.UnescapeDataString(Uri.TryCreate(dest, UriKind.Absolute, out var uri) && !uri.IsFile ? uri.AbsolutePath : dest);
        var target = Resolve(destPath).Full;
        // 대상이 원본 자신·그 안쪽·그 상위 폴더면 거부 — 상위 폴더를 덮어쓰면 원본까지 지워진다
        if (target is null || target == _root || target == source || target.StartsWith(source + Path.DirectorySeparatorChar)
            || source.StartsWith(target + Path.DirectorySeparatorChar))
            return StatusCodes.Status403Forbidden;
        if (!Exists(source)) return StatusCodes.Status404NotFound;
        if (!Directory.Exists(Path.GetDirectoryName(target))) return StatusCodes.Status409Conflict;

        var existed = Exists(target);
        if (existed && req.Headers["Overwrite"].ToString().Equals("F", StringComparison.OrdinalIgnoreCase))
            return StatusCodes.Status412PreconditionFailed;
        if (existed) Deleted(target);

        if (Directory.Exists(source))
        {
            if (move) Directory.Move(source, target); else CopyDirectory(source, target);
        }
        else if (move) File.Move(source, target);
        else File.Copy(source, target);
        return existed ? StatusCodes.Status204NoContent : StatusCodes.Status201Created;
    }

    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var dir in Directory.GetDirectories(from)) CopyDirectory(dir, Path.Combine(to, Path.GetFileName(dir)));
    }

    private static bool Exists(string path) => File.Exists(path) || Directory.Exists(path);

    private static int Deleted(string path)
    {
        if (Directory.Exists(path)) Directory.Delete(path, recursive: true); else File.Delete(path);
        return StatusCodes.Status204NoContent;
    }

    /// <summary>에이전트 호스트 안에서 도는 서버 — Ctrl+C/SIGTERM 같은 프로세스 신호는 에이전트 호스트가 처리한다.</summary>
    private sealed class EmbeddedLifetime : IHostLifetime
    {
        public Task WaitForStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    }

    /// <summary>인증서 로드. 파일이 없으면 SubjectName 으로 자체 서명 인증서를 만들어 Password 로 저장한다.</summary>
    private static X509Certificate2 LoadOrCreateCertificate(CertificateOptions options)
    {
        if (!File.Exists(options.Path))
        {
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + options.SubjectName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(new OidCollection { new Oid("1.3.6.1.5.5.7.3.1") }, false));
            using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(options.Path))!);
            File.WriteAllBytes(options.Path, created.Export(X509ContentType.Pfx, options.Password));
        }
        return X509CertificateLoader.LoadPkcs12FromFile(options.Path, options.Password);
    }
}
