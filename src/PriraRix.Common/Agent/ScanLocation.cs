namespace PriraRix.Common.Agent;

/// <summary>
/// Where received scans are stored. The folder is <see cref="AgentConfig.Folder"/>: a folder name under the
/// user's Downloads (default "cylarelScan", i.e. <see cref="AgentPaths.ScanRoot"/>) or, once the user picked
/// another folder, its full path. WebDAV serves the folder itself; SFTP is rooted at its parent and printers
/// are registered with "/&lt;folder name&gt;", so a changed folder needs SFTP entries registered again.
/// </summary>
public static class ScanLocation
{
    /// <summary>The scan folder as configured now (full path).</summary>
    public static string Target()
    {
        var folder = AgentConfigStore.Read()?.Folder;
        if (string.IsNullOrWhiteSpace(folder)) return AgentPaths.ScanRoot;
        return Path.IsPathRooted(folder)
            ? Path.GetFullPath(folder)
            : Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", folder));
    }

    /// <summary>The folder the servers use now, without a trailing separator.</summary>
    public static string CurrentTarget() => Path.TrimEndingDirectorySeparator(Target());

    /// <summary>SFTP root directory: the parent of the scan folder (the folder itself when it has none).</summary>
    public static string SftpChrootRoot()
    {
        var target = CurrentTarget();
        return Path.GetDirectoryName(target) ?? target;
    }

    /// <summary>Folder path registered on the printer for SFTP, relative to <see cref="SftpChrootRoot"/>.</summary>
    public static string SftpRegisteredFolder()
    {
        var target = CurrentTarget();
        return Path.GetDirectoryName(target) is null ? "/" : "/" + Path.GetFileName(target);
    }

    /// <summary>
    /// Moves the scan location to <paramref name="dir"/>: creates it, checks that it is writable and saves it
    /// in the agent config. Returns (false, reason) and keeps the old location when that fails.
    /// </summary>
    public static (bool ok, string msg) Change(string dir)
    {
        if (string.IsNullOrWhiteSpace(dir)) return (false, "폴더를 선택해 주세요.");
        string full;
        try
        {
            full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
            Directory.CreateDirectory(full);
            var probe = Path.Combine(full, ".permcheck");
            File.WriteAllText(probe, "ok");
            File.Delete(probe);
        }
        catch (UnauthorizedAccessException)
        {
            return (false, "폴더에 쓸 권한이 없습니다.");
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or NotSupportedException)
        {
            return (false, ex.Message);
        }

        try
        {
            var config = AgentConfigStore.LoadOrCreate();
            config.Folder = full;
            AgentConfigStore.Save(config);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (false, "설정을 저장하지 못했습니다: " + ex.Message);
        }
        return (true, full);
    }
}
