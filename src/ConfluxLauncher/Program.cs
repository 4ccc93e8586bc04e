/*
 * Runs Velopack's startup hooks, then keeps one launcher per Windows user with a named mutex
 * before opening the WPF window. With a resolvable installation it wires the game package flow,
 * the installation state and a lazily created launcher update client into the window. Otherwise it
 * falls back to a window that offers only the launcher's own update. Each resource is disposed in
 * nested finally blocks after the window closes, and the mutex is released last.
 */
namespace Conflux.Launcher;

using System.Net.Http;
using System.Security.Principal;
using Conflux.Setup;
using Velopack;
using WpfApplication = System.Windows.Application;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        var log = new LauncherLog();
        try
        {
            // Pending updates are not applied at startup, and a failure in the hooks ends the
            // process with exit code 1.
            VelopackApp.Build()
                .SetLogger(log)
                .SetAutoApplyOnStartup(false)
                .Run();
        }
        catch (Exception e)
        {
            log.Write("startup-hooks", e);
            return 1;
        }

        // The user SID makes the mutex per user, and the Global prefix lets the same user's
        // sessions see each other's instance.
        string sid = WindowsIdentity.GetCurrent().User?.Value
            ?? throw new InvalidOperationException(
               "The Windows user could not be identified.");
        using var mutex = new Mutex(false, @"Global\ConfluxLauncher-" + sid);
        // A previous instance that crashed leaves the mutex abandoned;
        // this instance then owns it.
        bool owned;
        // A zero timeout tests ownership without blocking.
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        // A second instance exits with 0 and shows nothing; this return comes before the outer
        // try, so its finally never releases a mutex it does not own.
        if (!owned) { log.Write("second-instance", null); return 0; }

        var application = new WpfApplication();
        var window = new MainWindow();
        try
        {
            InstallationLayout layout;
            try { layout = InstallationLayout.Resolve(AppContext.BaseDirectory); }
            catch (Exception e)
            {
                // A launcher opened outside an installation may still
                // receive its own update.
                return RunSelfUpdateOnly(application, window, log, e);
            }

            IInstallationRepairGate repair = new RepairTransaction().Gate(layout.Root);
            var game = new InstalledGame(layout);
            var store = new GameVersionStore(layout);
            var http = new OriginHttpClient(new Uri("https://conflux.example/"));
            VelopackClient? updates = null;
            try
            {
                var migration = new BridgeMigration(layout);
                var updateSource = new VelopackClient();
                try
                {
                    // A build that is not installed is reported as version 0.0.0.
                    var installed = updateSource.IsInstalled
                        ? updateSource.InstalledVersion : "0.0.0";

                    UpdateFlow? launcherFlow = null;
                    var packageFlow = new GameUpdateFlow(
                        new GamePackages(new GameMetadataClient(http),
                            new GamePackageInstaller(layout, http)),
                        game, installed,
                        () => store.ReadActive()?.Version,
                        token => StartupGate.RunAsync(
                            // A pending repair, or a fault reading it,
                            // blocks the migration.
                            async t => !await PendingRepair(repair, t)
                                && await migration.PrepareAsync(game, t),
                            async t =>
                            {
                                // The launcher client is created on the first gate run, reused on
                                // later runs, and disposed once the window closes.
                                updates ??= new VelopackClient(VelopackClient.ThinUpdateOrigin);

                                // Creating the flow once keeps RenderLauncherState from being
                                // subscribed again on each gate run.
                                if (launcherFlow is null)
                                {
                                    launcherFlow = new UpdateFlow(updates, game, false);
                                    launcherFlow.StateChanged += window.RenderLauncherState;
                                }
                                await launcherFlow.RefreshAsync(t);
                                // The gate reports false while the launcher is downloading or
                                // applying its own update, so the game flow waits behind it.
                                return launcherFlow.State.Phase is not (LauncherPhase.Downloading
                                    or LauncherPhase.Applying);
                            }, token), repair);
                    window.Configure(packageFlow, game, store,
                        installed, layout.Root, log);

                    // Run blocks until the window closes.
                    try { application.Run(window); }
                    finally { updates?.Dispose(); }
                    return 0;
                }
                finally { updateSource.Dispose(); }
            }
            finally { http.Dispose(); }
        }
        catch (Exception e)
        {
            log.Write("launcher-startup", e);
            return 1;
        }
        finally
        {
            // Only an instance that owns the mutex reaches this point.
            mutex.ReleaseMutex();
        }
    }

    // A fault reading the repair state proves nothing about it, so the
    // read failing counts as a pending repair.
    static async Task<bool> PendingRepair(IInstallationRepairGate repair, CancellationToken token)
    {
        // Cancellation is rethrown rather than being read as a pending repair.
        try { return await repair.CheckAsync(token); }
        catch (Exception e) when (e is not OperationCanceledException) { return true; }
    }

    // The degraded path: only the launcher's own update is offered.
    static int RunSelfUpdateOnly(
        WpfApplication application, MainWindow window, LauncherLog log, Exception error)
    {
        log.Write("launcher-layout", error);
        // The client is disposed when this method returns after the window closes.
        using var client = new VelopackClient(VelopackClient.ThinUpdateOrigin);
        // Without a layout, the game is described by the launcher's own directory.
        var flow = SelfUpdateFallback.Create(client, new InstalledGame(AppContext.BaseDirectory));
        window.ConfigureSelfUpdateOnly(flow,
            client.IsInstalled ? client.InstalledVersion : "0.0.0",
            error.Message, log);
        application.Run(window);
        return 0;
    }
}
