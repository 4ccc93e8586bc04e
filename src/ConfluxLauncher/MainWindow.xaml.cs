/*
 * Drives the launcher's main window: it shows a rotating hero banner, a release-notes feed and a
 * status panel that mirrors the state of the game and launcher updaters. Either Configure or
 * ConfigureSelfUpdateOnly is expected after construction; one wires the full game flow, the other
 * only the launcher's own updater when the installation is unusable. State events from background
 * threads are marshalled onto the Dispatcher and rendered into the same status controls. The
 * shared lifetime token is cancelled on Closed, which stops polling, refreshes and any queued
 * renders. The hero banner works independently, crossfading two stacked image layers on a timer.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;

namespace Conflux.Launcher;

public partial class MainWindow : Window
{
    // Warm-atmosphere wallpapers; each climate's accent colour keeps the page harmonised.
    private static readonly HeroSlide[] HeroSlides =
    [
        new("hero-inferno.jpg", "Inferno / Pyromancer", "#FF7B2F"),
        new("hero-whiteout.jpg", "Whiteout / Cryomancer", "#86D9FF"),
        new("hero-tempest.jpg", "Tempest / Stormcaller", "#A986FF")
    ];
    /// <summary>
    /// A slide stays 9 s before the timer advances it, and each crossfade lasts 1.2 s, so a fade
    /// ends well before the next tick.
    /// </summary>
    private static readonly TimeSpan HeroInterval = TimeSpan.FromSeconds(9), HeroFade = TimeSpan.FromMilliseconds(1200);
    private static readonly BrushConverter BrushParser = new();
    private sealed record HeroSlide(string Image, string Label, string Colour);
    /// <summary>
    /// Cancelled when the window closes; every async path and every marshalled callback checks it
    /// so nothing touches a closed window.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Parallel to HeroSlides; an entry stays null when its image failed to load, and that slide is
    /// then left out of the cycle.
    /// </summary>
    private readonly BitmapImage?[] heroImages = new BitmapImage?[HeroSlides.Length];
    private GameUpdateFlow? flow;
    private UpdateFlow? launcherOnly;
    private InstalledGame? game;
    private GameVersionStore? store;
    private LauncherLog? log;
    /// <summary>
    /// Set while a game refresh is awaited so that the poller and the retry button cannot start an
    /// overlapping refresh.
    /// </summary>
    private bool refreshing;
    /// <summary>
    /// True while a launcher update is being applied; RenderGameState then leaves the status panel
    /// alone so game events cannot overwrite the install message.
    /// </summary>
    private bool launcherApplying;
    private SlideCycle? heroCycle;
    private DispatcherTimer? heroTimer;
    /// <summary>
    /// Records which of the two hero layers holds the visible slide; ShowHero flips it on every
    /// call.
    /// </summary>
    private bool heroFrontShown;
    private string launcherVersionText = "";
    /// <summary>
    /// The game directory whose changelog the feed last read; RefreshFeedSource compares against it
    /// to avoid reparsing on every state change.
    /// </summary>
    private string? feedGameDirectory;
    private readonly Ellipse?[] heroDots = new Ellipse?[HeroSlides.Length];
    internal string InstallationRoot { get; set; } = "";

    public MainWindow()
    {
        InitializeComponent();
        // The hero starts at construction, before either Configure method runs, so it does not
        // depend on the update flows.
        InitHero();
    }

    internal void Configure(
        GameUpdateFlow gameFlow,
        InstalledGame installedGame,
        GameVersionStore versions,
        string launcherVersion,
        string installationRoot,
        LauncherLog logger)
    {
        flow = gameFlow;
        game = installedGame; store = versions; log = logger; InstallationRoot = installationRoot;
        InstalledLabel.ToolTip = $"Launcher {launcherVersion}";
        AboutButton.Click += (_, _) => MessageBox.Show(this, $"Conflux Launcher {launcherVersion}", "About Conflux", MessageBoxButton.OK, MessageBoxImage.Information);
        // Read with no game directory here, so the first feed comes from the launcher's own files
        // until RefreshFeedSource finds an installed game.
        LoadReleaseNotes(launcherVersion);
        flow.StateChanged += OnStateChanged;
        Feed.GotKeyboardFocus += (_, _) => FeedFocus.Background = Brush("#F2A93B");
        Feed.LostKeyboardFocus += (_, _) => FeedFocus.Background = Brushes.Transparent;
        Loaded += async (_, _) =>
        {
            // The poller starts only after the first refresh has finished, so it sees a settled
            // phase rather than the initial one.
            await Refresh();
            _ = PollGameOwnership();
        };
        // Unsubscribing stops the flow, which can outlive the window, from queuing renders against
        // it.
        Closed += (_, _) => { lifetime.Cancel(); flow.StateChanged -= OnStateChanged; };
    }

    internal void ConfigureSelfUpdateOnly(UpdateFlow launcherFlow, string launcherVersion, string problem, LauncherLog logger)
    {
        launcherOnly = launcherFlow;
        log = logger;
        InstalledLabel.ToolTip = $"Launcher {launcherVersion}";
        InstalledLabel.Text = "Game unavailable";
        StatusIcon.Text = "!";
        StatusTitle.Text = "Installation problem";
        Substatus.Text = $"Conflux cannot use this installation yet ({problem}). The launcher is checking for an update that may fix it.";
        PlayButton.IsEnabled = false;
        RetryButton.Content = "Check for updates";
        // Failures additionally put the message into the notice line, re-checking the lifetime
        // because the window may have closed before the Dispatcher runs it.
        launcherFlow.StateChanged += state =>
        {
            RenderLauncherState(state);
            if (state.Phase == LauncherPhase.Failed)
                Dispatcher.BeginInvoke(() => { if (!lifetime.IsCancellationRequested) Notice.Text = state.Message; });
        };
        Loaded += async (_, _) => await Refresh();
        Closed += (_, _) => lifetime.Cancel();
    }

    // Hero crossfades are skipped when Windows client-area animation is turned off.
    private static bool Animated => SystemParameters.ClientAreaAnimation;

    // Load every hero exactly once (never per tick) and crossfade them on a timer.
    private void InitHero()
    {
        // A slide whose image fails to load is kept as null instead of aborting, so one missing
        // resource only removes that slide. Freezing makes the bitmap immutable and shareable.
        for (int i = 0; i < HeroSlides.Length; i++)
            try { var b = new BitmapImage(new Uri($"pack://application:,,,/Resources/{HeroSlides[i].Image}")); b.Freeze(); heroImages[i] = b; }
            catch (Exception) { heroImages[i] = null; }
        // The cycle receives one availability flag per slide; a negative Current is treated as
        // nothing being available, and the hero is then left empty with no dots or timer.
        var cycle = heroCycle = new SlideCycle([.. heroImages.Select(i => i is not null)]);
        if (cycle.Current < 0) return;
        for (int i = 0; i < HeroSlides.Length; i++)
        {
            // No dot is created for an unavailable slide, so heroDots keeps a null at that index
            // and ShowHero skips it.
            if (heroImages[i] is null) continue;
            // Copies the loop variable so each click handler jumps to its own slide.
            int index = i;
            // A transparent Fill with the slide's accent Stroke draws a ring;
            // when active, it fills itself in the accent colour. The Border's padding widens the click target.
            var dot = new Ellipse { Width = 9, Height = 9, StrokeThickness = 1.2, Stroke = Brush(HeroSlides[i].Colour), Fill = Brushes.Transparent };
            var target = new Border { Background = Brushes.Transparent, Padding = new Thickness(5), Cursor = Cursors.Hand, Child = dot,
                ToolTip = HeroSlides[i].Label };
            target.MouseLeftButtonUp += (_, _) =>
            {
                if (cycle.Current == index) return;
                cycle.Jump(index);
                ShowHero(cycle.Current, animate: true);
                RestartHeroTimer(); // a manual jump shouldn't be followed immediately by an auto-hop
            };
            heroDots[i] = dot;
            HeroDots.Children.Add(target);
        }
        ShowHero(cycle.Current, animate: false);
        // With only one usable slide there is nothing to rotate, so the dots are hidden and no
        // timer is created.
        if (cycle.AvailableCount < 2) { HeroDots.Visibility = Visibility.Collapsed; return; }
        var timer = heroTimer = new DispatcherTimer { Interval = HeroInterval };
        timer.Tick += (_, _) => { cycle.Next(); ShowHero(cycle.Current, animate: true); };
        // Starting is tied to activation, restore and load while minimizing stops it, so the
        // banner does not cycle while minimized.
        Activated += (_, _) => { if (WindowState != WindowState.Minimized) timer.Start(); };
        StateChanged += (_, _) => { if (WindowState == WindowState.Minimized) timer.Stop(); else timer.Start(); };
        Loaded += (_, _) => { if (WindowState != WindowState.Minimized) timer.Start(); };
    }

    /// <summary>
    /// Stopping and restarting resets the interval, giving the chosen slide a full 9 s before the
    /// next automatic hop.
    /// </summary>
    private void RestartHeroTimer()
    {
        if (heroTimer == null) return;
        heroTimer.Stop();
        if (WindowState != WindowState.Minimized) heroTimer.Start();
    }

    /// <summary>
    /// Renders a frozen frame of the crossfade at fraction t between 0 and 1. The two ShowHero
    /// calls flip heroFrontShown twice, leaving it unchanged, so the pair chosen below is the layer
    /// holding 'from'; the swap then makes incoming the layer holding 'to'. With t = 0.25 the
    /// incoming image and label sit at 0.25 and the outgoing label at 0.75, while the outgoing
    /// image stays fully opaque, as in the animated fade.
    /// </summary>
    internal void PreviewHero(int from, int to, double t)
    {
        ShowHero(from, false); ShowHero(to, false);
        var (incoming, outgoing) = heroFrontShown ? (HeroBack, HeroFront) : (HeroFront, HeroBack);
        var (inLabel, outLabel) = heroFrontShown ? (HeroLabelBack, HeroLabel) : (HeroLabel, HeroLabelBack);
        (incoming, outgoing) = (outgoing, incoming);
        (inLabel, outLabel) = (outLabel, inLabel);
        incoming.Opacity = t; inLabel.Opacity = t; outLabel.Opacity = 1 - t; outgoing.Opacity = 1;
    }

    private void ShowHero(int index, bool animate)
    {
        // Fills only the active slide's dot with its accent colour and turns the others back into
        // rings.
        for (int i = 0; i < heroDots.Length; i++)
            if (heroDots[i] is { } dot) dot.Fill = i == index ? Brush(HeroSlides[i].Colour) : Brushes.Transparent;
        // The two layers crossfade; Panel.ZIndex decides which layer is on top.
        var (incoming, outgoing) = heroFrontShown ? (HeroBack, HeroFront) : (HeroFront, HeroBack);
        var (inLabel, outLabel) = heroFrontShown ? (HeroLabelBack, HeroLabel) : (HeroLabel, HeroLabelBack);
        // The incoming layer is raised above the outgoing one so its fade-in is drawn over the
        // still-opaque previous image.
        Panel.SetZIndex(incoming, 1); Panel.SetZIndex(outgoing, 0);
        incoming.Source = heroImages[index];
        inLabel.Text = HeroSlides[index].Label;
        heroFrontShown = !heroFrontShown;
        // Clearing running animations first matters: an animation's held value overrides local
        // Opacity, so without this the assignments below, or a fade interrupted by a quick click,
        // would leave stale opacities.
        foreach (UIElement element in new UIElement[] { incoming, outgoing, inLabel, outLabel })
            element.BeginAnimation(UIElement.OpacityProperty, null);
        if (animate && Animated)
        {
            incoming.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, HeroFade));
            inLabel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, HeroFade));
            outLabel.BeginAnimation(OpacityProperty, new DoubleAnimation(1, 0, HeroFade));
            // Hold the outgoing layer at full opacity for the WHOLE crossfade, then drop it in
            // a single step. Animating it to 0 would expose whatever sits beneath the hero.
            outgoing.Opacity = 1;
            // Runs from 1 to 0 in 1 ms, starting only once HeroFade has elapsed, so the outgoing
            // layer stays opaque for the whole fade and then vanishes at once, holding 0
            // afterwards.
            var hold = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(1)) { BeginTime = HeroFade };
            outgoing.BeginAnimation(OpacityProperty, hold);
        }
        else
        {
            // Without animation the swap is immediate: the new layer and label fully shown, the
            // old ones fully hidden.
            incoming.Opacity = 1; outgoing.Opacity = 0; inLabel.Opacity = 1; outLabel.Opacity = 0;
        }
    }

    private void LoadReleaseNotes(string version, string? gameDirectory = null)
    {
        launcherVersionText = version;
        // The directory is recorded before reading, so a read that fails is not retried until the
        // game directory changes.
        feedGameDirectory = gameDirectory;
        try
        {
            var changelog = ChangelogFeed.ReadChangelog(gameDirectory, AppContext.BaseDirectory);
            // The legacy notes file is read with a cap of 128 * 1024 = 131072. Only IO and access
            // errors are caught and logged; any other exception reaches the caller.
            var legacy = ChangelogFeed.ReadCapped(Path.Combine(AppContext.BaseDirectory, "release-notes.txt"), 128 * 1024);
            LoadFeed(changelog, legacy, version);
        }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        { log?.Write("release-notes", caught); }
    }

    private void RefreshFeedSource()
    {
        string? directory = null;
        // Any failure while inspecting the game leaves directory null, which falls back to the
        // launcher's own notes.
        try { if (game?.Exists == true) directory = Path.GetDirectoryName(game.GamePath); }
        catch (Exception) { }
        // Case-insensitive, as Windows paths are; null equal to null means no reload when no game
        // was found either time.
        if (!string.Equals(directory, feedGameDirectory, StringComparison.OrdinalIgnoreCase))
            LoadReleaseNotes(launcherVersionText, directory);
    }

    // Up to 12 releases, newest first, each with the feed's coloured groups.
    internal void LoadFeed(string changelog, string releaseNotes, string version)
    {
        var entries = ChangelogFeed.Parse(changelog, ChangelogFeed.DefaultMaxEntries);
        // The changelog takes priority; release notes are used only when it yields no entries.
        if (entries.Count == 0) entries = ChangelogFeed.FromReleaseNotes(releaseNotes, version);
        FeedPanel.Children.Clear();
        // When neither source produced an entry, a fixed welcome message replaces the feed.
        if (entries.Count == 0)
        {
            FeedPanel.Children.Add(Text("Your next run awaits", "Grenze", 26, "#D9C9A9", FontWeights.Normal));
            FeedPanel.Children.Add(Text("Updates are checked each time you open Conflux.\nGather your party, choose your elements, and begin.",
                null, 16, "#A99F8E", FontWeights.Normal, new Thickness(0, 6, 0, 0)));
            return;
        }
        // Only the first entry gets the LATEST badge, and the last has no bottom margin so the
        // list ends flush.
        for (int i = 0; i < entries.Count; i++) FeedPanel.Children.Add(BuildEntry(entries[i], i == 0, i == entries.Count - 1));
        Feed.ScrollToTop();
    }

    /// <summary>
    /// Parses any colour string BrushConverter accepts, such as "#F2A93B", returning a new brush on
    /// each call.
    /// </summary>
    private static Brush Brush(string hex) => (Brush)BrushParser.ConvertFromString(hex)!;

    private TextBlock Text(string text, string? family, double size, string colour, FontWeight weight, Thickness? margin = null)
    {
        var block = new TextBlock { Text = text, FontSize = size, Foreground = Brush(colour), FontWeight = weight,
            TextWrapping = TextWrapping.Wrap, Margin = margin ?? new Thickness(0) };
        // The family is a resource key, and FindResource throws when that key is not defined in
        // the window's resources.
        if (family is not null) block.FontFamily = (FontFamily)FindResource(family);
        return block;
    }

    private UIElement BuildEntry(FeedEntry entry, bool latest, bool last)
    {
        var card = new StackPanel { Margin = new Thickness(0, 0, 0, last ? 0 : 26) };

        var head = new StackPanel { Orientation = Orientation.Horizontal };
        head.Children.Add(Text(entry.Version, "Barlow", 20, "#F3ECE0", FontWeights.SemiBold));
        if (latest)
            head.Children.Add(new Border { BorderBrush = Brush("#F2A93B"), BorderThickness = new Thickness(1),
                Margin = new Thickness(10, 0, 0, 0), Padding = new Thickness(6, 0, 6, 1), VerticalAlignment = VerticalAlignment.Center,
                Child = Text(Spaced("LATEST"), "Barlow", 11, "#F2A93B", FontWeights.SemiBold) });
        card.Children.Add(head);
        // An empty title is skipped so the version line sits directly above the groups.
        if (entry.Title.Length > 0)
            card.Children.Add(Text(entry.Title, "Grenze", 24, "#D9C9A9", FontWeights.Normal, new Thickness(0, 2, 0, 6)));

        foreach (FeedGroup group in entry.Groups)
        {
            // Nameless groups render only their bullets, without a heading.
            if (group.Name.Length > 0)
                card.Children.Add(Text(Spaced(group.Name.ToUpperInvariant()), "Barlow", 12, GroupColour(group.Name),
                    FontWeights.SemiBold, new Thickness(0, 12, 0, 5)));
            foreach (FeedBullet bullet in group.Bullets)
            {
                var row = new Grid { Margin = new Thickness(0, 0, 0, 7) };
                // A fixed 16 px first column holds the marker, keeping wrapped bullet text aligned
                // in the second column.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                // A 4×4 square rotated 45° about its centre (2,2) becomes a small diamond, nudged
                // down 9 px to line up with the first text line.
                var marker = new Border { Width = 4, Height = 4, Background = Brush("#514637"),
                    HorizontalAlignment = HorizontalAlignment.Left, VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(2, 9, 0, 0),
                    RenderTransform = new RotateTransform(45, 2, 2) };
                var content = new TextBlock { FontSize = 15, LineHeight = 22, TextWrapping = TextWrapping.Wrap, Foreground = Brush("#A99F8E") };
                // The subject is drawn bold, with a colon and two spaces only when a body follows:
                // subject "Frost" with body "slows more" reads "Frost:  slows more", while a
                // subject alone gets no colon.
                if (bullet.Subject.Length > 0)
                    content.Inlines.Add(new Run(bullet.Subject + (bullet.Body.Length > 0 ? ":  " : ""))
                    { Foreground = Brush("#F3ECE0"), FontWeight = FontWeights.Bold });
                content.Inlines.Add(new Run(bullet.Body));
                Grid.SetColumn(content, 1);
                row.Children.Add(marker); row.Children.Add(content);
                card.Children.Add(row);
            }
        }
        return card;
    }

    // Letter-spaced caps for small labels.
    private static string Spaced(string s) => string.Join("\u200A", s.Select(c => c.ToString()));

    /// <summary>
    /// Matching is case-insensitive, so "Fixes" and "FIXES" both get the ice colour.
    /// </summary>
    private static string GroupColour(string group) => group.ToLowerInvariant() switch
    {
        "balance" => "#F2A93B",   // gold
        "fixes" => "#86D9FF",     // ice
        _ => "#A99F8E",           // features and any other group
    };

    // Background download threads raise this; always marshal to the Dispatcher.
    private void OnStateChanged(GameState state)
    {
        // Checked both before queuing and inside the callback, because the window can close
        // between the event and the Dispatcher running it.
        if (lifetime.IsCancellationRequested) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (lifetime.IsCancellationRequested) return;
            RenderGameState(state);
            Exception? error = flow?.LastError;
            // Any last error on the flow is logged under the current phase name each time a state
            // is rendered.
            if (error is not null) log?.Write(state.Phase.ToString(), error);
        });
    }

    internal void RenderLauncherState(LauncherState state)
    {
        if (lifetime.IsCancellationRequested) return;
        _ = Dispatcher.BeginInvoke(() =>
        {
            if (lifetime.IsCancellationRequested) return;
            // Set on every launcher state, so the block on game rendering lifts as soon as the
            // phase leaves Applying.
            launcherApplying = state.Phase == LauncherPhase.Applying;
            // Other phases change nothing here except that, in self-update-only mode, the retry
            // button is enabled again.
            if (state.Phase is not (LauncherPhase.Downloading or LauncherPhase.Applying)) { if (launcherOnly is not null) RetryButton.IsEnabled = true; return; }
            StatusTitle.Text = state.Phase == LauncherPhase.Downloading ? "Updating launcher" : "Installing launcher update";
            Substatus.Text = state.Message;
            // Both buttons are disabled while the launcher downloads or applies so the game cannot
            // be started or refreshed mid-update.
            PlayButton.IsEnabled = RetryButton.IsEnabled = false;
            PlayLabel.Text = "Updating…"; DownloadProgress.Visibility = ProgressLabel.Visibility = Visibility.Visible;
            DownloadProgress.Value = state.Progress; ProgressLabel.Text = $"{state.Progress}% downloaded";
        });
    }

    internal void RenderGameState(GameState state)
    {
        // Runs on the Dispatcher; while the launcher update is applying, game states are dropped
        // rather than queued.
        if (launcherApplying) return;   // the launcher update is being applied
        StatusTitle.Text = state.Phase switch
        {
            GamePhase.Absent => "Your next run awaits",
            GamePhase.Installing => "Installing Conflux",
            GamePhase.Playable => "Ready to play",
            GamePhase.Running => "Conflux is running",
            GamePhase.Failed => "Update unavailable",
            GamePhase.Blocked => "Please wait",
            GamePhase.UpdateAvailable => "Game update available",
            _ => "Checking for updates"
        };
        Substatus.Text = state.Phase switch
        {
            GamePhase.Absent => "Install the game to begin your adventure.",
            GamePhase.Playable => "Your installed game is ready.",
            GamePhase.Installing => "Your game will be ready in a moment.",
            GamePhase.Running => "Updates will resume after your game closes.",
            GamePhase.Failed when state.CanPlay => "You can play your installed version or retry.",
            _ => state.Message
        };
        // The install button reveals the size and destination before committing.
        InstallDetails.Visibility = state.CanInstall && state.ArchiveLength > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Bytes become MiB by dividing by 1,048,576: 52,428,800 bytes shows as "50 MB", 1,572,864
        // as "1.5 MB".
        InstallDetails.Text = $"Download: {state.ArchiveLength / 1_048_576d:0.#} MB\nInstall location: {InstallationRoot}";
        StatusIcon.Text = state.Phase switch { GamePhase.Playable => "✓", GamePhase.Failed => "!", GamePhase.Running => "▶", _ => "↓" };
        // Enabled whenever either action is possible; PlayClick picks between them by CanPlay at
        // click time.
        PlayButton.IsEnabled = state.CanPlay || state.CanInstall;
        // Outside the fixed phases the label follows the capabilities: Play if playable, "Retry
        // install" if only installable, and Play on a disabled button otherwise.
        PlayLabel.Text = state.Phase switch
        {
            GamePhase.Absent => "Install game",
            GamePhase.Installing => "Installing…",
            GamePhase.Running => "Playing",
            _ => state.CanPlay ? "▶  Play" : state.CanInstall ? "Retry install" : "▶  Play"
        };

        // Dark text on the enabled button, light beige when disabled.
        PlayLabel.Foreground = new SolidColorBrush(PlayButton.IsEnabled ? Color.FromRgb(42, 26, 6) : Color.FromRgb(217, 201, 169));
        RetryButton.Content = state.Phase == GamePhase.Failed ? "Retry" : "Check for updates";
        // Checking is offered only in settled phases, never during an install or while the game
        // runs.
        RetryButton.IsEnabled = state.Phase is GamePhase.Absent or GamePhase.Playable or GamePhase.Failed or GamePhase.Blocked;
        DownloadProgress.Visibility = state.Phase == GamePhase.Installing ? Visibility.Visible : Visibility.Collapsed;
        ProgressLabel.Visibility = state.Phase == GamePhase.Installing ? Visibility.Visible : Visibility.Collapsed;
        // The percentage guards against TotalBytes of 0, where the division would give NaN or
        // infinity; 30 of 120 bytes gives 25.
        DownloadProgress.Value = state.TotalBytes > 0 ? 100.0 * state.CompletedBytes / state.TotalBytes : 0;
        ProgressLabel.Text = $"{state.CompletedBytes / 1_048_576d:0.0} / {state.TotalBytes / 1_048_576d:0.0} MB downloaded";
        Notice.Text = state.Phase == GamePhase.Failed && state.CanPlay
            ? "You can still play your installed version.\nReconnect to check for the latest update." : "";
        // An installed game's changelog replaces the bundled patch notes.
        RefreshFeedSource();
        try
        {
            // The active stored version wins; otherwise the label distinguishes a game that exists
            // without a stored version from none. Any exception from the store or game check
            // replaces the label with an error message.
            var active = store?.ReadActive();
            InstalledLabel.Text = active is not null ? $"Game {active.Version}" : game?.Exists == true ? "Bundled game" : "Game not installed";
        }
        catch { InstalledLabel.Text = "Game activation unavailable"; }
    }

    private async Task Refresh()
    {
        // In self-update-only mode the launcher flow is refreshed directly, without the overlap
        // guard used for the game flow.
        if (launcherOnly is { } selfOnly) { await selfOnly.RefreshAsync(lifetime.Token); return; }
        if (flow is null || refreshing || lifetime.IsCancellationRequested) return;
        refreshing = true;
        // The flag is cleared in finally so a failed refresh cannot block every later one.
        try { await flow.RefreshAsync(lifetime.Token); }
        finally { refreshing = false; }
    }

    private async Task PollGameOwnership()
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(2));
        try
        {
            // Ticks every 2 s until the lifetime is cancelled, skipping ticks while a refresh is
            // in progress or the phase is neither Running nor Playable.
            while (await timer.WaitForNextTickAsync(lifetime.Token))
            {
                if (flow is null || game is null || refreshing) continue;
                var phase = flow.State.Phase;
                if (phase is not (GamePhase.Running or GamePhase.Playable)) continue;
                bool needRefresh;
                // Running always refreshes so the launcher notices the game exiting; Playable
                // refreshes only when the game is found running, such as one started outside the
                // launcher. If the process cannot be inspected, a refresh is forced.
                try { needRefresh = phase == GamePhase.Running || game.IsRunning; }
                catch (ProcessInspectionException) { needRefresh = true; }
                if (needRefresh) await Refresh();
            }
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        catch (Exception caught) { log?.Write("process-poll", caught); }
    }

    /// <summary>
    /// DragMove throws unless the left button is down, hence the check.
    /// </summary>
    private void TitleDrag(object sender, MouseButtonEventArgs e) { if (e.LeftButton == MouseButtonState.Pressed) DragMove(); }
    private void MinimizeClick(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseClick(object sender, RoutedEventArgs e) => Close();
    private async void PlayClick(object sender, RoutedEventArgs e)
    {
        if (flow is null) return;
        // Plays when the current state allows it, otherwise installs; both observe the window's
        // lifetime token.
        if (flow.State.CanPlay) await flow.PlayAsync(lifetime.Token);
        else await flow.InstallAsync(lifetime.Token);
    }
    private async void RetryClick(object sender, RoutedEventArgs e) => await Refresh();
    private void FolderClick(object sender, RoutedEventArgs e)
    {
        if (game is null) return;
        // Opens the folder containing the game executable by starting explorer.exe directly with
        // that path; a failure is logged rather than shown.
        try { Process.Start(new ProcessStartInfo("explorer.exe", Path.GetDirectoryName(game.GamePath)!) { UseShellExecute = false }); }
        catch (Exception caught) { log?.Write("game-folder", caught); }
    }
}
