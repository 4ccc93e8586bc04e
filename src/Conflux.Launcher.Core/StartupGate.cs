/*
 * Runs the migration, then always the launcher refresh, even after a migration error, and returns
 * true only when both report true. A migration error is rethrown after the refresh with its
 * original stack trace.
 */
using System.Runtime.ExceptionServices;
namespace Conflux.Launcher;

public static class StartupGate
{
    public static async Task<bool> RunAsync(
        Func<CancellationToken, Task<bool>> migrate,
        Func<CancellationToken, Task<bool>> refreshLauncher,
        CancellationToken token)
    {
        Exception? failure = null;
        var complete = false;
        try { complete = await migrate(token); }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception exception) { failure = exception; }
        bool refresh;
        try { refresh = await refreshLauncher(token); }
        catch when (failure is not null) { refresh = false; }
        if (failure is not null) ExceptionDispatchInfo.Capture(failure).Throw();
        return complete && refresh;
    }
}
