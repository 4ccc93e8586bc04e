/*
 * Checks a folder chosen in Setup and classifies it as a new install target or an existing Conflux
 * install, in either the nested layout (launcher under "Launcher") or the legacy layout (launcher
 * files directly in the folder). Validate canonicalizes the input with CanonicalRoot, then
 * requires launcher identity through HasIdentity and a matching layout marker. It then rejects
 * foreign entries and reparse points and probes that a file can be written. Every rejection throws
 * InvalidDataException carrying a user-facing message.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Conflux.Launcher;

namespace Conflux.Setup;

/// <param name="Existing">The selected folder already contains our install.</param>
/// <param name="Legacy">Migrate exactly the historical layout in the folder itself.</param>
public sealed record SetupDestination(string Root, string LauncherRoot, bool Existing, bool Legacy)
{
    /// <summary>
    /// The game always lives at Root\Game, while the launcher's copy is under
    /// LauncherRoot\current\game; for a nested D:\Conflux that gives launcher D:\Conflux\Launcher
    /// and game D:\Conflux\Game.
    /// </summary>
    public InstallationLayout Layout => new(
        Root, LauncherRoot, Path.Combine(Root, "Game"),
        Path.Combine(LauncherRoot, "current", "game"));

    public static SetupDestination Validate(string input)
    {
        var root = CanonicalRoot(input);
        Safe(root);

        // A missing or empty folder counts as a fresh install and always gets the nested layout.
        if (!Directory.Exists(root) || !Directory.EnumerateFileSystemEntries(root).Any())
        {
            EnsureWritableParent(root);
            return new SetupDestination(root, Path.Combine(root, "Launcher"), Existing: false, Legacy: false);
        }

        // Identity found at the folder itself means legacy; otherwise it must be found in the
        // Launcher subfolder.
        var candidate = HasIdentity(root) ? root : Path.Combine(root, "Launcher");
        if (!HasIdentity(candidate))
        {
            throw new InvalidDataException("Choose an empty folder or an existing Conflux installation.");
        }
        var legacy = candidate.Equals(root, StringComparison.OrdinalIgnoreCase);
        // A legacy install whose game executable already exists must have bridge-migration.json
        // before Setup may take it over.
        if (legacy && File.Exists(Path.Combine(candidate, "current", "game", "Conflux.exe")))
        {
            if (!File.Exists(Path.Combine(candidate, "bridge-migration.json")))
            {
                throw new InvalidDataException("Open your existing Conflux launcher to receive the compatibility bridge first, then retry Setup. Your current game has not been changed.");
            }
        }
        var marker = Path.Combine(candidate, "installation-layout.json");
        if (File.Exists(marker))
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(marker));
            var value = document.RootElement;
            // The marker must name schema 1, the package, and the same layout implied by where the
            // identity was found, so a nested marker in a legacy folder is rejected.
            if (
                value.GetProperty("schemaVersion").GetInt32() != 1 ||
                value.GetProperty("packageId").GetString() != "Conflux.Client" ||
                value.GetProperty("layout").GetString() != (legacy ? "legacy" : "nested"))
            {
                throw new InvalidDataException("The Conflux installation marker is invalid.");
            }
        }
        else
        {
            throw new InvalidDataException("Open your existing Conflux launcher to finish installation or the compatibility bridge first.");
        }
        // Root entries are checked first, then the whole tree for reparse points, and writability
        // last, so no probe file is created in a folder that will be rejected.
        RejectUnownedRootEntries(root, legacy);
        RejectTree(root);
        EnsureWritableParent(root);
        return new SetupDestination(root, candidate, Existing: true, Legacy: legacy);
    }

    public static string CanonicalRoot(string input)
    {
        // Relative paths, UNC paths starting with \\, quotes and line breaks are refused before
        // any file system access.
        if (
            string.IsNullOrWhiteSpace(input) || !Path.IsPathFullyQualified(input) ||
            input.StartsWith(@"\\", StringComparison.Ordinal) || input.Contains('"') ||
            input.Contains('\n') || input.Contains('\r'))
        {
            throw new InvalidDataException("Choose a full local drive path.");
        }
        // Each component after the drive root is checked for a trailing space or dot, invalid
        // characters, and reserved device names; the regex also catches forms such as "COM1.txt".
        foreach (var part in input[Path.GetPathRoot(input)!.Length..].Split(['\\', '/'], StringSplitOptions.RemoveEmptyEntries))
        {
            if (part.EndsWith(' ') || part.EndsWith('.') || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                System.Text.RegularExpressions.Regex.IsMatch(
                    part, @"^(CON|PRN|AUX|NUL|COM[1-9]|LPT[1-9])(\.|$)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                throw new InvalidDataException("Choose a folder with a normal Windows path name.");
            }
        }
        var root = InstallationLayout.OnDiskCasing(Path.TrimEndingDirectorySeparator(Path.GetFullPath(input)));
        // A path equal to its own drive root, such as D:\, is refused.
        if (root.Equals(Path.TrimEndingDirectorySeparator(Path.GetPathRoot(root)!), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("A drive root is not an installation folder.");
        }
        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var protectedRoot = Environment.GetFolderPath(folder);
            // Within blocks the protected folder itself and anything beneath it.
            if (!string.IsNullOrEmpty(protectedRoot) && Within(root, protectedRoot))
            {
                throw new InvalidDataException("Choose a writable folder outside Windows and Program Files.");
            }
        }
        var drive = new DriveInfo(Path.GetPathRoot(root)!);
        // Only ready fixed or removable drives pass; network, optical and RAM drives are refused.
        return drive.IsReady && drive.DriveType is DriveType.Fixed or DriveType.Removable
            ? root : throw new InvalidDataException("Choose a writable local drive.");
    }

    /// <summary>
    /// Returns false when sq.version, Update.exe or the packages folder is missing. Otherwise it
    /// parses the manifest with DTDs prohibited, no resolver and at most 262,144 characters, then
    /// matches the id, channel and main executable.
    /// </summary>
    public static bool HasIdentity(string launcher)
    {
        Safe(launcher);
        var manifest = Path.Combine(launcher, "current", "sq.version");
        Safe(manifest);
        if (!File.Exists(manifest) || !File.Exists(Path.Combine(launcher, "Update.exe")) ||
            !Directory.Exists(Path.Combine(launcher, "packages")))
        {
            return false;
        }
        using var reader = System.Xml.XmlReader.Create(manifest, new System.Xml.XmlReaderSettings
        {
            DtdProcessing = System.Xml.DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 262_144
        });
        var metadata = System.Xml.Linq.XDocument.Load(reader).Root?.Elements()
            .SingleOrDefault(e => e.Name.LocalName == "metadata");
        // Elements are matched by local name, so an XML namespace is ignored; SingleOrDefault
        // throws if a name appears more than once.
        string? Value(string name) => metadata?.Elements().SingleOrDefault(e => e.Name.LocalName == name)?.Value;
        return Value("id") == "Conflux.Client" &&
            Value("channel") == "win-x64" &&
            Value("mainExe") == "ConfluxLauncher.exe";
    }

    public static void Safe(string path)
    {
        // Walks from the full path up to the drive root, where GetDirectoryName returns null, and
        // checks every component. Missing components are skipped, so a path that does not exist
        // yet still passes.
        for (var item = Path.GetFullPath(path); item is not null; item = Path.GetDirectoryName(item))
        {
            try
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidDataException("Reparse paths are not supported.");
                }
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
        }
    }

    /// <summary>
    /// Safe runs on each child before recursing into it, so a junction is rejected instead of being
    /// followed.
    /// </summary>
    public static void RejectTree(string path)
    {
        Safe(path);
        if (!Directory.Exists(path))
        {
            return;
        }
        foreach (var child in Directory.EnumerateFileSystemEntries(path))
        {
            Safe(child);
            if (Directory.Exists(child))
            {
                RejectTree(child);
            }
        }
    }

    public static void RejectUnownedRootEntries(string root, bool legacy)
    {
        Safe(root);
        if (!Directory.Exists(root))
        {
            return;
        }
        foreach (var entry in Directory.EnumerateFileSystemEntries(root))
        {
            Safe(entry);
            var name = Path.GetFileName(entry);
            var directory = Directory.Exists(entry);
            // Legacy folders allow only the listed launcher directories and files; nested folders
            // allow only the Launcher and Game directories, so any file at the root is refused.
            var known = legacy
                ? directory ? name is "current" or "packages" or "Game"
                    : name is "Update.exe" or "ConfluxLauncher.exe" or "installation-layout.json" or "bridge-migration.json" or "bridge-game-manifest.json"
                : directory && name is "Launcher" or "Game";
            if (!known)
            {
                throw new InvalidDataException($"The selected Conflux folder contains unrelated content: '{name}'. Move this item outside the installation folder and retry Setup; its current files have not been changed.");
            }
        }
    }

    /// <summary>
    /// The appended separator stops D:\Program FilesX from counting as inside D:\Program Files.
    /// </summary>
    internal static bool Within(string child, string parent) => child.Equals(parent, StringComparison.OrdinalIgnoreCase) ||
        child.StartsWith(Path.TrimEndingDirectorySeparator(parent) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static void EnsureWritableParent(string root)
    {
        // The root may not exist yet, so the walk climbs to the nearest existing ancestor and
        // throws once no parent remains.
        var parent = Path.GetDirectoryName(root)!;
        while (!Directory.Exists(parent))
        {
            parent = Path.GetDirectoryName(parent) ?? throw new InvalidDataException("The local drive is unavailable.");
        }
        Safe(parent);
        // A random name with CreateNew cannot collide with an existing file, and DeleteOnClose
        // removes the probe. Writing a byte and flushing to disk makes permission or media errors
        // surface here.
        using var probe = new FileStream(
            Path.Combine(parent, ".ConfluxSetup-write-" + Guid.NewGuid().ToString("N")),
            FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None,
            1, FileOptions.DeleteOnClose);
        probe.WriteByte(0);
        probe.Flush(true);
    }
}
