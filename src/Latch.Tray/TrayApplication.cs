using System.Drawing;
using System.Reflection;
using Latch.Core.Diagnostics;
using Latch.Core.Licensing;
using Latch.Core.Persistence;
using Latch.Core.Sessions;
using Latch.Ipc;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;

namespace Latch.Tray;

/// <summary>
/// The tray icon, which is the user's only window onto Latch: it shows what is locked right now, lets
/// them answer the offer prompt, and surfaces service messages. It holds no policy; it renders what the
/// service tells it and sends commands back.
/// </summary>
/// <remarks>
/// <para>
/// It also answers <see cref="PlatformRequest"/> work that arrives over the pipe, by handing it to the
/// platform agent and sending the answer back.
/// </para>
/// </remarks>
public sealed class TrayApplication : ApplicationContext
{
    /// <summary>
    /// How often the licence is asked about even when nothing prompts it.
    /// </summary>
    private static readonly TimeSpan LicenceCheckInterval = TimeSpan.FromMinutes(30);

    private readonly NotifyIcon _icon;
    private readonly LatchPipeClient _client;
    private readonly PlatformAgent _agent;
    private readonly SpoSignIn _signIn;
    private readonly ILoggerFactory _loggers;
    private readonly ILogger<TrayApplication> _log;
    private readonly SynchronizationContext _ui;
    private readonly LicenceManager _licence;
    private readonly System.Threading.Timer _licenceTimer;
    private readonly CancellationTokenSource _cts = new();
    private StatusSnapshot? _status;
    private OfferPrompt? _pendingOffer;
    /// <summary>Whether the last balloon shown was the offer, so a click on any other answers nothing.</summary>
    private bool _offerBalloonShown;

    /// <summary>
    /// The page the menu's "Buy a licence" items open.
    /// </summary>
    private const string BuyUrl = "https://vendor.example/pricing";

    public TrayApplication(
        PlatformAgent agent, SpoSignIn signIn, ILoggerFactory? loggers = null)
    {
        _agent = agent;
        _signIn = signIn;
        _loggers = loggers ?? NullLoggerFactory.Instance;
        _log = _loggers.CreateLogger<TrayApplication>();

        // Take an activation key from the policy first, so a fresh install has a licence the moment it
        // starts (and so does one that lost its data directory but kept its policy).
        var store = new FileLicenceCache();
        if (store.LastLoadFailure is { } storeProblem)
        {
            // Worth seeing in the log: the licence store could not be read.
            _log.LogWarning("Licence store: {Failure}", storeProblem);
        }

        _licence = new LicenceManager(
            new HttpLicenceService(
                new System.Net.Http.HttpClient(), _signIn.Options.LicenceServiceUrl,
                _loggers.CreateLogger<HttpLicenceService>()),
            store,
            log: _loggers.CreateLogger<LicenceManager>(),
            policyKey: _signIn.Options.LicenceKey ?? AgentOptions.PolicyLicenceKey);

        // The agent asks the licence manager, each time, whether Latch may act for the people signed in here.
        _agent.SetLicence(() => _licence.Current);

        // In the normal case this captures the UI context the tray is built on. A fresh
        // WindowsForms context is the fallback when the constructor runs without one, so that Post
        // always has a target.
        _ui = SynchronizationContext.Current ?? new WindowsFormsSynchronizationContext();
        _icon = new NotifyIcon
        {
            Icon = LoadTrayIcon(),
            Text = "Latch: connecting…",
            Visible = true,
            ContextMenuStrip = new(),
        };
        // A click on any balloon accepts the pending offer once, including a notification balloon
        // shown after the offer while that offer is still unanswered.
        _icon.BalloonTipClicked += OnBalloonClicked;

        // OnServiceMessage is called from the pipe's thread, not the UI thread.
        _client = new LatchPipeClient(OnServiceMessage, _loggers.CreateLogger<LatchPipeClient>());
        _client.ConnectionChanged += OnConnectionChanged;
        // Announce readiness to the service not only when the pipe first connects but whenever it
        // changes afterwards. Otherwise a service connection that lands while we are still signing
        // in would leave the service believing we cannot act, until something else changed.
        _agent.ReadinessChanged += () =>
        {
            var snapshot = _agent.Describe();
            _log.LogInformation("Readiness changed: canAct={CanAct}; announcing", snapshot.CanActOnPlatform);
            // Sends are fire-and-forget. The pipe client owns the delivery and any failure of it,
            // and _cts stops any send still pending at shutdown.
            _ = _client.SendAsync(snapshot, _cts.Token);
            // ReadinessChanged may be raised from any thread, so the menu rebuild is posted to the
            // UI thread.
            Post(RebuildMenu);

            // A sign-in may change the licence verdict, so check now rather than at the next half hour.
            if (snapshot.CanActOnPlatform)
            {
                _ = CheckLicenceAsync(force: true);
            }
        };

        _licence.Changed += decision =>
        {
            // A new verdict changes what Latch may do, so readiness is re-announced: without it the
            // service would keep the answer it was last given.
            _log.LogInformation(
                "Licence changed: {Verdict} -- {Reason}; announcing", decision.Verdict, decision.Reason);
            // Describe is called again so that the announcement reflects the new licence, since
            // the agent reads _licence.Current through the delegate set above.
            _ = _client.SendAsync(_agent.Describe(), _cts.Token);
            Post(RebuildMenu);
        };

        // Logging off ends the session, which is one of our release triggers, but it gives us only an
        // instant to act on it. Ask the service to check every open file back in while the session is
        // still ours to upload under.
        SystemEvents.SessionEnding += OnSessionEnding;

        // The connect loop starts only after every handler is attached, so the first
        // ConnectionChanged is not missed.
        _ = _client.RunAsync(_cts.Token);

        // Try a silent SSO sign-in at startup so that a restart does not leave the user
        // unauthenticated until they notice. If there is no cached token this returns quickly.
        _ = _signIn.TrySilentAsync(_cts.Token);

        // Ask about the licence after the usual interval; each check plans the next one.
        _licenceTimer = new System.Threading.Timer(
            static state => _ = ((TrayApplication)state!).CheckLicenceAsync(),
            this,
            LicenceCheckInterval,
            System.Threading.Timeout.InfiniteTimeSpan);

        // The first build runs with no status, so it shows "No files locked right now" and the
        // sign-in entries until the service replies.
        RebuildMenu();
    }

    /// <summary>
    /// Ask the licence server about Latch's licence now, using the identity we already have.
    /// </summary>
    /// <remarks>
    /// A failed check is logged as a warning and otherwise ignored, because the worst outcome of not
    /// checking is that the verdict from earlier keeps being used.
    /// </remarks>
    private async Task CheckLicenceAsync(bool force = false)
    {
        try
        {
            // When force is true, the manager may skip any throttling and ask the server straight
            // away; readiness changes use this after a successful sign-in.
            await _licence.RefreshAsync(_signIn.Identity, _cts.Token, force).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Licence check failed");
        }
        finally
        {
            // Ask again about when the verdict can next change, not at every interval. Disposal can race
            // the last tick on a fast exit.
            try
            {
                // Each pass re-arms the one-shot timer, so a check runs again only because the
                // previous one finished. A failed or cancelled check still reaches this finally
                // block, so the schedule never stops.
                var wait = _licence.NextReview(LicenceCheckInterval);
                // The null-conditional is there because the readiness handler can start a check
                // before _licenceTimer has been assigned later in the constructor.
                _licenceTimer?.Change(wait, System.Threading.Timeout.InfiniteTimeSpan);

                // A wait equal to the interval is the normal cadence and is not logged. A shorter
                // wait means a trial or licence boundary is near.
                if (wait < LicenceCheckInterval)
                {
                    // Worth logging: it is when the verdict can change next.
                    _log.LogInformation(
                        "Licence: next review in {Next} (the verdict can change then)", wait);
                }
            }
            catch (ObjectDisposedException)
            {
                // Shutting down; there is no longer a timer to plan.
            }
        }
    }

    private static Icon LoadTrayIcon()
    {
        try
        {
            // The resource name is the default namespace plus the file name. If it is renamed, the
            // stream is null and the generic application icon is used.
            using var stream = typeof(TrayApplication).Assembly
                .GetManifestResourceStream("Latch.Tray.latch.ico");
            if (stream is not null)
            {
                // The icon is sized to the system's small icon, so the shell does not have to
                // scale a larger frame in the tray.
                return new Icon(stream, SystemInformation.SmallIconSize);
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException)
        {
            // A broken manifest or a non-icon resource should not take the whole tray down with it; the
            // shell silently draws no icon at all for one, which is far less legible than its default.
        }

        return SystemIcons.Application;
    }

    private void OnConnectionChanged(bool connected)
    {
        if (connected)
        {
            // Announce readiness as soon as we (re)connect so the service knows it can start
            // offering Check Out prompts or sweep without us.
            var initial = _agent.Describe();
            _log.LogInformation("Connected; announcing canAct={CanAct}", initial.CanActOnPlatform);
            // This announcement repeats on each reconnect, because a restarted service keeps no
            // memory of what the tray last said.
            _ = _client.SendAsync(initial, _cts.Token);

            // Say once that the tray icon may be hidden under the overflow chevron (Windows 10/11 give a
            // new icon that overflow place by default, which reads as the icon never having appeared).
            if ((AgentOptions.PolicyShowFirstRunNotice
                    ?? _signIn.Options.ShowFirstRunNotice)
                && FirstRunNotice.IsPending())
            {
                // The notice is marked before it is shown, so a reconnect or a crash cannot show
                // it twice.
                FirstRunNotice.MarkShown();
                _log.LogInformation("Showing the first-run notice about the tray icon");
                Post(() => ShowBalloonTip(
                    20_000,
                    "Latch is running",
                    "Its icon may be hidden in the ▲ overflow area next to the clock. Drag it onto the" +
                    " taskbar to see lock status and to sign in, pause or answer prompts.",
                    ToolTipIcon.Info));
            }
        }
        // The icon text is updated on every change, including a disconnect.
        Post(() => UpdateIcon(connected));
    }

    /// <summary>
    /// Make sure nothing is left checked out because the machine, not Latch, ended the session.
    /// </summary>
    /// <remarks>
    /// Each file that is still locked or waiting is checked in, or its check-out discarded, waiting a
    /// short while for each command to be sent.
    /// </remarks>
    private void OnSessionEnding(object? sender, SessionEndingEventArgs e)
    {
        // The four states taken here are the same ones that get "Check in now" in the menu. With
        // no snapshot yet, the list is empty and nothing is sent.
        var open = _status?.Files.Where(f => f.State is SessionState.Held or SessionState.HeldDirty
            or SessionState.AwaitingUpload or SessionState.AwaitingUploadStalled).ToList() ?? [];

        foreach (var file in open)
        {
            // We only know of a file once it has saved (we watch saves, not the open), so one with no
            // change to upload is only checked out, and nothing is lost by letting it go.
            var command = file.HasWrites
                ? (TrayCommand)new CheckInNow(file.DocumentPath)
                : new DiscardCheckout(file.DocumentPath);

            // Wait briefly for each: the session is ending, and this is the only chance to be heard.
            _client.SendAsync(command, System.Threading.CancellationToken.None)
                .Wait(TimeSpan.FromSeconds(2));
        }
    }

    private Task OnServiceMessage(ServiceMessage message)
    {
        // Every message is marshalled to the UI thread, because the menu, the icon and _status are
        // touched only there. A PlatformRequest is also dispatched separately below so that slow
        // platform work never blocks the UI thread.
        Post(() =>
        {
            switch (message)
            {
                case StatusSnapshot snapshot:
                    _status = snapshot;
                    RebuildMenu();
                    UpdateIcon(connected: true);
                    break;
                case OfferPrompt offer:
                    ShowOffer(offer);
                    break;
                case PlatformRequest:
                    // Handled off the UI thread below.
                    break;
                case NotificationMessage notification:
                    ShowNotification(notification);
                    break;
            }
        });

        if (message is PlatformRequest request)
        {
            // This is fire-and-forget: the pipe's read loop is not held up while the platform call
            // runs, so several requests can be in flight at once.
            _ = HandlePlatformRequestAsync(request);
        }
        // The pipe client gets a completed task straight away, whatever the message is.
        return Task.CompletedTask;
    }

    /// <summary>
    /// Act on a callback that arrived over the pipe, and send the answer back.
    /// </summary>
    private async Task HandlePlatformRequestAsync(PlatformRequest request)
    {
        try
        {
            var response = await _agent.ExecuteAsync(request, _cts.Token).ConfigureAwait(false);
            await _client.SendAsync(response, _cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            // Shutting down.
        }
        catch (Exception ex)
        {
            // ExecuteAsync is not expected to throw; if it does, no answer is sent.
            _log.LogError(ex, "Answering {Operation} failed", request.Operation);
        }
    }

    private void ShowOffer(OfferPrompt offer)
    {
        _pendingOffer = offer;
        _log.LogInformation(
            "Offering a lock on {File} saved by {Process}", Path.GetFileName(offer.DocumentPath), offer.ProcessName);
        RebuildMenu();
        _offerBalloonShown = true;
        _icon.ShowBalloonTip(
            timeout: 30_000,
            tipTitle: "Lock this file?",
            tipText: $"{offer.ProcessName} just saved {Path.GetFileName(offer.DocumentPath)}. Lock it for the rest of your session so colleagues don't edit it at the same time?",
            tipIcon: ToolTipIcon.Info);
    }

    /// <summary>
    /// Surface a service message as a tray balloon, so an administrator is not the only one who
    /// notices a paused Latch or a file that could not be locked.
    /// </summary>
    private void ShowNotification(NotificationMessage notification)
    {
        _log.LogInformation("Notify {Severity}: {Title}", notification.Severity, notification.Title);
        ShowBalloonTip(
            notification.Severity == NotificationSeverity.Action ? 60_000 : 10_000,
            notification.Title,
            notification.Message,
            notification.Severity switch
            {
                NotificationSeverity.Action => ToolTipIcon.Error,
                NotificationSeverity.Warning => ToolTipIcon.Warning,
                _ => ToolTipIcon.Info,
            });
    }

    /// <summary>Shows a balloon that is not the offer.</summary>
    private void ShowBalloonTip(int timeout, string tipTitle, string tipText, ToolTipIcon tipIcon)
    {
        _offerBalloonShown = false;
        _icon.ShowBalloonTip(timeout, tipTitle, tipText, tipIcon);
    }

    private void OnBalloonClicked(object? sender, EventArgs e)
    {
        if (_offerBalloonShown && _pendingOffer is { } offer)
        {
            Respond(offer, OfferResponse.Accepted);
        }
    }

    private async Task SignInAsync()
    {
        if (await _signIn.InteractiveAsync(_cts.Token).ConfigureAwait(false))
        {
            return;
        }

        Post(() => ShowBalloonTip(
            10_000,
            "Couldn't sign in",
            "Latch will keep watching, but files won't be locked until you sign in.",
            ToolTipIcon.Warning));
    }

    private void Respond(OfferPrompt offer, OfferResponse response)
    {
        // The offer is cleared before sending, so a second click on the balloon or the menu cannot
        // answer it twice.
        _pendingOffer = null;
        _ = _client.SendAsync(new RespondToOffer(offer.DocumentPath, response), _cts.Token);
        RebuildMenu();
    }

    private void RebuildMenu()
    {
        var menu = _icon.ContextMenuStrip!;
        menu.Items.Clear();

        if (_pendingOffer is { } offer)
        {
            var path = offer.DocumentPath;
            var name = Path.GetFileName(path);

            // The lambdas capture this offer, not _pendingOffer, so an item from a menu that is
            // still open answers the offer it was built for.
            menu.Items.Add($"Lock {name} for this session", null, (_, _) => Respond(offer, OfferResponse.Accepted));

            if (offer.AllowRemember)
            {
                menu.Items.Add($"Always lock files edited with {offer.ProcessName}", null,
                    (_, _) => Respond(offer, OfferResponse.AcceptedAndRemember));
            }

            menu.Items.Add("Don't lock", null, (_, _) => Respond(offer, OfferResponse.Declined));
            menu.Items.Add(new ToolStripSeparator());
        }

        var files = _status?.Files ?? [];
        if (files.Count == 0)
        {
            menu.Items.Add(new ToolStripMenuItem("No files locked right now") { Enabled = false });
        }
        else
        {
            foreach (var file in files)
            {
                var item = new ToolStripMenuItem($"{Path.GetFileName(file.DocumentPath)}: {Describe(file.State)}");

                if (file.State is SessionState.Held or SessionState.HeldDirty
                    or SessionState.AwaitingUpload or SessionState.AwaitingUploadStalled)
                {
                    // The path is copied into a local so that each item's handler sends its own
                    // file's path.
                    var path = file.DocumentPath;
                    // The two actions mirror the session-end sweep: "Check in now" uploads
                    // changes, and "Discard check-out" releases the lock without uploading.
                    item.DropDownItems.Add("Check in now", null,
                        (_, _) => _ = _client.SendAsync(new CheckInNow(path), _cts.Token));
                    item.DropDownItems.Add("Discard check-out", null,
                        (_, _) => _ = _client.SendAsync(new DiscardCheckout(path), _cts.Token));
                }

                menu.Items.Add(item);
            }
        }

        AddProtectionSummary(menu);

        menu.Items.Add(new ToolStripSeparator());

        // CanAct is read here as it is now, so the menu is correct only as of its last rebuild.
        // Readiness changes trigger a rebuild for that reason.
        if (!_agent.CanAct)
        {
            menu.Items.Add(new ToolStripMenuItem("Not signed in, so files won't be locked") { Enabled = false });
            if (_signIn.IsConfigured)
            {
                menu.Items.Add("Sign in to SharePoint…", null, (_, _) => _ = SignInAsync());
            }
            else
            {
                menu.Items.Add(new ToolStripMenuItem("Not configured (see agent.json)") { Enabled = false });
            }
            menu.Items.Add(new ToolStripSeparator());
        }

        AddLicenceSection(menu);

        // A missing status counts as not paused, so before the first snapshot the item offers to
        // pause.
        var paused = _status?.Enabled == false;
        // The lambda captures paused as it was when the menu was built, so it sends the inverse of
        // the state the menu showed.
        menu.Items.Add(paused ? "Resume Latch" : "Pause Latch for me", null, (_, _) =>
            _ = _client.SendAsync(new SetPaused(!paused), _cts.Token));

        menu.Items.Add("Exit", null, (_, _) => ExitThread());
    }

    /// <summary>
    /// The licence and trial state: a read-only line saying what it is, plus the two things a user
    /// can do about it: add a key, and, from a trial or a refusal, buy.
    /// </summary>
    private void AddLicenceSection(ContextMenuStrip menu)
    {
        var current = _licence.Current;
        var summary = LicenceWording.Summary(current, _licence.Entitlement, DateTimeOffset.UtcNow);

        menu.Items.Add(new ToolStripSeparator());

        // When new locks are refused, the summary sits at the top level and both remedies stay
        // visible without opening a submenu.
        if (!current.MayTakeNewLocks)
        {
            // Refused: say why, in a form that does not read as an error report.
            menu.Items.Add(new ToolStripMenuItem(summary) { Enabled = false });
            menu.Items.Add("Enter licence key…", null, (_, _) => PromptForLicenceKey());
            menu.Items.Add("Buy a licence…", null, (_, _) => Open(BuyUrl));
            return;
        }

        var item = new ToolStripMenuItem(summary);
        item.DropDownItems.Add(new ToolStripMenuItem(current.Reason) { Enabled = false });
        item.DropDownItems.Add("Enter licence key…", null, (_, _) => PromptForLicenceKey());

        // Buying is offered only for a trial. A refusal gets it above, and a paid licence never
        // does.
        if (_licence.Entitlement is { IsTrial: true })
        {
            item.DropDownItems.Add("Buy a licence…", null, (_, _) => Open(BuyUrl));
        }

        menu.Items.Add(item);
    }

    /// <summary>
    /// Ask for a licence key and check it in the background.
    /// </summary>
    private void PromptForLicenceKey()
    {
        // The current key is passed in to pre-fill the dialog. A null result means the dialog was
        // cancelled.
        var key = LicenceKeyDialog.Ask(_licence.LicenceKey);
        if (key is null)
        {
            return;
        }

        _log.LogInformation("A licence key was entered; checking it");
        // The key check runs off the UI thread so that the menu stays responsive while the server
        // is asked. The result comes back through Post.
        _ = Task.Run(async () =>
        {
            try
            {
                var decision = await _licence
                    .SetLicenceKeyAsync(key, _signIn.Identity, _cts.Token)
                    .ConfigureAwait(false);

                Post(() =>
                {
                    RebuildMenu();
                    ShowBalloonTip(
                        timeout: 10_000,
                        tipTitle: decision.MayTakeNewLocks ? "Licence accepted" : "That licence didn't work",
                        tipText: decision.Reason,
                        tipIcon: decision.MayTakeNewLocks ? ToolTipIcon.Info : ToolTipIcon.Warning);
                });
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _log.LogWarning(ex, "Checking the licence key failed");
            }
        });
    }

    private void Open(string url)
    {
        try
        {
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // Logged but not surfaced: the menu is still there.
            _log.LogWarning(ex, "Could not open {Url}", url);
        }
    }

    /// <summary>
    /// The recent-protection summary: the tray shows its own track record. It is deliberately
    /// read-only: the point is to build confidence in the thing doing its job.
    /// </summary>
    private void AddProtectionSummary(ContextMenuStrip menu)
    {
        var protection = _status?.Protection ?? ProtectionSummary.Empty;
        menu.Items.Add(new ToolStripSeparator());

        if (!protection.HasHistory)
        {
            // Said plainly rather than hidden, so a fresh install does not look like something broken.
            menu.Items.Add(new ToolStripMenuItem("Nothing protected yet") { Enabled = false });
            return;
        }

        // Example: with 2 protected today and 5 this week, this reads "Protected 2 files today, 5
        // this week". With 0 today and 1 this week, it reads "Protected 1 file this week".
        var summary = protection.ProtectedToday > 0
            ? $"Protected {Count(protection.ProtectedToday, "file")} today, {protection.ProtectedLast7Days} this week"
            : $"Protected {Count(protection.ProtectedLast7Days, "file")} this week";

        menu.Items.Add(new ToolStripMenuItem(summary) { Enabled = false });

        var recent = new ToolStripMenuItem("Recently protected");
        foreach (var e in protection.Recent)
        {
            recent.DropDownItems.Add(new ToolStripMenuItem($"{Path.GetFileName(e.DocumentPath)}: {Describe(e.Outcome)}, {Ago(e.ReleasedAt)}")
            {
                Enabled = false,
            });
        }
        menu.Items.Add(recent);

        // Loss is given its own line rather than being one outcome among several: it is the one that
        // takes action, and a tray full of healthily-routine entries would bury it.
        if (protection.LostLast7Days > 0)
        {
            menu.Items.Add(new ToolStripMenuItem($"⚠ {Count(protection.LostLast7Days, "check-out")} lost this week") { Enabled = false });
        }
    }

    /// <summary>
    /// Only exactly 1 takes the singular, so 0 reads "0 files".
    /// </summary>
    private static string Count(int n, string noun) => $"{n} {noun}{(n == 1 ? "" : "s")}";

    private static string Describe(ProtectionOutcome outcome) => outcome switch
    {
        ProtectionOutcome.CheckedIn => "checked in",
        ProtectionOutcome.Discarded => "no changes",
        ProtectionOutcome.CheckOutLost => "check-out lost",
        _ => outcome.ToString(),
    };

    private static string Ago(DateTimeOffset moment)
    {
        // Both sides are compared in local time. Example: 45 minutes gives "45 min ago", 30 hours
        // gives "yesterday", and 50 hours gives "2 days ago".
        var elapsed = DateTimeOffset.Now - moment.ToLocalTime();
        return elapsed.TotalSeconds < 90
            ? "just now"
            : elapsed.TotalMinutes < 60
                ? $"{(int)elapsed.TotalMinutes} min ago"
                : elapsed.TotalHours < 24
                    ? $"{(int)elapsed.TotalHours}h ago"
                    : elapsed.TotalDays < 2 ? "yesterday" : $"{(int)elapsed.TotalDays} days ago";
    }

    private static string Describe(SessionState state) => state switch
    {
        SessionState.Observed => "watching",
        SessionState.OfferPending => "lock offered",
        SessionState.Acquiring => "locking…",
        SessionState.Held => "locked",
        SessionState.HeldDirty => "locked, edited",
        SessionState.AwaitingUpload => "waiting for upload",
        SessionState.AwaitingUploadStalled => "upload stalled, needs attention",
        SessionState.Releasing => "checking in…",
        SessionState.Completed => "checked in",
        SessionState.Failed => "not locked",
        SessionState.IdentityLost => "check-out lost",
        SessionState.AgentLost => "still locked: sign in to release",
        SessionState.Declined => "not locked: you said no",
        _ => state.ToString(),
    };

    private void UpdateIcon(bool connected)
    {
        // Only Held and HeldDirty count toward the tooltip's "locked" figure; files waiting for
        // drain or upload still appear in the menu but not in this number.
        var locked = _status?.Files.Count(f => f.State is SessionState.Held or SessionState.HeldDirty) ?? 0;
        var protectedWeek = _status?.Protection.ProtectedLast7Days ?? 0;

        // The icon is the one thing about Latch that is always in view, so it carries something worth
        // knowing when nothing is locked right now: a quiet, visible track record.
        _icon.Text = !connected ? "Latch: service unavailable"
            : !_agent.CanAct ? "Latch: not signed in"
            : locked > 0 ? $"Latch: {locked} file(s) locked"
            : protectedWeek > 0 ? $"Latch: {protectedWeek} protected this week"
            : "Latch: watching, nothing locked yet";
    }

    private void Post(Action action) => _ui.Post(_ => action(), null);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The session handler is detached first because SystemEvents is static and would
            // otherwise keep this object alive and call into it after disposal.
            SystemEvents.SessionEnding -= OnSessionEnding;
            _licenceTimer.Dispose();
            // Cancelling before the client is disposed ends its run loop and any pending sends,
            // rather than having them fail on a closed pipe.
            _cts.Cancel();
            _icon.Visible = false;
            _icon.Dispose();
            // The returned ValueTask is not awaited, so the pipe may still be closing when Dispose
            // returns.
            _client.DisposeAsync();
            _cts.Dispose();
        }
        base.Dispose(disposing);
    }
}
