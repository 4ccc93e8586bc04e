/*
 * Appends one timestamped line per phase or Velopack log call to a per-user log file, keeping
 * three numbered backups once it reaches 1 MiB.
 */
using Velopack.Logging;
namespace Conflux.Launcher;

internal sealed class LauncherLog : IVelopackLogger
{
    private readonly object sync = new();
    private readonly string directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ConfluxLauncherLogs");
    public void Write(string phase, Exception? error = null)
    {
        // The lock keeps rotation and append from interleaving across threads, and IO or access
        // errors are swallowed so they do not reach the caller.
        lock (sync)
            try
            {
                Directory.CreateDirectory(directory);
                var path = Path.Combine(directory, "launcher.log");
                if (File.Exists(path) && new FileInfo(path).Length >= 1024 * 1024)
                {
                    // Counting down frees each slot before it is refilled: launcher.2 replaces
                    // launcher.3, then launcher.1 replaces launcher.2, then launcher.log becomes
                    // launcher.1.
                    for (var index = 3; index >= 1; index--)
                    {
                        var target = Path.Combine(directory, $"launcher.{index}.log");
                        var source = index == 1 ? path : Path.Combine(directory, $"launcher.{index - 1}.log");
                        if (File.Exists(source)) File.Move(source, target, true);
                    }

                    path = Path.Combine(directory, "launcher.log");
                }

                File.AppendAllText(path, $"{DateTimeOffset.UtcNow:O} phase={phase} exception={error?.GetType().Name ?? "none"}{Environment.NewLine}");
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Only the level and the exception's type name are written; the message text is dropped.
    /// </summary>
    public void Log(VelopackLogLevel logLevel, string message, Exception? exception) => Write($"velopack-{logLevel}", exception);
}
