using System.Diagnostics;
using System.Linq;

namespace Conflux.Launcher;

public record ProcessRecord(int Pid, string? ExecutablePath, bool InspectionFailed);

public sealed class InstalledGame : IInstalledGame
{
    private readonly Func<IEnumerable<ProcessRecord>> processes;
    private readonly InstallationLayout? layout;
    private readonly string legacyPath;
    private bool preferLegacyFallback;
    private bool migrationPlayBlocked;

    public InstalledGame(string directory,
                         Func<IEnumerable<ProcessRecord>>? processes = null)
    {
        legacyPath = Path.GetFullPath(Path.Combine(
            directory, "game", "Conflux.exe"));
        this.processes = processes ?? InspectProcesses;
    }

    public InstalledGame(InstallationLayout layout,
                         Func<IEnumerable<ProcessRecord>>? processes = null)
    {
        this.layout = layout;
        this.processes = processes ?? InspectProcesses;
        legacyPath = Path.Combine(layout.LegacyGameRoot, "Conflux.exe");
    }

    /// <summary>Bridge verification result; a failed check blocks launch and can
    /// fall back only to the exact pre-update bridge executable.</summary>
    public void SetMigrationFallback(bool verified)
    {
        PreferLegacyFallback(verified);
        // Must come after PreferLegacyFallback, which always clears the block; reversing the two
        // would let an unverified bridge launch.
        migrationPlayBlocked = !verified;
    }

    /// <summary>Prefers the legacy executable when requested and present, and
    /// clears any migration block. If no legacy executable is present, the
    /// pointed managed version is still used.</summary>
    public void PreferLegacyFallback(bool prefer)
    {
        GameVersionStore.Safe(legacyPath);
        // The preference is dropped if the legacy executable is absent now. ResolveManagedPath
        // checks the file again, so a later deletion falls through to the managed version.
        preferLegacyFallback = prefer && File.Exists(legacyPath);
        migrationPlayBlocked = false;
    }

    public string GamePath
    {
        get
        {
            if (layout is not null) return ResolveManagedPath();

            // Legacy/development mode: keep the injected Path.GetFullPath behavior.
            return legacyPath;
        }
    }

    private string ResolveManagedPath()
    {
        GameVersionStore.Safe(legacyPath);
        if (preferLegacyFallback && File.Exists(legacyPath)) return legacyPath;
        try
        {
            var active = new GameVersionStore(layout!).ReadActive();
            if (active is not null)
            {
                // The active pointer is canonical. An absent managed file
                // is still reported missing, and an unverifiable pointer blocks launch.
                return Path.Combine(active.Directory, "Conflux.exe");
            }
        }
        catch (InvalidDataException) when (File.Exists(legacyPath))
        {
            // Unreadable pointer blocks managed flow, not a verified pre-migration bridge.
        }
        // Reached when no active pointer exists, or the pointer is unreadable while the legacy
        // executable exists. Without a legacy executable, the InvalidDataException propagates to
        // the caller.
        return legacyPath;
    }

    /// <summary>Executable paths allowed to count as an already-running
    /// copy in one displayed row: the bridge executable plus any managed game version.</summary>
    private IEnumerable<string> OwnedPaths()
    {
        if (layout is null) { yield return GamePath; yield break; }
        GameVersionStore.Safe(legacyPath);
        // Normalized because IsRunning compares against Path.GetFullPath of each process path.
        yield return Path.GetFullPath(legacyPath);
        var versions = Path.Combine(layout.GameRoot, "versions");
        GameVersionStore.Safe(versions);
        // With no versions directory, only the legacy executable counts as owned.
        if (!Directory.Exists(versions)) yield break;
        foreach (var versionDirectory in Directory.EnumerateDirectories(versions))
        {
            GameVersionStore.Safe(versionDirectory);
            var exe = Path.Combine(versionDirectory, "Conflux.exe");
            GameVersionStore.Safe(exe);
            yield return exe;
        }
    }

    /// <summary>
    /// A blocked migration reports the game as absent even when the executable exists.
    /// </summary>
    public bool Exists => !migrationPlayBlocked && File.Exists(GamePath);

    /// <summary>Compares the inspector-provided main-module path with this row's
    /// executable candidates. A denied or partial process inspection is an
    /// inspection failure, not "no process".</summary>
    public bool IsRunning
    {
        get
        {
            foreach (var record in processes())
            {
                if (record.InspectionFailed || string.IsNullOrWhiteSpace(record.ExecutablePath))
                {
                    // One unreadable process aborts the whole check instead of being skipped,
                    // because it cannot be ruled out as a running copy of this game.
                    throw new ProcessInspectionException();
                }
                string path;
                try
                {
                    path = Path.GetFullPath(record.ExecutablePath);
                }
                catch (Exception ex) when (ex is ArgumentException
                    or NotSupportedException
                    or System.IO.PathTooLongException)
                {
                    throw new ProcessInspectionException();
                }
                // This Windows volume is case-insensitive; the OS resolves the same
                // running EXE regardless of this caller's path casing.
                if (OwnedPaths().Any(owned => string.Equals(
                        path, owned, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }
            return false;
        }
    }

    // Resolved at call time, not construction time, so a PreferLegacyFallback
    // call made after this object was built still controls which process Play starts.
    public ProcessStartInfo CreateStartInfo() => new(GamePath)
    {
        WorkingDirectory = Path.GetDirectoryName(GamePath)!,
        UseShellExecute = false
    };

    public void Start()
    {
        // A failed migration check blocks launch.
        if (migrationPlayBlocked)
            throw new InvalidDataException(
                "Bridge game verification must finish before Play.");
        // Lock before inspection and release after process creation so a rollback
        // or replace cannot interleave with Play. Legacy-only mode has no layout.
        using (layout is null ? null : new GameInstallationLock(layout))
        {
            if (IsRunning) throw new InvalidOperationException("Conflux is already running.");
            // Only the local handle is disposed; the started game keeps running. Start returns
            // after the lock is released.
            using var process = Process.Start(CreateStartInfo())
                ?? throw new IOException("Conflux could not be started.");
        }
    }

    private static IEnumerable<ProcessRecord> InspectProcesses()
    {
        Process[] processesByName;
        try
        {
            processesByName = Process.GetProcessesByName("Conflux");
        }
        catch
        {
            // Failing to enumerate processes is reported the same way as failing to inspect one.
            throw new ProcessInspectionException();
        }

        // Records are collected into a list so every Process handle is disposed before the caller
        // enumerates them.
        var records = new List<ProcessRecord>();
        foreach (var process in processesByName)
        {
            using (process)
            {
                try
                {
                    // A null MainModule gives a null path, which IsRunning treats as an inspection
                    // failure.
                    records.Add(new ProcessRecord(process.Id, process.MainModule?.FileName, false));
                }
                catch (InvalidOperationException)
                {
                    // Harmless raced exit: this handle is no longer a running process.
                }
                catch
                {
                    // Access or module-read failures are recorded rather than dropped, so
                    // IsRunning can refuse to guess.
                    records.Add(new ProcessRecord(process.Id, null, true));
                }
            }
        }
        return records;
    }
}
