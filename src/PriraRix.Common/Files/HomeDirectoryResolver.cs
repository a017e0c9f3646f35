namespace PriraRix.Common.Files;

/// <summary>
/// Resolves a user's home directory under a configured root, rejecting any
/// value that would escape the root (e.g. via "..").
///
/// <c>userHomeDirectory</c> arrives from the identity provider unvalidated,
/// so it is untrusted input. Without this check, a crafted value like
/// "../../etc" would make the server create directories outside its
/// configured data root.
/// </summary>
public static class HomeDirectoryResolver
{
    /// <summary>
    /// Resolve and create a user's home directory under
    /// <paramref name="rootDirectory" />.
    /// </summary>
    /// <param name="rootDirectory">The server's configured data root.</param>
    /// <param name="userHomeDirectory">
    /// The identity provider's home_directory value, or null/blank when the
    /// provider did not send one.
    /// </param>
    /// <param name="usernameFallback">
    /// Used when <paramref name="userHomeDirectory" /> is null/blank.
    /// </param>
    /// <returns>The created, guaranteed-root-contained home directory.</returns>
    /// <exception cref="UnauthorizedAccessException">
    /// The resolved path escapes <paramref name="rootDirectory" />.
    /// </exception>
    public static string Resolve(
        string rootDirectory, string? userHomeDirectory, string usernameFallback)
    {
        // The root is made absolute before the check, so a relative root resolves against the
        // working directory. The root is created even if the check later throws.
        var rootFull = Path.GetFullPath(rootDirectory);
        Directory.CreateDirectory(rootFull);

        string candidate = string.IsNullOrWhiteSpace(userHomeDirectory)
            ? usernameFallback
            : userHomeDirectory;
        // GetFullPath collapses "..", and an absolute candidate such as "/etc" replaces the root
        // entirely. Both cases then fail the containment check.
        var homeFull = Path.GetFullPath(Path.Combine(rootFull, candidate));

        // The check runs before any directory is created, so nothing is made outside the root.
        if (!PathContains(rootFull, homeFull))
        {
            throw new UnauthorizedAccessException(
                $"Resolved home '{homeFull}' escapes root '{rootFull}'.");
        }

        Directory.CreateDirectory(homeFull);
        return homeFull;
    }

    /// <summary>
    /// Containment check with an explicit trailing-separator guard against
    /// prefix collisions (e.g. /data-evil vs /data), with an exact-match
    /// branch for root == home. Case-insensitive only on case-insensitive
    /// filesystems (Windows/macOS) — Linux must not treat /Data and /data
    /// as the same path.
    /// </summary>
    private static bool PathContains(string parent, string child)
    {
        // Trailing separators are trimmed, so "/data/" and "/data" compare equal.
        var trimmedParent = parent.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var trimmedChild = child.TrimEnd(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        var comparison = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        if (string.Equals(trimmedChild, trimmedParent, comparison))
        {
            return true;
        }
        // A root of "/" trims to "", so the prefix becomes "/" and still contains "/home".
        return trimmedChild.StartsWith(
            trimmedParent + Path.DirectorySeparatorChar, comparison);
    }
}
