namespace PriraRix.Common.Printing;

/// <summary>
/// Windows Print driver INF 경로/파일명을 ASCII로 재구성.
/// pnputil은 한글 경로·파일명을 잘못 해석하는 경우가 있어
/// INF와 참조 파일을 ASCII work dir로 mirror 복사한다.
/// </summary>
public static class WindowsDriverPathHelper
{
    /// <summary>경로 구성요소에 비 ASCII가 하나라도 있으면 true</summary>
    public static bool ContainsNonAscii(string path)
    {
        foreach (var ch in path)
        {
            if (ch > 127) return true;
        }
        return false;
    }

    /// <summary>경로 구성요소(폴더/파일명) 하나가 ASCII만이면 그대로, 아니면 sN 형태로 치환.
    /// 한 트리를 옮길 때는 같은 <paramref name="rename"/> 를 넘겨야 서로 다른 이름이 같은 sN 이 되지 않는다.</summary>
    public static string MapRelativePathToAscii(string relativePath, Dictionary<string, string>? rename = null)
    {
        if (string.IsNullOrEmpty(relativePath)) return relativePath;

        rename ??= new Dictionary<string, string>();

        var segments = relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        for (int i = 0; i < segments.Length; i++)
        {
            var seg = segments[i];
            if (seg.Length == 0) continue;
            if (IsAsciiSegment(seg)) continue;
            if (!rename.TryGetValue(seg, out var mapped))
            {
                mapped = $"s{rename.Count}";
                rename[seg] = mapped;
            }
            segments[i] = mapped;
        }

        return string.Join(Path.DirectorySeparatorChar, segments.Where(s => s.Length > 0));
    }

    private static bool IsAsciiSegment(string segment)
    {
        foreach (var ch in segment)
        {
            if (ch > 127) return false;
        }
        return true;
    }

    /// <summary>
    /// 원본 INF 트리를 workDir/_pkg/로 mirror 복사 하고 ASCII-safe 경로로 반환.
    /// 반환 값은 항상 ASCII 경로를 가리키는 Mirrored INF.
    /// </summary>
    public static string MirrorTreeToAsciiPkg(string workDir, string infPath)
    {
        var pkgDir = Path.Combine(workDir, "_pkg");
        if (Directory.Exists(pkgDir)) Directory.Delete(pkgDir, recursive: true);
        Directory.CreateDirectory(pkgDir);

        var originalRel = Path.GetRelativePath(workDir, infPath);
        string? mirroredInf = null;
        var rename = new Dictionary<string, string>();

        foreach (var src in Directory.EnumerateFiles(workDir, "*", SearchOption.AllDirectories))
        {
            if (src.StartsWith(pkgDir, StringComparison.OrdinalIgnoreCase))
                continue;

            var rel = Path.GetRelativePath(workDir, src);
            var mappedRel = MapRelativePathToAscii(rel, rename);
            var dstPath = Path.Combine(pkgDir, mappedRel);
            var dstDir = Path.GetDirectoryName(dstPath);
            if (!string.IsNullOrEmpty(dstDir)) Directory.CreateDirectory(dstDir);
            File.Copy(src, dstPath, overwrite: true);

            if (string.Equals(rel, originalRel, StringComparison.OrdinalIgnoreCase))
                mirroredInf = dstPath;
        }

        return mirroredInf ?? throw new InvalidOperationException("INF mirror 복사 후 경로를 찾을 수 없습니다.");
    }
}
