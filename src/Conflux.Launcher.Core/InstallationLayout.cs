/*
 * Works out where a Conflux installation lives, starting from the launcher's "current" directory.
 * The path is first brought to its long-name, on-disk casing. The code then rejects any reparse
 * point on the path or its ancestors and chooses between a nested layout, where the root sits
 * above a "Launcher" folder, and a legacy layout, where the root is the launcher folder itself. It
 * uses installation-layout.json when that file exists, and otherwise looks for Update.exe, the
 * packages folder and a legacy game executable.
 */
using System.Text.Json.Serialization;

namespace Conflux.Launcher;

public sealed record InstallationLayout(
    string Root,
    string LauncherRoot,
    string GameRoot,
    string LegacyGameRoot)
{
    public const string MarkerFileName = "installation-layout.json";

    public static InstallationLayout Resolve(string launcherCurrentDirectory)
    {
        // Casing is normalized so that the "current" and "Launcher" name checks, and the roots
        // returned, match the names on disk.
        var current = OnDiskCasing(Path.TrimEndingDirectorySeparator(Path.GetFullPath(launcherCurrentDirectory)));
        if (!Directory.Exists(current)
            || !string.Equals(Path.GetFileName(current), "current", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The launcher is not in a supported installation.");
        }
        RejectReparseAncestors(current);

        var launcher = Path.GetDirectoryName(current)!;
        // Nested is only a first guess from the parent folder's name; the marker or a legacy
        // executable can override it below.
        var nested = string.Equals(Path.GetFileName(launcher), "Launcher", StringComparison.OrdinalIgnoreCase);
        var markerPath = Path.Combine(launcher, MarkerFileName);
        RejectReparseAncestors(markerPath);
        if (File.Exists(markerPath))
        {
            RejectReparseAncestors(markerPath);
            using var markerStream = File.OpenRead(markerPath);
            if (markerStream.Length > GameMetadataJson.MaximumBytes)
            {
                throw new InvalidDataException("Installation marker is too large.");
            }
            // The length was already checked against MaximumBytes, so the int cast cannot
            // overflow.
            var markerBytes = new byte[(int)markerStream.Length];
            markerStream.ReadExactly(markerBytes);
            using var document = GameMetadataJson.Parse(markerBytes);
            var marker = GameMetadataJson.Read<LayoutMarker>(
                document.RootElement,
                LauncherJson.Default.LayoutMarker,
                "schemaVersion", "packageId", "layout");
            // A "nested" marker is rejected when the parent is not named Launcher, while "legacy"
            // is accepted anywhere and forces nested to false.
            if (marker.SchemaVersion != 1 || marker.PackageId != "Conflux.Client" || marker.Layout is not ("nested" or "legacy")
                || (marker.Layout == "nested" && !nested))
            {
                throw new InvalidDataException("Installation marker is invalid.");
            }
            nested = marker.Layout == "nested";
        }
        else
        {
            // Without a marker, a legacy executable wins: Launcher\current\game\Conflux.exe makes
            // the layout legacy even under a folder named Launcher.
            var legacy = File.Exists(Path.Combine(current, "game", "Conflux.exe"));
            if (!File.Exists(Path.Combine(launcher, "Update.exe"))
                || !Directory.Exists(Path.Combine(launcher, "packages"))
                || (!nested && !legacy))
            {
                throw new InvalidDataException("Unrecognized launcher installation.");
            }
            if (legacy)
            {
                nested = false;
            }
        }

        // For example, C:\Apps\Conflux\Launcher\current gives root C:\Apps\Conflux and GameRoot
        // C:\Apps\Conflux\Game when nested, or root C:\Apps\Conflux\Launcher when legacy.
        var root = nested ? Path.GetDirectoryName(launcher)! : launcher;
        // The two comparisons catch a drive root written with or without its trailing separator,
        // such as "C:\" or "C:".
        if (string.Equals(Path.GetPathRoot(root), Path.TrimEndingDirectorySeparator(root), StringComparison.OrdinalIgnoreCase)
            || string.Equals(Path.GetPathRoot(root), root, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A drive root cannot be an installation.");
        }
        var gameRoot = Path.Combine(root, "Game");
        // These checks run after the root is chosen because gameRoot depends on it; paths that do
        // not exist yet pass.
        foreach (var path in new[] { launcher, gameRoot, Path.Combine(launcher, "packages"), Path.Combine(launcher, "Update.exe"), Path.Combine(current, "game") })
        {
            RejectReparseAncestors(path);
        }
        return new InstallationLayout(root, launcher, gameRoot, Path.Combine(current, "game"));
    }

    /// <summary>
    /// Walks up to the deepest ancestor that exists, collecting the missing names in remainder. It
    /// expands only that ancestor and then appends the rest, so C:\PROGRA~1\New\x with New missing
    /// becomes the long form of C:\PROGRA~1 plus New\x. Off Windows, or on any failure, the input
    /// comes back unchanged.
    /// </summary>
    internal static string ExpandShortNames(string fullPath)
    {
        try
        {
            var existing = fullPath;
            var remainder = "";
            while (!string.IsNullOrEmpty(existing)
                && !Directory.Exists(existing) && !File.Exists(existing))
            {
                var name = Path.GetFileName(existing);
                var parent = Path.GetDirectoryName(existing);
                if (string.IsNullOrEmpty(name) || parent == null)
                {
                    return fullPath;
                }
                remainder = remainder.Length == 0 ? name : Path.Combine(name, remainder);
                existing = parent;
            }
            if (string.IsNullOrEmpty(existing) || !OperatingSystem.IsWindows())
            {
                return fullPath;
            }
            var buffer = new System.Text.StringBuilder(1024);
            var written = GetLongPathNameW(existing, buffer, (uint)buffer.Capacity);
            // When the buffer is too small, the call returns the size it needs, so written >=
            // capacity means the result would be cut short.
            if (written == 0 || written >= buffer.Capacity)
            {
                return fullPath;
            }
            var expanded = buffer.ToString();
            return remainder.Length == 0 ? expanded : Path.Combine(expanded, remainder);
        }
        catch
        {
            return fullPath;
        }
    }

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode, SetLastError = true)]
    private static extern uint GetLongPathNameW(string shortPath, System.Text.StringBuilder longPath, uint bufferLength);

    /// <summary>
    /// Upper-cases the drive letter, then replaces each segment with the one directory entry that
    /// matches it ignoring case. After a segment cannot be resolved (zero or several matches,
    /// wildcard characters, or an IO or access error), canRecover stays false and every later
    /// segment is kept as given.
    /// </summary>
    public static string OnDiskCasing(string fullPath)
    {
        fullPath = ExpandShortNames(fullPath);
        var current = Path.GetPathRoot(fullPath)!;
        if (current.Length >= 2 && current[1] == ':')
        {
            current = char.ToUpperInvariant(current[0]) + current[1..];
        }
        var segments = fullPath[current.Length..]
            .Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar,
                   StringSplitOptions.RemoveEmptyEntries);
        var canRecover = true;
        foreach (var segment in segments)
        {
            string next;
            // Segments containing wildcards are skipped because the segment is passed as a search
            // pattern.
            if (canRecover && segment.IndexOfAny(['*', '?']) < 0)
            {
                try
                {
                    var matches = Directory.GetFileSystemEntries(current, segment)
                        .Select(Path.GetFileName)
                        .Where(name => string.Equals(name, segment, StringComparison.OrdinalIgnoreCase))
                        .ToArray();
                    if (matches.Length == 1)
                    {
                        next = matches[0]!;
                    }
                    else
                    {
                        canRecover = false;
                        next = segment;
                    }
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    canRecover = false;
                    next = segment;
                }
            }
            else
            {
                canRecover = false;
                next = segment;
            }
            current = Path.Combine(current, next);
        }
        return current;
    }

    /// <summary>
    /// Checks the path and every ancestor up to the root; not-found errors are skipped so paths not
    /// yet created pass, while other IO errors propagate.
    /// </summary>
    internal static void RejectReparseAncestors(string path)
    {
        for (string? current = path; current != null; current = Path.GetDirectoryName(current))
        {
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint)
                    != 0)
                {
                    throw new InvalidDataException(
                        "Reparse-point installation paths are not supported.");
                }
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }

    /// <summary>
    /// Resolve accepts only schemaVersion 1, packageId "Conflux.Client" and layout "nested" or
    /// "legacy".
    /// </summary>
    internal sealed record LayoutMarker(
        [property: JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: JsonPropertyName("packageId")] string PackageId,
        [property: JsonPropertyName("layout")] string Layout);
}
