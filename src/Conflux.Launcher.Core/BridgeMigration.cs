/*
 * Migrates a legacy game install into the versioned game store and records completion with a
 * receipt. EnsureAsync does the work under a GameInstallationLock: if a receipt exists it checks
 * it against the durable manifest copy and returns, otherwise it verifies the legacy files, copies
 * them into a fresh staging directory, verifies the copy and moves it into the version path. It
 * then writes the layout marker, the durable manifest and, last, the receipt. PrepareAsync wraps
 * EnsureAsync for a game and, when migration throws, records whether the legacy install still
 * verifies before rethrowing.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
namespace Conflux.Launcher;
public sealed class BridgeMigration
{
    /// <summary>
    /// The optional process provider is passed to each InstalledGame built here, so running-game
    /// checks use it.
    /// </summary>
    private readonly InstallationLayout layout; private readonly System.Func<IEnumerable<ProcessRecord>>? processes;
    public BridgeMigration(InstallationLayout layout, System.Func<IEnumerable<ProcessRecord>>? processes = null) { this.layout = layout; this.processes = processes; }
    public async Task<bool> PrepareAsync(InstalledGame game, CancellationToken token)
    {
        // On success legacy preference is cleared; on any exception the fallback result is
        // recorded and the original exception is rethrown unchanged.
        try { bool ready = await EnsureAsync(token); game.PreferLegacyFallback(false); return ready; }
        catch { game.SetMigrationFallback(VerifyLegacyFallback(token)); throw; }
    }
    /// <summary>
    /// Never throws: any exception, including a bad receipt or failed file check, gives false. With
    /// a receipt it trusts the launcher-root manifest only if its hash and version match the
    /// receipt; without one it reads the manifest next to the legacy game root.
    /// </summary>
    private bool VerifyLegacyFallback(CancellationToken token)
    {
        try
        {
            using var guard = new GameInstallationLock(layout);
            var receiptPath = Path.Combine(layout.LauncherRoot, "bridge-migration.json");
            byte[] manifestBytes;
            if (File.Exists(receiptPath))
            {
                using var doc = GameMetadataJson.Parse(ReadBounded(receiptPath));
                var receipt = GameMetadataJson.Read(doc.RootElement, LauncherJson.Default.Receipt, "schemaVersion", "version", "manifestSha256");
                if (receipt.SchemaVersion != 1 || !GameMetadataJson.ValidHash(receipt.ManifestSha256)) return false;
                manifestBytes = ReadBounded(Path.Combine(layout.LauncherRoot, "bridge-game-manifest.json"));
                if (!Hash(manifestBytes).Equals(receipt.ManifestSha256, System.StringComparison.OrdinalIgnoreCase) || ParseManifest(manifestBytes).Version != receipt.Version) return false;
            }
            else
            {
                manifestBytes = ReadBounded(Path.Combine(Path.GetDirectoryName(layout.LegacyGameRoot)!, "bridge-game-manifest.json"));
            }
            GamePackageInstaller.VerifyExistingVersion(layout.LegacyGameRoot, ParseManifest(manifestBytes), token);
            return true;
        }
        catch { return false; }
    }
    public async Task<bool> EnsureAsync(CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var guard = new GameInstallationLock(layout);
        var receiptPath = Path.Combine(layout.LauncherRoot, "bridge-migration.json");
        var durableManifest = Path.Combine(layout.LauncherRoot, "bridge-game-manifest.json");
        var sourceManifestPath = Path.Combine(Path.GetDirectoryName(layout.LegacyGameRoot)!, "bridge-game-manifest.json");
        GameVersionStore.Safe(receiptPath); GameVersionStore.Safe(durableManifest); GameVersionStore.Safe(sourceManifestPath);
        var store = new GameVersionStore(layout);
        // A receipt exists only after every migration step has succeeded, because it is written
        // last. So here the copy is skipped and the receipt, durable manifest hash and version are
        // checked instead.
        if (File.Exists(receiptPath))
        {
            using var doc = GameMetadataJson.Parse(ReadBounded(receiptPath));
            var receipt = GameMetadataJson.Read(doc.RootElement, LauncherJson.Default.Receipt, "schemaVersion", "version", "manifestSha256");
            if (receipt.SchemaVersion != 1 || !GameMetadataJson.ValidVersion(receipt.Version) || !GameMetadataJson.ValidHash(receipt.ManifestSha256)) throw new InvalidDataException("Invalid bridge migration receipt.");
            var durable = ReadBounded(durableManifest);
            if (!Hash(durable).Equals(receipt.ManifestSha256, System.StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Bridge manifest differs from receipt.");
            if (ParseManifest(durable).Version != receipt.Version) throw new InvalidDataException("Bridge receipt version differs.");
            PersistLayout(token); return true;
        }
        // Either the legacy executable or its manifest counts as a bridge install; a missing
        // manifest then fails in ReadBounded.
        bool bridge = File.Exists(Path.Combine(layout.LegacyGameRoot, "Conflux.exe")) || File.Exists(sourceManifestPath);
        if (!bridge)
        {
            // A durable manifest without a receipt means an earlier run stopped between its two
            // final writes.
            if (File.Exists(durableManifest)) throw new InvalidDataException("Bridge completion receipt is missing.");
            // In a nested layout, where Root differs from LauncherRoot, having no legacy game
            // means there is nothing to migrate.
            if (!string.Equals(layout.Root, layout.LauncherRoot, System.StringComparison.OrdinalIgnoreCase)) { PersistLayout(token); return true; }
            throw new InvalidDataException("Legacy bridge game is missing.");
        }
        if (new InstalledGame(layout, processes).IsRunning) throw new System.InvalidOperationException("Conflux is running.");
        var sourceManifestBytes = ReadBounded(sourceManifestPath);
        var manifest = ParseManifest(sourceManifestBytes);
        // The source is verified before copying, so a damaged legacy install is never staged.
        GamePackageInstaller.VerifyExistingVersion(layout.LegacyGameRoot, manifest, token);
        var target = store.VersionPath(manifest.Version);
        // Removes staging directories left by earlier interrupted runs, matched by the same prefix
        // used below.
        GameStaging.CleanStale(layout.GameRoot, "bridge-staging-");
        var total = manifest.UncompressedLength;
        var drive = new DriveInfo(Path.GetPathRoot(layout.GameRoot)!);
        // Space is compared against the manifest's uncompressed length on the drive that holds
        // GameRoot.
        if (drive.AvailableFreeSpace < total) throw new IOException("Insufficient disk space.");
        var stage = Path.Combine(layout.GameRoot, "bridge-staging-" + System.Guid.NewGuid().ToString("N"));
        GameVersionStore.Safe(stage); Directory.CreateDirectory(stage);
        try
        {
            foreach (var f in manifest.Files)
            {
                token.ThrowIfCancellationRequested();
                var source = Path.Combine(layout.LegacyGameRoot, f.Path.Replace('/', Path.DirectorySeparatorChar));
                var output = Path.Combine(stage, f.Path.Replace('/', Path.DirectorySeparatorChar));
                GameVersionStore.Safe(source); GameVersionStore.Safe(output);
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                await using var input = File.OpenRead(source);
                // CreateNew throws if the output already exists, so a path listed twice in the
                // manifest fails the copy.
                await using var outputStream = new FileStream(output, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await input.CopyToAsync(outputStream, token).ConfigureAwait(false);
            }
            GamePackageInstaller.VerifyExistingVersion(stage, manifest, token); token.ThrowIfCancellationRequested();
            // Checked again because the copy awaits, and the game may have been started meanwhile.
            if (new InstalledGame(layout, processes).IsRunning) throw new System.InvalidOperationException("Conflux is running.");
            GameVersionStore.Safe(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // An existing version directory is verified rather than replaced; the stage is then
            // removed by the finally block. After Move the stage no longer exists, so finally
            // skips it.
            if (Directory.Exists(target)) GamePackageInstaller.VerifyExistingVersion(target, manifest, token); else Directory.Move(stage, target);
            // Activates the migrated version only when no version is active yet.
            if (store.ReadActive() == null) store.Activate(manifest.Version);
            PersistLayout(token);
            AtomicWrite(durableManifest, sourceManifestBytes, token);
            // The receipt stores the SHA-256 of the exact source manifest bytes written to the
            // durable copy just before it.
            AtomicWrite(receiptPath, JsonSerializer.SerializeToUtf8Bytes(new Receipt(1, manifest.Version, Hash(sourceManifestBytes)), LauncherJson.Default.Receipt), token);
            return true;
        }
        finally { if (Directory.Exists(stage)) DeleteStage(stage); }
    }
    /// <summary>
    /// When the layout marker already exists, it calls Resolve on the legacy root's parent and
    /// discards the result. Otherwise it writes a marker whose mode is "legacy" when Root equals
    /// LauncherRoot, ignoring case, and "nested" otherwise.
    /// </summary>
    private void PersistLayout(CancellationToken token)
    {
        var path = Path.Combine(layout.LauncherRoot, "installation-layout.json");
        GameVersionStore.Safe(path);
        if (File.Exists(path)) { InstallationLayout.Resolve(Path.GetDirectoryName(layout.LegacyGameRoot)!); return; }
        var mode = string.Equals(layout.Root, layout.LauncherRoot, System.StringComparison.OrdinalIgnoreCase) ? "legacy" : "nested";
        AtomicWrite(path, JsonSerializer.SerializeToUtf8Bytes(new InstallationLayout.LayoutMarker(1, "Conflux.Client", mode), LauncherJson.Default.LayoutMarker), token);
    }
    /// <summary>
    /// The length is checked before allocating, so oversized metadata is rejected without being
    /// read; ReadExactly throws if fewer bytes arrive.
    /// </summary>
    private static byte[] ReadBounded(string path) { GameVersionStore.Safe(path); using var stream = File.OpenRead(path); if (stream.Length > GameMetadataJson.MaximumBytes) throw new InvalidDataException("Bridge metadata too large."); var bytes = new byte[(int)stream.Length]; stream.ReadExactly(bytes); return bytes; }
    internal sealed record Receipt(
        [property: System.Text.Json.Serialization.JsonPropertyName("schemaVersion")] int SchemaVersion,
        [property: System.Text.Json.Serialization.JsonPropertyName("version")] string Version,
        [property: System.Text.Json.Serialization.JsonPropertyName("manifestSha256")] string ManifestSha256);
    private static GameManifest ParseManifest(byte[] bytes)
    {
        using var doc = GameMetadataJson.Parse(bytes);
        var manifest = GameMetadataJson.Read(doc.RootElement, LauncherJson.Default.GameManifest, "version", "minimumLauncherVersion", "archivePath", "archiveLength", "archiveSha256", "uncompressedLength", "files");
        GameMetadataClient.Validate(manifest);
        if (!manifest.Files.Any(f => f.Path == "Conflux.exe")) throw new InvalidDataException("Bridge executable missing from manifest.");
        return manifest;
    }
    /// <summary>
    /// Produces uppercase hex; callers compare it to receipt hashes ignoring case.
    /// </summary>
    private static string Hash(byte[] bytes) => System.Convert.ToHexString(SHA256.HashData(bytes));
    /// <summary>
    /// Writes to a unique sibling temp file, flushes it to disk, then replaces or moves it over the
    /// target. Cancellation is checked before and after the write, and finally deletes the temp
    /// file if it was not moved.
    /// </summary>
    private static void AtomicWrite(string path, byte[] bytes, CancellationToken token) { GameVersionStore.Safe(path); var temp = path + "." + System.Guid.NewGuid().ToString("N") + ".tmp"; try { token.ThrowIfCancellationRequested(); using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes); stream.Flush(true); } token.ThrowIfCancellationRequested(); GameVersionStore.Safe(path); if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    /// <summary>
    /// Deletes depth-first: files and subdirectories go before their parent directory, which
    /// Directory.Delete needs empty.
    /// </summary>
    private static void DeleteStage(string path) { GameVersionStore.Safe(path); foreach (var child in Directory.EnumerateFileSystemEntries(path)) { GameVersionStore.Safe(child); if (Directory.Exists(child)) DeleteStage(child); else File.Delete(child); } Directory.Delete(path); }
}
