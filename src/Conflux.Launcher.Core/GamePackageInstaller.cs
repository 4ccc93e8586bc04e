/*
 * Installs a game version described by a manifest into its own version directory and then
 * activates it. InstallAsync holds the installation lock, refuses to run while the game runs,
 * clears old staging folders and checks free space. It then works inside a new "staging-" folder
 * whose "payload" subfolder collects the files. When an active version exists,
 * TryRangeInstallAsync fetches only the changed ZIP entries by byte range and copies unchanged
 * files from that version. Otherwise, or after any failure other than cancellation,
 * FullInstallAsync downloads and verifies the whole archive. The payload is then moved to the
 * version path, or an existing copy there is verified, before activation, and the finally block
 * deletes the staging folder.
 */
using System.IO;
using System;
using System.IO.Compression;
using System.Security.Cryptography;

namespace Conflux.Launcher;

public sealed class GamePackageInstaller
{
    private readonly InstallationLayout _layout;
    private readonly OriginHttpClient _http;
    private readonly Func<IEnumerable<ProcessRecord>>? _processes;
    /// <summary>
    /// Largest byte gap between two changed entries that still lets them share one ranged request.
    /// For example, an entry ending at 1,000 and the next starting at 60,000 leave a 59,000-byte
    /// gap, so both join one group and the gap bytes are fetched too.
    /// </summary>
    private const long CoalesceGap = 65_536;
    /// <summary>
    /// The range install is abandoned when the changed entries' compressed bytes exceed this
    /// percentage of the archive. With a 1,000,000-byte archive, 600,000 changed bytes give
    /// 60,000,000 &gt; 50,000,000, so the full download is used.
    /// </summary>
    private const int MaximumChangedPercent = 50;
    public GamePackageInstaller(InstallationLayout layout, OriginHttpClient http,
        Func<IEnumerable<ProcessRecord>>? processes = null) { _layout = layout; _http = http; _processes = processes; }

    /// <summary>
    /// Checks that a directory holds exactly the manifest's files and nothing else. Every directory
    /// must be an ancestor of some manifest path, every file must be listed once with a matching
    /// length and SHA-256, and a final count catches absent files; any difference throws
    /// InvalidDataException.
    /// </summary>
    internal static void VerifyExistingVersion(string directory, GameManifest manifest, CancellationToken cancellationToken)
    {
        var expected = manifest.Files.ToDictionary(static file => file.Path, StringComparer.Ordinal);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var allowedDirectories = new HashSet<string>(StringComparer.Ordinal);
        void Visit(string current)
        {
            cancellationToken.ThrowIfCancellationRequested();
            GameVersionStore.Safe(current);
            foreach (var path in Directory.EnumerateFileSystemEntries(current))
            {
                cancellationToken.ThrowIfCancellationRequested();
                GameVersionStore.Safe(path);
                // Normalized to forward slashes so it matches the manifest keys.
                var relative = Path.GetRelativePath(directory, path)
                    .Replace(Path.DirectorySeparatorChar, '/');
                if (Directory.Exists(path))
                {
                    if (!allowedDirectories.Contains(relative))
                        throw new InvalidDataException("Unexpected immutable version directory.");
                    Visit(path); continue;
                }
                // seen.Add also rejects a path met a second time.
                if (!expected.TryGetValue(relative, out var entry) || !seen.Add(relative))
                    throw new InvalidDataException("Unexpected immutable version file.");
                using var stream = File.OpenRead(path);
                if (stream.Length != entry.Length
                    || !Convert.ToHexString(SHA256.HashData(stream))
                        .Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Immutable version differs.");
            }
        }
        // Collects every ancestor directory of each manifest path, so "bin/x/a.dll" adds "bin" and
        // "bin/x"; any other directory found during the walk is rejected.
        foreach (var file in manifest.Files)
        {
            var separator = file.Path.IndexOf('/');
            while (separator >= 0)
            {
                allowedDirectories.Add(file.Path[..separator]);
                separator = file.Path.IndexOf('/', separator + 1);
            }
        }
        Visit(directory);
        // Every visited file was found in expected, so a lower count means listed files are
        // missing.
        if (seen.Count != expected.Count)
            throw new InvalidDataException("Missing immutable version file.");
    }

    /// <summary>
    /// Deletes the tree depth-first, files before their directory, so each Directory.Delete call
    /// only meets an empty directory. Each entry goes through GameVersionStore.Safe before it is
    /// touched.
    /// </summary>
    private static void DeleteOwned(string directory)
    {
        GameVersionStore.Safe(directory);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            GameVersionStore.Safe(path);
            if (Directory.Exists(path)) DeleteOwned(path);
            else File.Delete(path);
        }
        Directory.Delete(directory);
    }
    public async Task InstallAsync(GameManifest manifest, IProgress<GameTransferProgress> progress, CancellationToken cancellationToken)
    {
        GameMetadataClient.Validate(manifest);
        // The manifest must list Conflux.exe at the archive root, with exact case.
        if (!manifest.Files.Any(f => f.Path == "Conflux.exe")) throw new InvalidDataException("Conflux.exe is required.");
        // Disposed at the end of the method, so the lock spans staging, move and activation.
        using var installationLock = new GameInstallationLock(_layout);
        var store = new GameVersionStore(_layout); var target = store.VersionPath(manifest.Version);
        var game = new InstalledGame(_layout, _processes); if (game.IsRunning) throw new InvalidOperationException("Conflux is running.");
        GameStaging.CleanStale(_layout.GameRoot, "staging-");
        // Space is needed for both the archive and its extracted contents, because a full install
        // keeps both inside the staging folder. checked throws OverflowException if the sum
        // overflows.
        var required = checked(manifest.ArchiveLength + manifest.UncompressedLength);
        var drive = new DriveInfo(Path.GetPathRoot(_layout.GameRoot)!); if (drive.AvailableFreeSpace < required) throw new IOException("Insufficient disk space.");
        // The GUID name gives each attempt its own folder under the prefix that CleanStale clears.
        var stage = Path.Combine(_layout.GameRoot, "staging-" + Guid.NewGuid().ToString("N")); GameVersionStore.Safe(stage); Directory.CreateDirectory(stage);
        try
        {
            var payload = Path.Combine(stage, "payload"); Directory.CreateDirectory(payload);
            bool incremental = false; InstalledGameVersion? active = null;
            // An unreadable or invalid active record only means there is no incremental source, so
            // the full install runs.
            try { active = store.ReadActive(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { }
            if (active is not null)
            {
                // Any failure other than cancellation falls back to a full install; once the token
                // is cancelled, the exception propagates.
                try { incremental = await TryRangeInstallAsync(manifest, active, payload, progress, cancellationToken).ConfigureAwait(false); }
                catch (Exception) when (!cancellationToken.IsCancellationRequested) { incremental = false; }
                // Partial range output is wiped and the folder is recreated empty, because full
                // extraction opens files with CreateNew and fails on leftovers.
                if (!incremental) { DeleteOwned(payload); Directory.CreateDirectory(payload); }
            }
            if (!incremental) await FullInstallAsync(manifest, stage, payload, progress, cancellationToken).ConfigureAwait(false);
            // The game may have started during the download, so the running check repeats here and
            // again before activation.
            cancellationToken.ThrowIfCancellationRequested(); if (game.IsRunning) throw new InvalidOperationException("Conflux is running.");
            GameVersionStore.Safe(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!); GameVersionStore.Safe(target);
            // An existing version is not overwritten. It must match the manifest exactly, and the
            // new payload stays in the stage to be deleted.
            if (Directory.Exists(target)) VerifyExistingVersion(target, manifest, cancellationToken);
            else Directory.Move(payload, target);
            cancellationToken.ThrowIfCancellationRequested(); if (game.IsRunning) throw new InvalidOperationException("Conflux is running.");
            store.Activate(manifest.Version);
        }
        finally
        {
            // Runs on success and failure alike, removing the stage and any archive or payload
            // still inside it.
            GameVersionStore.Safe(stage);
            if (Directory.Exists(stage)) DeleteOwned(stage);
        }
    }
    private static string Hash(string path) { using var stream = File.OpenRead(path); return Convert.ToHexString(SHA256.HashData(stream)); }
    /// <summary>
    /// Builds the new version from the active one. Files whose length and SHA-256 already match are
    /// copied locally, and only changed entries are fetched from the remote ZIP by byte range.
    /// Returns false when there is nothing to reuse, nothing to fetch or too much changed, and the
    /// caller then runs a full install; bad data throws.
    /// </summary>
    private async Task<bool> TryRangeInstallAsync(GameManifest manifest, InstalledGameVersion active, string payload, IProgress<GameTransferProgress> progress, CancellationToken cancellationToken)
    {
        var unchanged = new List<GameFile>();
        var changed = new List<GameFile>();
        foreach (var file in manifest.Files)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var current = Path.Combine(active.Directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            GameVersionStore.Safe(current);
            if (File.Exists(current) && new FileInfo(current).Length == file.Length
                && Hash(current).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) unchanged.Add(file);
            else changed.Add(file);
        }
        // With no unchanged files nothing is saved; with no changed files, returning false also
        // sends the caller to the full download.
        if (unchanged.Count == 0 || changed.Count == 0) return false;

        var reader = new ZipRangeReader(_http, manifest.ArchivePath, manifest.ArchiveLength);
        var directory = await reader.ReadDirectoryAsync(cancellationToken).ConfigureAwait(false);
        // The lookup ignores case, but entry.Name != file.Path then demands exact case, and the
        // case-insensitive paths set rejects names that differ only by case.
        var expected = manifest.Files.ToDictionary(static f => f.Path, StringComparer.OrdinalIgnoreCase);
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var byName = new Dictionary<string, ZipCentralEntry>(StringComparer.Ordinal);
        foreach (var entry in directory)
        {
            if (!expected.TryGetValue(entry.Name, out var file) || entry.Name != file.Path
                || !paths.Add(entry.Name) || entry.Length != file.Length
                || entry.CompressedLength > manifest.ArchiveLength
                || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000
                || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Invalid ZIP entry.");
            byName[entry.Name] = entry;
        }
        // Every manifest file must appear in the central directory, not only the changed ones.
        if (paths.Count != expected.Count) throw new InvalidDataException("Missing ZIP files.");

        // Sorting by local header offset lets neighbouring entries merge into contiguous ranges.
        var selected = changed.Select(f => byName[f.Path]).OrderBy(e => e.LocalOffset).ToList();
        if (selected.Sum(e => e.CompressedLength) * 100 > manifest.ArchiveLength * MaximumChangedPercent) return false;
        var groups = new List<List<ZipCentralEntry>>();
        foreach (var entry in selected)
        {
            if (groups.Count > 0 && entry.LocalOffset - groups[^1][^1].SpanEnd <= CoalesceGap) groups[^1].Add(entry);
            else groups.Add([entry]);
        }
        // plan is the total byte count of all ranges, gaps included. fetched grows through the
        // read callback, so progress is reported against plan.
        long plan = groups.Sum(g => g[^1].SpanEnd - g[0].LocalOffset), fetched = 0, total = 0;
        progress.Report(new(0, plan));
        foreach (var group in groups)
        {
            var start = group[0].LocalOffset;
            var data = await reader.ReadAsync(start, group[^1].SpanEnd - start, read => progress.Report(new(fetched += read, plan)), cancellationToken).ConfigureAwait(false);
            foreach (var entry in group)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var file = expected[entry.Name];
                var output = Path.Combine(payload, file.Path.Replace('/', Path.DirectorySeparatorChar));
                GameVersionStore.Safe(output); Directory.CreateDirectory(Path.GetDirectoryName(output)!); GameVersionStore.Safe(output);
                // Slices the entry's span out of the group buffer by its offset from the group
                // start. Extraction returns the bytes written, which add to total.
                total += await ZipRangeReader.ExtractAsync(data.AsMemory((int)(entry.LocalOffset - start), (int)entry.SpanLength), entry, file, output, cancellationToken).ConfigureAwait(false);
            }
        }
        // Unchanged files are copied from the active version and hashed again during the copy, so
        // a file altered after the first check still fails verification.
        foreach (var file in unchanged)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(active.Directory, file.Path.Replace('/', Path.DirectorySeparatorChar));
            var output = Path.Combine(payload, file.Path.Replace('/', Path.DirectorySeparatorChar));
            GameVersionStore.Safe(source); GameVersionStore.Safe(output); Directory.CreateDirectory(Path.GetDirectoryName(output)!); GameVersionStore.Safe(output);
            using var input = File.OpenRead(source); using var writer = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65_536]; long count = 0;
            for (int read; (read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            {
                // Stops before writing past the manifest length instead of after the whole source
                // has been read.
                if (read > file.Length - count) throw new InvalidDataException("Extracted length exceeded.");
                await writer.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read); count += read;
            }
            if (count != file.Length || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File verification failed.");
            total += count;
        }
        // Extracted and copied bytes together must equal the manifest's uncompressed size.
        if (total != manifest.UncompressedLength) throw new InvalidDataException("Missing ZIP files.");
        return true;
    }
    /// <summary>
    /// Downloads the whole archive into the stage, checking its length and SHA-256 while it
    /// streams. Each entry is then extracted into the payload with the same name, link and size
    /// checks as the range path, plus per-file hashing.
    /// </summary>
    private async Task FullInstallAsync(GameManifest manifest, string stage, string payload, IProgress<GameTransferProgress> progress, CancellationToken cancellationToken)
    {
        var archive = Path.Combine(stage, "package.zip");
        using (var response = await _http.GetAsync(manifest.ArchivePath, cancellationToken).ConfigureAwait(false))
        {
            // Content-Length is optional; when it is absent, the running count below enforces the
            // length.
            if (response.Content.Headers.ContentLength is { } length && length != manifest.ArchiveLength)
                throw new InvalidDataException("Archive length mismatch.");
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65_536]; long count = 0;
            progress.Report(new GameTransferProgress(0, manifest.ArchiveLength));
            for (int read; (read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            {
                // Rejects a body that runs past the expected length before the excess is written.
                if (read > manifest.ArchiveLength - count) throw new InvalidDataException("Archive too long.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read); count += read;
                progress.Report(new GameTransferProgress(count, manifest.ArchiveLength));
            }
            // Both the length and the whole-archive hash must match before any entry is opened.
            if (count != manifest.ArchiveLength || !Convert.ToHexString(hash.GetHashAndReset()).Equals(manifest.ArchiveSha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Archive verification failed.");
        }
        using var zip = ZipFile.OpenRead(archive);
        var expected = manifest.Files.ToDictionary(static f => f.Path, StringComparer.OrdinalIgnoreCase);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var entry in zip.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var path = entry.FullName;
            if (!expected.TryGetValue(path, out var file) || path != file.Path || !seen.Add(path)
                || entry.Length != file.Length || entry.CompressedLength > manifest.ArchiveLength
                || (entry.ExternalAttributes >> 16 & 0xF000) == 0xA000 || (entry.ExternalAttributes & (int)FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Invalid ZIP entry.");
            var destination = Path.Combine(payload, file.Path.Replace('/', Path.DirectorySeparatorChar));
            GameVersionStore.Safe(destination); Directory.CreateDirectory(Path.GetDirectoryName(destination)!); GameVersionStore.Safe(destination);
            await using var input = entry.Open();
            await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[65_536]; long count = 0;
            for (int read; (read = await input.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0;)
            {
                // Caps each file at its manifest length and the running total at the uncompressed
                // size, so an entry that inflates beyond its declared size stops early.
                if (read > file.Length - count || read > manifest.UncompressedLength - total) throw new InvalidDataException("Extracted length exceeded.");
                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                hash.AppendData(buffer, 0, read); count += read; total += read;
            }
            if (count != file.Length || !Convert.ToHexString(hash.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("File verification failed.");
        }
        // seen.Count catches manifest files absent from the ZIP.
        if (seen.Count != expected.Count || total != manifest.UncompressedLength) throw new InvalidDataException("Missing ZIP files.");
    }
    /// <summary>
    /// Maps a manifest path with forward slashes onto the platform separator under root.
    /// </summary>
    internal static string ResolveFilePath(string root, GameFile file) => Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
}
