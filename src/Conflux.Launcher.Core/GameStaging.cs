/*
 * Removes leftover directories under the game root whose names start with a given prefix. IO,
 * access and invalid-data errors are swallowed for each directory and for the whole scan, so one
 * stuck folder doesn't stop the others or fail the caller.
 */
using System.IO;

namespace Conflux.Launcher;

internal static class GameStaging
{
    internal static void CleanStale(string gameRoot, string prefix)
    {
        try
        {
            GameVersionStore.Safe(gameRoot);
            if (!Directory.Exists(gameRoot)) return;
            foreach (var directory in Directory.EnumerateDirectories(gameRoot))
            {
                if (!Path.GetFileName(directory).StartsWith(prefix, StringComparison.Ordinal)) continue;
                try
                {
                    GameVersionStore.Safe(directory);
                    Delete(directory);
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { }
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { }
    }

    /// <summary>
    /// Removes files before their directory, so each directory is empty when Directory.Delete runs.
    /// </summary>
    private static void Delete(string directory)
    {
        GameVersionStore.Safe(directory);
        foreach (var path in Directory.EnumerateFileSystemEntries(directory))
        {
            GameVersionStore.Safe(path);
            if (Directory.Exists(path)) Delete(path);
            else File.Delete(path);
        }
        Directory.Delete(directory);
    }
}
