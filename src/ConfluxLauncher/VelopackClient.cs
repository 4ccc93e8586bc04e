/*
 * Wraps Velopack's UpdateManager as an update client whose calls run in order: check, download,
 * then apply and restart. An UpdateSelection, always touched under one lock, ties each download
 * and apply to the candidate that a check stored. Each instance owns the HTTP client behind its
 * web source and releases it on Dispose.
 */
namespace Conflux.Launcher;

using System.Net.Http;
using Velopack;
using Velopack.Sources;

public sealed class VelopackClient : IUpdateClient, IDisposable
{
    public static readonly Uri UpdateOrigin = new("https://conflux.example/updates/");

    public static readonly Uri ThinUpdateOrigin =
        new("https://conflux.example/launcher/updates/");
    public const string Channel = "win-x64";
    readonly OriginHttpClient http;
    readonly UpdateManager manager;

    public VelopackClient() : this(UpdateOrigin) { }

    public VelopackClient(Uri updateOrigin)
    {
        http = new OriginHttpClient(updateOrigin);
        var source = new SimpleWebSource(
            updateOrigin,
            new OriginFileDownloader(http),
            15);
        // Updates come only from the win-x64 channel, older releases are refused, and a chain of
        // more than 10 deltas falls back to a full package.
        manager = new UpdateManager(source, new UpdateOptions
        {
            ExplicitChannel = Channel,
            AllowVersionDowngrade = false,
            MaximumDeltasBeforeFallback = 10
        });
    }

    /// <summary>
    /// A manager with no current version reports "Development build".
    /// </summary>
    public string InstalledVersion => manager.CurrentVersion?.ToString() ?? "Development build";

    public bool IsInstalled => manager.IsInstalled;

    readonly object sync = new();
    readonly UpdateSelection<Velopack.UpdateInfo?> selection = new();

    public async Task<UpdateCandidate?> CheckAsync(CancellationToken cancellationToken)
    {
        if (!IsInstalled)
            throw new InvalidOperationException(
                "This development build does not receive updates.");

        Velopack.UpdateInfo? update;
        long request;
        // The request number is taken before the network wait and handed to Store, so the result
        // is recorded against this check.
        lock (sync) request = selection.BeginCheck();
        // WaitAsync stops waiting on cancellation, but the check itself keeps running.
        update = await manager.CheckForUpdatesAsync()
            .WaitAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();

        lock (sync)
        {
            // Checked again under the lock, so a cancellation that lands after the wait stores
            // nothing.
            cancellationToken.ThrowIfCancellationRequested();
            if (update is null) return null;

            var version = update.TargetFullRelease.Version.ToString();
            return selection.Store(request, version, update);
        }
    }

    public async Task DownloadAsync(UpdateCandidate candidate,
        Action<int> progress, CancellationToken cancellationToken)
    {
        Velopack.UpdateInfo update;
        // The candidate must come from an earlier check; BeginDownload resolves it to the Velopack
        // update.
        lock (sync) update = selection.BeginDownload(candidate);
        await manager.DownloadUpdatesAsync(update, progress, cancellationToken)
            .ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        lock (sync)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A candidate is marked verified only after its download finished without
            // cancellation.
            selection.MarkVerified(candidate);
        }
    }

    public void ApplyAndRestart(UpdateCandidate candidate)
    {
        lock (sync)
        {
            // Apply accepts only a candidate that a finished download has verified.
            var update = selection.GetVerified(candidate);
            manager.ApplyUpdatesAndRestart(update.TargetFullRelease);
            // The applier process takes over from here.
            selection.BeginCheck();
        }
    }

    public void Dispose() => http.Dispose();
}
