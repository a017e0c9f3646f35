using PriraRix.Common;
using PriraRix.Common.Update;

namespace PriraRix.Tests.Common;

public class UpdateTests
{
    [Fact]
    public async Task UpdateCheckerReportsOnlyANewerVersion()
    {
        using var srv = new LocalBackend();
        var asm = typeof(UpdateTests).Assembly;
        var current = UpdateChecker.CurrentVersion(asm);

        srv.Answer("/api/public/updates/latest", """{"status":200,"code":"OK","content":{"latestVersion":"99.1.0","mandatory":true,"downloadUrl":"/api/public/downloads/upd-1","assetName":"x.sh"}}""");
        var r = await UpdateChecker.CheckAsync(asm, srv.BaseUrl);
        Assert.NotNull(r);
        Assert.Equal(current, r!.CurrentVersion);
        Assert.Equal("99.1.0", r.LatestVersion);
        Assert.True(r.Mandatory);

        // Same version written with a fourth part is not "newer".
        srv.Answer("/api/public/updates/latest", $$$"""{"status":200,"code":"OK","content":{"latestVersion":"{{{current}}}.0","mandatory":true}}""");
        Assert.Null(await UpdateChecker.CheckAsync(asm, srv.BaseUrl));
    }

    [Fact]
    public async Task DownloadResolverMakesRelativeUrlsAbsolute()
    {
        Assert.Equal("http://127.0.0.1:5080/api/public/downloads/a",
            PublicDownloadResolver.EnsureAbsoluteHttpUrl("http://127.0.0.1:5080", "/api/public/downloads/a"));
        Assert.Equal("https://cdn.example/f.zip",
            PublicDownloadResolver.EnsureAbsoluteHttpUrl("http://127.0.0.1:5080", "https://cdn.example/f.zip"));

        using var srv = new LocalBackend();
        srv.Answer("/api/public/downloads/a", """{"status":200,"code":"OK","content":{"downloadUrl":"/api/public/downloads/a/file","fileSizeBytes":12,"fileHashSha256":"ab"}}""");
        using var http = new HttpClient { BaseAddress = new Uri(srv.BaseUrl) };
        var res = await PublicDownloadResolver.ResolveAsync(http, "/api/public/downloads/a");
        Assert.Equal(srv.BaseUrl + "/api/public/downloads/a/file", res.DownloadUrl);
        Assert.Equal(12, res.FileSizeBytes);
        Assert.Equal("ab", res.FileHashSha256);
    }
}
