/*
 * Drives the launcher screen through checking, downloading, applying, ready, failed, blocked and
 * game-running states, publishing each one through StateChanged under a lock. RefreshAsync checks
 * for an update within 15 seconds, downloads it within 30 minutes, then hands it to
 * ApplyAndRestart, re-asking the repair gate and whether the game is running between steps and
 * stopping in a Blocked or GameRunning state if either objects. RefreshAsync and Play share one
 * busy flag, so a call made while another runs returns at once. Errors become a Failed state
 * naming the stage, with the exception kept in LastError.
 */
namespace Conflux.Launcher;

public record LauncherState(
    LauncherPhase Phase,
    string Message,
    int Progress,
    bool CanPlay);

public record UpdateCandidate(string Version);

/// <summary>State machine used by the launcher view. Network and process work stays behind narrow seams.</summary>
public sealed class UpdateFlow
{
    private readonly IUpdateClient updates;
    private readonly IInstalledGame game;
    private readonly object stateLock = new();
    private readonly TimeProvider timeProvider;
    /// <summary>
    /// 0 when idle, 1 while RefreshAsync or Play runs; taken with CompareExchange and cleared in
    /// their finally blocks.
    /// </summary>
    private int operationActive;
    private bool requireGame = true;
    private IInstallationRepairGate? repair;
    private static readonly TimeSpan CheckDeadline = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DownloadDeadline = TimeSpan.FromMinutes(30);

    public UpdateFlow(
        IUpdateClient updates,
        IInstalledGame game,
        bool requireGame = true,
        IInstallationRepairGate? repair = null)
        : this(updates, game, TimeProvider.System)
    {
        this.requireGame = requireGame;
        this.repair = repair;
    }

    /// <summary>
    /// Leaves requireGame true and no repair gate, and takes the time source that drives both
    /// deadlines.
    /// </summary>
    internal UpdateFlow(
        IUpdateClient updates,
        IInstalledGame game,
        TimeProvider timeProvider)
    {
        this.updates = updates ?? throw new ArgumentNullException(nameof(updates));
        this.game = game ?? throw new ArgumentNullException(nameof(game));
        this.timeProvider = timeProvider ?? throw new ArgumentNullException(nameof(timeProvider));
    }

    /// <summary>
    /// Starts with CanPlay false, so Play does not start the game until a later state allows it.
    /// </summary>
    public LauncherState State { get; private set; } =
        new(LauncherPhase.Checking, "Checking for updates", 0, false);
    public Exception? LastError { get; private set; }

    public event Action<LauncherState>? StateChanged;

    public async Task RefreshAsync(CancellationToken cancellationToken)
    {
        if (Interlocked.CompareExchange(ref operationActive, 1, 0) != 0) return;
        var phase = LauncherPhase.Checking;
        try
        {
            // Once Applying has been reached, later refreshes do nothing.
            if (State.Phase == LauncherPhase.Applying) return;
            LastError = null;
            if (await RepairBlocks(cancellationToken)) return;
            if (DeferWhileGameRunning()) return;
            cancellationToken.ThrowIfCancellationRequested();
            SetState(new(LauncherPhase.Checking, "Checking for updates", 0, false));
            // The running check is repeated after each step because its answer can change while
            // earlier work runs.
            if (DeferWhileGameRunning()) return;
            // Throws TimeoutException after 15 seconds; a null candidate means no update is
            // available.
            var candidate = await WithDeadlineAsync(updates.CheckAsync, CheckDeadline, cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            if (await RepairBlocks(cancellationToken)) return;
            if (DeferWhileGameRunning()) return;
            if (candidate is null)
            {
                // With requireGame false a missing game still reaches Ready, but with CanPlay
                // false.
                if (game.Exists || !requireGame) SetState(new(LauncherPhase.Ready, "Ready to play", 0, game.Exists));
                else Fail(new FileNotFoundException("The installed game executable is missing"), "Game unavailable");
                return;
            }

            // phase picks the failure message in the catch below.
            phase = LauncherPhase.Downloading;
            if (await RepairBlocks(cancellationToken)) return;
            SetState(new(LauncherPhase.Downloading, $"Downloading Conflux {candidate.Version}", 0, false));
            if (DeferWhileGameRunning()) return;
            // Read by the progress callback under stateLock; once the download ends, late progress
            // reports are ignored so they cannot overwrite a newer state.
            var downloadActive = true;
            try
            {
                await WithDeadlineAsync(async token =>
                {
                    await updates.DownloadAsync(candidate, progress =>
                    {
                        lock (stateLock)
                        {
                            if (downloadActive && State.Phase == LauncherPhase.Downloading)
                            {
                                // Clamping keeps Progress in 0 to 100, so a report of 120 shows
                                // 100 and -5 shows 0.
                                SetState(State with { Progress = Math.Clamp(progress, 0, 100) });
                            }
                        }
                    }, token);
                    // The value only satisfies WithDeadlineAsync's result type.
                    return true;
                }, DownloadDeadline, cancellationToken);
            }
            finally
            {
                lock (stateLock) downloadActive = false;
            }
            cancellationToken.ThrowIfCancellationRequested();
            if (await RepairBlocks(cancellationToken)) return;
            if (DeferWhileGameRunning()) return;
            phase = LauncherPhase.Applying;
            SetState(new(LauncherPhase.Applying, $"Installing Conflux {candidate.Version}", 100, false));
            cancellationToken.ThrowIfCancellationRequested();
            if (DeferWhileGameRunning()) return;
            updates.ApplyAndRestart(candidate);
        }
        catch (Exception exception)
        {
            var message = phase switch
            {
                LauncherPhase.Downloading => "Update download failed",
                LauncherPhase.Applying => "Update installation failed",
                _ => "Update check failed"
            };
            Fail(exception, message);
        }
        finally { Volatile.Write(ref operationActive, 0); }
    }

    public void Play()
    {
        if (Interlocked.CompareExchange(ref operationActive, 1, 0) != 0) return;
        try
        {
            if (State.Phase is LauncherPhase.Applying or LauncherPhase.Blocked) return;
            // Waits synchronously on the repair gate, since Play itself is not async.
            if (RepairBlocks(CancellationToken.None).GetAwaiter().GetResult() || DeferWhileGameRunning()) return;
            if (!game.Exists)
            {
                Fail(new FileNotFoundException("The installed game executable is missing"), "Game unavailable");
                return;
            }
            // A missing game is reported as Failed before this check; an existing game still needs
            // a state that allows play.
            if (!State.CanPlay) return;
            game.Start();
            LastError = null;
            SetState(new(LauncherPhase.GameRunning, "Conflux is running", 0, false));
        }
        catch (Exception exception) { Fail(exception, "Could not start Conflux"); }
        finally { Volatile.Write(ref operationActive, 0); }
    }

    /// <summary>
    /// Runs an operation under both the caller's token and a deadline timer driven by timeProvider.
    /// </summary>
    private async Task<T> WithDeadlineAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        TimeSpan deadline,
        CancellationToken cancellationToken)
    {
        using var timeout = new CancellationTokenSource(deadline, timeProvider);
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeout.Token);
        try
        {
            // WaitAsync stops waiting at cancellation even if the operation ignores the token; the
            // following check also fails a result that arrived after cancellation.
            var result = await operation(linked.Token).WaitAsync(linked.Token);
            linked.Token.ThrowIfCancellationRequested();
            return result;
        }
        catch (OperationCanceledException exception) when (timeout.IsCancellationRequested &&
                                                           !cancellationToken.IsCancellationRequested)
        {
            throw new TimeoutException("The update operation timed out", exception);
        }
    }

    private async Task<bool> RepairBlocks(CancellationToken token)
    {
        try
        {
            // An exception from the gate counts as blocking: it is stored in LastError and the
            // state becomes Blocked.
            if (repair is null || !await repair.CheckAsync(token)) return false;
        }
        catch (Exception exception) { LastError = exception; }
        SetState(new(LauncherPhase.Blocked,
            "Installation repair must finish before continuing",
            0, false));
        return true;
    }

    private bool DeferWhileGameRunning()
    {
        if (!game.IsRunning) return false;
        SetState(new(LauncherPhase.GameRunning, "Conflux is running", 0, false));
        return true;
    }

    /// <summary>
    /// If the game is running the screen shows GameRunning instead of Failed, though LastError
    /// keeps the error; if inspecting the game throws, both errors are combined and CanPlay is
    /// false.
    /// </summary>
    private void Fail(Exception error, string message)
    {
        LastError = error;
        bool canPlay;
        try { if (DeferWhileGameRunning()) return; canPlay = game.Exists; }
        catch (Exception inspection)
        {
            LastError = new AggregateException(error, inspection);
            canPlay = false;
        }
        SetState(new(LauncherPhase.Failed, $"{message}: {error.Message}", 0, canPlay));
    }

    private void SetState(LauncherState state)
    {
        // StateChanged handlers run while the lock is held, so State and notifications change in
        // the same order.
        lock (stateLock)
        {
            State = state;
            StateChanged?.Invoke(state);
        }
    }
}
