/*
 * Makes repairing an existing installation recoverable. Preparation hashes the launcher state
 * files and game files and copies the ones marked for backup into a folder beside the root. It
 * then writes an encrypted record keyed by the root. RunInstaller runs the inner installer, and
 * after a zero exit CompleteLocked restores the backed-up files and re-verifies every recorded
 * hash, the layout marker, the active version and, for legacy layouts, the bridge game; only then
 * does it delete the record and the backup. While a record exists, later calls resume from it
 * instead of rescanning, and preparation and completion run under GameInstallationLock after Guard
 * confirms the game is not running.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Conflux.Launcher;

namespace Conflux.Setup;
public sealed class RepairTransaction
{
    /// <summary>
    /// These three names are the only launcher files that may appear under the "state/" prefix of a
    /// record, and ValidateRecord rejects any other state entry.
    /// </summary>
    private static readonly string[] StateFiles = ["installation-layout.json", "bridge-migration.json", "bridge-game-manifest.json"];
    private readonly string records;
    /// <summary>
    /// Returns free bytes for a path; the default reads the free space of the drive containing the
    /// path.
    /// </summary>
    private readonly Func<string, long> availableBytes;
    /// <summary>
    /// Copies source to destination; the default overwrites an existing destination.
    /// </summary>
    private readonly Action<string, string> copyFile;
    public RepairTransaction(string? recordDirectory = null, Func<string, long>? availableBytes = null, Action<string, string>? copyFile = null)
    {
        records = Path.GetFullPath(recordDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConfluxSetup", "Recovery"));
        this.availableBytes = availableBytes ?? (path => new DriveInfo(Path.GetPathRoot(path)!).AvailableFreeSpace);
        this.copyFile = copyFile ?? ((from, to) => File.Copy(from, to, true));
    }
    /// <summary>
    /// Upper-casing first makes roots that differ only by case share one key, so "C:\Games\Conflux"
    /// and "c:\games\conflux" map to the same 64-character lowercase hex SHA-256 record name.
    /// </summary>
    private string Key(string root) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))).ToLowerInvariant();
    /// <summary>
    /// Refuses roots inside the recovery directory so an installation cannot overlap its own
    /// records.
    /// </summary>
    private string RecordPath(string root)
    { if (SetupDestination.Within(records, root)) throw new InvalidDataException("Choose an installation folder outside the protected Conflux setup recovery directory."); SetupDestination.Safe(records); return Path.Combine(records, Key(root) + ".recovery"); }
    /// <summary>
    /// Places the backup beside the root rather than inside it, named from the first 16 key
    /// characters plus the transaction id. For example, C:\Games\Conflux gives
    /// C:\Games\.ConfluxRecovery-&lt;16 hex&gt;-&lt;32 hex&gt;.
    /// </summary>
    private string BackupPath(string root, string id) => Path.Combine(Path.GetDirectoryName(root)!, ".ConfluxRecovery-" + Key(root)[..16] + "-" + id);
    public bool IsPending(string root) { string r = SetupDestination.CanonicalRoot(root); string p = RecordPath(r); SetupDestination.Safe(p); return File.Exists(p); }
    public IInstallationRepairGate Gate(string root) => new PersistedGate(this, root);
    public RecoveryRecord Prepare(string input)
    {
        string root = SetupDestination.CanonicalRoot(input);
        // Resume path: an existing record is reused as is, but its backup is re-verified under the
        // lock before it is returned.
        if (IsPending(root)) { var existing = Read(root); Guard(Layout(existing)); using(new GameInstallationLock(Layout(existing))) { VerifyBackup(existing); return existing; } }
        var d = SetupDestination.Validate(root); Guard(d.Layout);
        if (!d.Existing) throw new InvalidOperationException("Fresh installations do not need a repair transaction.");
        using var _ = new GameInstallationLock(d.Layout);
        return PrepareLocked(d);
    }
    private RecoveryRecord PrepareLocked(SetupDestination destination)
    {
        string root = destination.Root;
        // Rechecks under the lock, because another process may have prepared the record between
        // the caller's check and lock acquisition.
        if (IsPending(root)) { var existing = Read(root); VerifyBackup(existing); return existing; }
        string? active = new GameVersionStore(destination.Layout).ReadActive()?.Version;
        var files = new List<RecoveryFile>();
        foreach (string state in StateFiles) { string path = Path.Combine(destination.LauncherRoot, state); SetupDestination.Safe(path); if (File.Exists(path)) files.Add(Describe(path, "state/" + state, true)); }
        // A legacy layout without the bridge receipt among the captured state files cannot be
        // repaired.
        if (destination.Legacy && !files.Any(f => f.Path == "state/bridge-migration.json")) throw new InvalidDataException("Finish the compatibility bridge in your existing launcher before repairing.");
        string gameRoot = destination.Layout.GameRoot;
        SetupDestination.RejectTree(gameRoot);
        // The lock file is skipped because the held GameInstallationLock owns it. Game files are
        // marked for backup only in legacy layouts; nested ones are only hashed and must come
        // through the installer unchanged.
        if (Directory.Exists(gameRoot))
            foreach (string file in Directory.EnumerateFiles(gameRoot, "*", SearchOption.AllDirectories)) { string rel = Path.GetRelativePath(gameRoot, file).Replace('\\', '/'); if (rel == "installation.lock") continue; files.Add(Describe(file, "game/" + rel, destination.Legacy)); }
        long bytes = files.Where(f => f.BackedUp).Sum(f => f.Length);
        // Requires twice the backed-up size plus 256 MiB. With 1 GiB backed up, 2.25 GiB must be
        // free. The checked block throws OverflowException rather than wrapping.
        if (availableBytes(root) < checked(bytes * 2 + 256 * 1024 * 1024)) throw new IOException("Not enough free space for a verified repair backup and restoration on this drive.");
        string transaction = Guid.NewGuid().ToString("N");
        var record = new RecoveryRecord(1, root, destination.LauncherRoot, destination.Legacy, transaction, BackupPath(root, transaction), active, files.ToArray());
        // Runs the same validation that Read applies, so a record that could not be read back is
        // never written.
        ValidateRecord(record, root);
        if (destination.Legacy) VerifyBridge(record);
        Directory.CreateDirectory(record.BackupDirectory);
        // Each copy is re-hashed against the values captured by Describe, so a changing source
        // file fails preparation.
        foreach (var file in record.Files.Where(f => f.BackedUp)) { string from = ActivePath(record, file.Path), to = BackupFile(record, file.Path); Directory.CreateDirectory(Path.GetDirectoryName(to)!); copyFile(from, to); VerifyFile(to, file); }
        // The record is persisted only after the whole backup verifies, so a stored record implies
        // the backup was complete when it was written.
        VerifyBackup(record); Write(record); return record;
    }
    public void Complete(string input)
    {
        string root = SetupDestination.CanonicalRoot(input); var record = Read(root); var layout = Layout(record); Guard(layout);
        using var _ = new GameInstallationLock(layout); CompleteLocked(record);
    }
    private void CompleteLocked(RecoveryRecord record)
    {
        VerifyBackup(record);
        // Each file is copied to a ".repair-<id>" sibling, verified, and then moved over the
        // target, so a target is only ever replaced by a verified copy.
        foreach (var entry in record.Files.Where(f => f.BackedUp)) { string target = ActivePath(record, entry.Path); SetupDestination.Safe(target); Directory.CreateDirectory(Path.GetDirectoryName(target)!); string replacement = target + ".repair-" + record.TransactionId; SetupDestination.Safe(replacement); copyFile(BackupFile(record, entry.Path), replacement); VerifyFile(replacement, entry); File.Move(replacement, target, true); }
        // Checks every recorded file, including nested-layout game files that were not backed up,
        // against its captured length and hash.
        foreach (var file in record.Files) VerifyFile(ActivePath(record, file.Path), file);
        if (!SetupDestination.HasIdentity(record.LauncherRoot)) throw new InvalidDataException("The repaired launcher identity is missing or invalid. Retry Setup; the verified backup has been retained.");
        // Nested installations that had no marker get one written here, because the next lines
        // require it.
        if (!record.Legacy && !record.Files.Any(f => f.Path == "state/installation-layout.json")) WriteNestedMarker(record.LauncherRoot);
        using var marker = JsonDocument.Parse(File.ReadAllBytes(Path.Combine(record.LauncherRoot, "installation-layout.json")));
        if (marker.RootElement.GetProperty("packageId").GetString() != "Conflux.Client" || marker.RootElement.GetProperty("schemaVersion").GetInt32() != 1 || marker.RootElement.GetProperty("layout").GetString() != (record.Legacy ? "legacy" : "nested")) throw new InvalidDataException("Restored installation marker is invalid.");
        if (new GameVersionStore(Layout(record)).ReadActive()?.Version != record.ActiveVersion) throw new InvalidDataException("Restored game activation differs.");
        if (record.Legacy) VerifyBridge(record);
        // Reached only when every check passes. Any earlier exception leaves the record and the
        // backup in place, so a later run resumes through the pending path.
        File.Delete(RecordPath(record.Root)); Directory.Delete(record.BackupDirectory, true);
    }
    private static void VerifyBridge(RecoveryRecord record)
    {
        string receiptPath = Path.Combine(record.LauncherRoot, "bridge-migration.json"), manifestPath = Path.Combine(record.LauncherRoot, "bridge-game-manifest.json");
        using var receipt = JsonDocument.Parse(File.ReadAllBytes(receiptPath));
        byte[] manifestBytes = File.ReadAllBytes(manifestPath);
        var manifest = JsonSerializer.Deserialize(manifestBytes, BridgeManifestJson.Default.GameManifest) ?? throw new InvalidDataException("Bridge manifest missing.");
        GameMetadataClient.Validate(manifest);
        var root = receipt.RootElement;
        // The receipt must be schema 1, name the same version as the manifest, and carry the
        // manifest's SHA-256, compared without regard to hex case.
        if (root.GetProperty("schemaVersion").GetInt32() != 1 || root.GetProperty("version").GetString() != manifest.Version || !Convert.ToHexString(SHA256.HashData(manifestBytes)).Equals(root.GetProperty("manifestSha256").GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Bridge receipt or manifest verification failed.");
        string version = Path.Combine(record.Root, "Game", "versions", manifest.Version);
        // Manifest entries are checked with the same length and hash comparison used for repair
        // files.
        foreach (var file in manifest.Files) VerifyFile(Path.Combine(version, file.Path.Replace('/', Path.DirectorySeparatorChar)), new RecoveryFile(file.Path, file.Length, file.Sha256, false));
        // Requires the version folder to contain exactly the manifest's files. Both lists are
        // sorted ordinally so that order does not affect the comparison.
        if (!Directory.EnumerateFiles(version, "*", SearchOption.AllDirectories).Select(p => Path.GetRelativePath(version, p).Replace('\\', '/')).Order(StringComparer.Ordinal).SequenceEqual(manifest.Files.Select(f => f.Path).Order(StringComparer.Ordinal))) throw new InvalidDataException("Bridge game contains unexpected files.");
    }
    public int RunInstaller(string input, string installer)
    {
        string root = SetupDestination.CanonicalRoot(input);
        RecoveryRecord? record = IsPending(root) ? Read(root) : null;
        // A pending record rebuilds the destination from stored values and treats it as existing,
        // so resuming does not depend on what the folder currently looks like.
        var destination = record is null ? SetupDestination.Validate(root) : new SetupDestination(record.Root, record.LauncherRoot, true, record.Legacy);
        SetupDestination.RejectTree(root); Guard(destination.Layout);
        if (!destination.Existing) record = PrepareLocked(destination);
        Directory.CreateDirectory(root);
        using var _ = new GameInstallationLock(destination.Layout);
        // An existing installation with no pending record is prepared here, while the lock is
        // held.
        if (destination.Existing && record is null) record = PrepareLocked(destination);
        // Re-verifies the backup before the installer runs, so an existing installation never
        // proceeds without a backup that matches the record.
        if (record is not null) VerifyBackup(record);
        Guard(destination.Layout); SetupDestination.RejectUnownedRootEntries(root, destination.Legacy);
        var start = new ProcessStartInfo(Path.GetFullPath(installer)) { UseShellExecute = false };
        start.ArgumentList.Add("--silent"); start.ArgumentList.Add("--installto"); start.ArgumentList.Add(destination.LauncherRoot);
        // With UseShellExecute off, ArgumentList passes the launcher path as a single argument
        // even if it contains spaces.
        using var process = Process.Start(start) ?? throw new IOException("Conflux inner setup could not start.");
        process.WaitForExit();
        // A nonzero exit leaves the record and backup, which lets the next run resume recovery.
        if (process.ExitCode != 0) throw new IOException($"Conflux inner setup failed ({process.ExitCode}). Retry Setup to resume recovery.");
        CompleteLocked(record ?? throw new InvalidDataException("Setup recovery transaction is missing."));
        return 0;
    }
    private static void Guard(InstallationLayout layout)
    { var game = new InstalledGame(layout); if (game.IsRunning) throw new IOException("Close Conflux before repairing this installation."); }
    private static void WriteNestedMarker(string launcher)
    {
        string path = Path.Combine(launcher, "installation-layout.json"); SetupDestination.Safe(path);
        File.WriteAllText(path, """{"schemaVersion":1,"packageId":"Conflux.Client","layout":"nested"}""");
    }
    private static InstallationLayout Layout(RecoveryRecord r) => new(r.Root, r.LauncherRoot, Path.Combine(r.Root, "Game"), Path.Combine(r.LauncherRoot, "current", "game"));
    /// <summary>
    /// Length and hash come from one open stream, so both describe the same read of the file.
    /// </summary>
    private static RecoveryFile Describe(string file, string relative, bool backedUp) { using var stream = File.OpenRead(file); return new RecoveryFile(relative, stream.Length, Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant(), backedUp); }
    private static void VerifyFile(string file, RecoveryFile entry)
    {
        SetupDestination.Safe(file);
        // The length is compared before hashing, so a size mismatch fails without reading the
        // whole file.
        if (!File.Exists(file) || new FileInfo(file).Length != entry.Length) throw new InvalidDataException("Repair verification failed: " + entry.Path);
        using var stream = File.OpenRead(file); if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Repair hash differs: " + entry.Path);
    }
    /// <summary>
    /// Strips the 6-character "state/" or 5-character "game/" prefix. For example,
    /// "game/versions/1.0/a.dll" becomes Root\Game\versions\1.0\a.dll, and
    /// "state/bridge-migration.json" becomes LauncherRoot\bridge-migration.json.
    /// </summary>
    private static string ActivePath(RecoveryRecord r, string path) => path.StartsWith("state/", StringComparison.Ordinal) ? Path.Combine(r.LauncherRoot, path[6..]) : Path.Combine(r.Root, "Game", path[5..].Replace('/', Path.DirectorySeparatorChar));
    private static string BackupFile(RecoveryRecord r, string path) { string file = Path.Combine(r.BackupDirectory, path.Replace('/', Path.DirectorySeparatorChar)); SetupDestination.Safe(file); return file; }
    private static void VerifyBackup(RecoveryRecord record)
    {
        SetupDestination.RejectTree(record.BackupDirectory); if (!Directory.Exists(record.BackupDirectory)) throw new InvalidDataException("The owned recovery backup is missing.");
        foreach (var file in record.Files.Where(f => f.BackedUp)) VerifyFile(BackupFile(record, file.Path), file);
    }
    private void ValidateRecord(RecoveryRecord record, string root)
    {
        // Every location field is recomputed from the root rather than trusted from the record.
        // The backup path must equal BackupPath for the stored id, and the launcher root must be
        // the root itself for legacy layouts or root\Launcher otherwise.
        if (record.SchemaVersion != 1 || !record.Root.Equals(root, StringComparison.OrdinalIgnoreCase) || !Guid.TryParseExact(record.TransactionId, "N", out _) || !record.BackupDirectory.Equals(BackupPath(root, record.TransactionId), StringComparison.OrdinalIgnoreCase) || !record.LauncherRoot.Equals(record.Legacy ? root : Path.Combine(root, "Launcher"), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Cross-root or forged repair record rejected.");
        SetupDestination.Safe(record.BackupDirectory); SetupDestination.Safe(record.LauncherRoot);
        // Caps the list at 100,000 entries and rejects paths that differ only by case, because
        // they would collide on a case-insensitive file system.
        if (record.Files.Length > 100_000 || record.Files.Select(f => f.Path).Distinct(StringComparer.OrdinalIgnoreCase).Count() != record.Files.Length) throw new InvalidDataException("Invalid recovery file list.");
        foreach (var file in record.Files)
        {
            // Every segment must be a non-empty name that is not "." or "..", does not end in a
            // dot or space, and has no invalid characters; "game/a." and "state/../x" both fail.
            // State entries must be exactly "state/<listed file>" and backed up, while game
            // entries must be backed up exactly when the layout is legacy.
            string[] parts = file.Path.Split('/'); if (parts.Length < 2 || parts.Any(s => string.IsNullOrEmpty(s) || s is "." or ".." || s.EndsWith('.') || s.EndsWith(' ') || s.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) || file.Length < 0 || file.Sha256.Length != 64 || file.Sha256.Any(c => !Uri.IsHexDigit(c)) || (parts[0] == "state" ? parts.Length != 2 || !StateFiles.Contains(parts[1]) || !file.BackedUp : parts[0] != "game" || file.BackedUp != record.Legacy)) throw new InvalidDataException("Unsafe recovery file path.");
        }
    }
    private RecoveryRecord Read(string root)
    {
        // The size limit is checked before decryption and deserialization, so an oversized file is
        // never parsed.
        string path = RecordPath(root); SetupDestination.Safe(path); var bytes = File.ReadAllBytes(path); if (bytes.Length > 32 * 1024 * 1024) throw new InvalidDataException("Recovery record too large.");
        // The root's key is part of the decryption entropy, so a record copied under another
        // root's name fails to unprotect.
        var record = JsonSerializer.Deserialize(Protection.Transform(bytes, false, Key(root)), SetupJson.Default.RecoveryRecord) ?? throw new InvalidDataException("Recovery record missing.");
        ValidateRecord(record, root); return record;
    }
    private void Write(RecoveryRecord record)
    {
        Directory.CreateDirectory(records); SetupDestination.Safe(records); string final = RecordPath(record.Root), temp = final + "." + record.TransactionId + ".tmp"; SetupDestination.Safe(temp);
        var data = Protection.Transform(JsonSerializer.SerializeToUtf8Bytes(record, SetupJson.Default.RecoveryRecord), true, Key(record.Root));
        // CreateNew fails if the temporary file already exists, and Flush(true) forces the data to
        // disk before the rename.
        using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(data); stream.Flush(true); }
        // With overwrite off, the move fails rather than replacing a record that already exists
        // for this root.
        File.Move(temp, final, false);
    }
    private static class Protection
    {
        /// <summary>
        /// Matches the Windows DATA_BLOB layout of a byte count followed by a pointer.
        /// </summary>
        private struct Blob { public int Length; public nint Data; }
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CryptProtectData(ref Blob data, string description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
        [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CryptUnprotectData(ref Blob data, nint description, ref Blob entropy, nint reserved, nint prompt, int flags, out Blob output);
        [DllImport("kernel32.dll")] private static extern nint LocalFree(nint memory);
        public static byte[] Transform(byte[] data, bool protect, string entropyText)
        {
            // Entropy must be identical when protecting and unprotecting, so it combines a fixed
            // prefix with the root key.
            byte[] entropyBytes = Encoding.UTF8.GetBytes("Conflux.Client/setup-repair/v1/" + entropyText);
            var input = new Blob { Length = data.Length, Data = Marshal.AllocHGlobal(data.Length) };
            var entropy = new Blob { Length = entropyBytes.Length, Data = Marshal.AllocHGlobal(entropyBytes.Length) };
            Blob output = new();
            try
            {
                Marshal.Copy(data, 0, input.Data, data.Length); Marshal.Copy(entropyBytes, 0, entropy.Data, entropyBytes.Length);
                bool ok = protect ? CryptProtectData(ref input, "Conflux repair", ref entropy, 0, 0, 1, out output) : CryptUnprotectData(ref input, 0, ref entropy, 0, 0, 1, out output);
                if (!ok) throw new InvalidDataException("Protected recovery record could not be " + (protect ? "written" : "verified") + ".");
                // Copies the native output into a managed array before the finally block frees the
                // native buffer.
                var result = new byte[output.Length]; Marshal.Copy(output.Data, result, 0, result.Length); return result;
            }
            finally { Marshal.FreeHGlobal(input.Data); Marshal.FreeHGlobal(entropy.Data); if (output.Data != 0) LocalFree(output.Data); }
        }
    }
    /// <summary>
    /// Each check asks IsPending again, so the gate reflects the record's current existence rather
    /// than its state when the gate was created.
    /// </summary>
    private sealed class PersistedGate(RepairTransaction owner, string root) : IInstallationRepairGate { public Task<bool> CheckAsync(CancellationToken token) { token.ThrowIfCancellationRequested(); return Task.FromResult(owner.IsPending(root)); } }
}
