/*
 * Runs the desktop app's controller: it wires the window's buttons, popups and links in Launch,
 * keeps settings in Defaults, and drives a call. Start shows the running state at once, then
 * StartCall opens a "You" transcription channel for the microphone (only in Both mode) and a
 * "Them" channel for system audio, both writing into one shared transcript. The transcript's final
 * lines trigger word hints and auto answers. Stop releases devices and channels in the background,
 * then saves the call and writes notes. Background work returns through MainThread.Post and checks
 * Running and currentCallID so results from an ended or replaced call are dropped.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Belritra;

/// <summary>Glue between the window, the controls and the speech channels.</summary>
sealed class AppController
{
    /// <summary>
    /// Created in Launch and null until then; Open checks it for null to decide whether incoming
    /// links must wait in pendingURLs.
    /// </summary>
    private MiniWindow window = null!;
    private readonly Transcript transcript = new();
    /// <summary>
    /// Both channel fields are assigned only after every channel of a call has connected, and Stop
    /// clears them, so they are null outside a live call.
    /// </summary>
    private ISpeechChannel? youChannel;
    private ISpeechChannel? themChannel;
    /// <summary>
    /// Stop and a mid-call route change replace these with fresh instances instead of restarting
    /// the old ones.
    /// </summary>
    private MicCapture mic = new();
    private SystemAudioCapture system = new();
    /// <summary>
    /// Read once per Start in StartCall: Both also opens the microphone channel, any other mode
    /// transcribes only the other side.
    /// </summary>
    private CaptureMode mode = CaptureModes.Selected;
    private readonly Assistant assistant = new();
    private readonly KnowledgeBase knowledge = new();
    private List<string> kbFolders = [];
    /// <summary>
    /// A full path under KnowledgeBase.Root; only the folder name is saved under "kb", and
    /// KN_General is used when nothing is saved.
    /// </summary>
    private string activeKB = Path.Combine(KnowledgeBase.Root, Defaults.GetString("kb") ?? "KN_General");
    private HotKeys? hotKeys;
    /// <summary>
    /// Filled by RegisterHotKeys with the actions whose hotkey could not be registered;
    /// TakenShortcuts and the shortcuts panel read it.
    /// </summary>
    private readonly Dictionary<ShortcutAction, string> shortcutProblems = [];
    private ShortcutsPanel? shortcutsPanel;
    /// <summary>
    /// Capture callbacks add peaks here from their own threads; ShowLevels drains them on every
    /// meter tick.
    /// </summary>
    private readonly LevelPeaks levels = new();
    private System.Windows.Threading.DispatcherTimer? meterTimer;
    private System.Windows.Threading.DispatcherTimer? callTimer;
    private System.Windows.Threading.DispatcherTimer? statsTimer;
    /// <summary>
    /// Screenshots sent with screen answers during this call; ScreenShot.Set decides which stay,
    /// and Start empties the list.
    /// </summary>
    private List<(DateTime Time, byte[] Jpeg)> recentShots = [];
    private readonly AudioRouteWatcher routeWatcher = new();
    /// <summary>
    /// The mic and output routes in use when the devices last (re)started. An empty value means
    /// that side did not start, and AudioRouteChanged then skips its change checks.
    /// </summary>
    private string micRoute = "";
    private string outputRoute = "";
    /// <summary>
    /// switchingAudio is true while a route change is being applied; a signal arriving meanwhile
    /// sets routeChangePending so it is replayed afterwards.
    /// </summary>
    private bool switchingAudio;
    private bool routeChangePending;
    /// <summary>
    /// These three flags are set by a source pick, a mic pick and a wake from sleep, and each is
    /// cleared by the next AudioRouteChanged that reads it.
    /// </summary>
    private bool sourceChanged;
    private bool micPicked;
    private bool wokeFromSleep;
    /// <summary>
    /// Time of the last sound or speech from the other side; CheckThemSilence compares it with a 30
    /// s threshold.
    /// </summary>
    private DateTime themHeardAt = DateTime.UtcNow;
    private DateTime callStartedAt = DateTime.UtcNow;
    private bool themEverHeard;
    private System.Windows.Threading.DispatcherTimer? silenceTimer;
    private bool silenceHintShown;
    private readonly ProcessStats stats = new();
    private string lastNotes = "";
    private string? lastNotesPath;
    /// <summary>
    /// lastCallSaved decides whether the summary offers a Call history link; savedNoticeOnScreen
    /// lets WriteNotes keep the first-save notice on screen.
    /// </summary>
    private bool lastCallSaved;
    private bool savedNoticeOnScreen;
    /// <summary>
    /// A new uppercase GUID per Start; async callbacks capture it and ignore their result when it
    /// no longer matches.
    /// </summary>
    private string currentCallID = "";
    /// <summary>
    /// True when the sound goes to speakers, which turns on echo filtering of the microphone
    /// channel.
    /// </summary>
    private bool speakersNow;
    private readonly EchoFilter echoFilter = new();
    private System.Windows.Controls.MenuItem? updateItem;
    private Updates.Release? release;
    /// <summary>
    /// The code of the last problem shown, appended to the problem report and log email when not
    /// empty.
    /// </summary>
    private string lastProblemCode = "";
    /// <summary>
    /// Per-call flags, all reset in Start: the usage warning and the hints failure message each
    /// appear once per call, and hintsStopped ends hint requests.
    /// </summary>
    private bool usageWarned;
    private bool hintsProblemShown;
    private bool hintsStopped;
    /// <summary>
    /// Words already sent for hints during this call, so each word is asked about only once.
    /// </summary>
    private readonly HashSet<string> hintWordsSent = [];
    /// <summary>
    /// Links received before Launch created the window; Launch replays them once the window is
    /// shown.
    /// </summary>
    private readonly List<string> pendingURLs = [];
    private const string SilenceHint = "We don’t hear the other side — check Settings → Their audio";

    private List<AudioDevice> micDevices = [];
    private List<AudioApp> audioApps = [];
    /// <summary>
    /// Fingerprint of the last app list built by ReloadApps; clearing it forces the next rebuild.
    /// </summary>
    private string appsSignature = "";

    /// <summary>Snippets indexed for the active knowledge base.</summary>
    private int kbSnippets;
    /// <summary>
    /// indexing holds the running RunIndexing task or null; indexAgain asks for one more pass;
    /// indexQuiet suppresses the status line.
    /// </summary>
    private Task? indexing;
    private bool indexAgain;
    private bool indexQuiet;
    private ImportWizard? importWizard;

    private const string SavedCallNotice =
        "Call saved to your Belritra account (text only, no audio). Turn off in Settings → Call history.";
    private const string AccountKBTitle = "Team knowledge…";
    private const string AccountKBTag = "teamKnowledge";
    private const string NewProjectTitle = "New project…";
    private const string ShowFolderTitle = "Show in Explorer";
    private const string HideItem = "Hide an app from this list…";
    private const string HiddenItem = "Hidden apps…";

    /// <summary>
    /// Each get builds a new list from Defaults, using the built-in list when nothing is saved, so
    /// a change lasts only once it is assigned back through the setter.
    /// </summary>
    private List<string> HiddenApps
    {
        get => [.. Defaults.GetStringArray("hiddenApps") ?? ["spotify.exe", "music.ui.exe",
            "microsoft.media.player.exe", "claude.exe", "battle.net.exe", "vlc.exe"]];
        set => Defaults.Set("hiddenApps", value);
    }

    /// <summary>
    /// Within 72,000 seconds (20 hours) of the last check nothing is fetched; the release cached in
    /// Defaults is announced instead, but only while no release is known this session.
    /// </summary>
    private void CheckForUpdates(bool force = false)
    {
        if (!force && DateTimeOffset.UtcNow.ToUnixTimeSeconds() - Defaults.GetDouble("updateCheckedAt") <= 72_000)
        {
            if (release == null && Defaults.GetString("updateLatest") is { } saved
                && Defaults.GetString("updateURL") is { } url) Announce(new Updates.Release(saved, url, Defaults.GetString("updateNotes") ?? ""));
            return; // checked recently
        }
        // The fetch runs off the UI thread; the cached fields and the check time are written only
        // when a release came back, so a failed fetch is retried on the next call.
        _ = Task.Run(async () =>
        {
            var latest = await Updates.Latest();
            if (latest is null) return;
            MainThread.Post(() =>
            {
                Defaults.Set("updateCheckedAt", DateTimeOffset.UtcNow.ToUnixTimeSeconds());
                Defaults.Set("updateLatest", latest.Version);
                Defaults.Set("updateURL", latest.Url);
                Defaults.Set("updateNotes", latest.Notes);
                Announce(latest);
            });
        });
    }

    /// <summary>Show "New version" when <paramref name="latest"/> is newer than this build.</summary>
    private void Announce(Updates.Release latest)
    {
        // A release that is not newer than this build is ignored. The menu item is updated on
        // every announcement, while the window notice appears only for the first one and only when
        // no call is running.
        if (!Updates.IsNewer(latest.Version, Updates.Current)) return;
        bool first = release == null;
        release = latest;
        if (updateItem != null)
        {
            updateItem.Header = "New version " + latest.Version + " — Download…";
            updateItem.Visibility = System.Windows.Visibility.Visible;
        }
        if (first && !Running) window.ShowUpdate(latest);
    }

    private void OpenHelp()
    {
        ErrorLog.Action("Help Center", null);
        Shell.Open("https://belritra.example/help/");
    }

    /// <summary>
    /// Builds the report page address with the version tagged "-win", the OS major.minor.build and,
    /// if any, the last problem code, each URI-escaped.
    /// </summary>
    private void ReportProblem()
    {
        ErrorLog.Action("Report a problem", null);
        var os = Environment.OSVersion.Version;
        Shell.Open("https://belritra.example/help/report-bug/" +
            "?v=" + Uri.EscapeDataString(Updates.Current + "-win") +
            "&os=" + Uri.EscapeDataString($"Windows {os.Major}.{os.Minor}.{os.Build}") +
            (lastProblemCode.Length == 0 ? "" : "&code=" + Uri.EscapeDataString(lastProblemCode)));
    }

    private void SendLogs()
    {
        ErrorLog.Action("Send logs", null);
        var os = Environment.OSVersion.Version;
        string subject = $"Belritra {Updates.Current} for Windows logs";
        // The body ends with the version, OS and last problem code so a reply has them even if the
        // user writes nothing.
        string body = "What happened:\n\n\n—\nBelritra " + Updates.Current +
            $" · Windows {os.Major}.{os.Minor}.{os.Build}" +
            (lastProblemCode.Length == 0 ? "" : " · last code " + lastProblemCode) +
            "\n(The log file is attached.)\n";
        Shell.Open("mailto:support@belritra.example?subject=" + Uri.EscapeDataString(subject) +
            "&body=" + Uri.EscapeDataString(body));
        // Reveals the log file from ErrorLog.Recent, when it returns one, so it can be attached to
        // the message by hand.
        if (ErrorLog.Recent(3, 2_000_000) is { } path) Shell.Reveal(path);
    }

    /// <summary>The release's download page, else the account page.</summary>
    private void OpenUpdate() => Shell.Open(release?.Url ?? "https://belritra.example/account/");

    /// <summary>Offer the Pro trial; the account page to start it is opened only once.</summary>
    private void OfferTrial()
    {
        window.AnswerTitle = "Belritra";
        window.ShowTrialOffer();
        // Never open a page that's already being handed to us via its belritra:// link.
        if (Defaults.GetBool("trialOpened")
            || pendingURLs.Any(u => u.StartsWith("belritra://auth", StringComparison.OrdinalIgnoreCase))) return;
        Defaults.Set("trialOpened", true);
        ErrorLog.Action("First launch → Pro trial page");
        Shell.Open("https://belritra.example/account/?connect=app&plan=pro");
    }

    private void SignIn()
    {
        Shell.Open("https://belritra.example/account/?connect=app");
    }

    /// <summary>The account page handed us a token — store it, show the account right away,
    /// then confirm it and load what the plan includes.</summary>
    private void SignedIn(string token)
    {
        // The token is stored under the "belritra" key id with an empty label before the account
        // is refreshed; the window shows "Signing in…" meanwhile.
        KeyStore.Save([new APIKey("", token)], "belritra");
        window.Panel.Activate();
        window.AnswerTitle = "Belritra";
        window.ShowAnswer("Signing in…", true);
        _ = Task.Run(async () =>
        {
            ProAccount.Me? me;
            // A thrown Problem is shown as it is; any other exception, like a null account,
            // becomes the generic sign-in problem with a sign-in action.
            try { me = await ProAccount.Refresh(); }
            catch (Exception error)
            {
                MainThread.Post(() => Show(error as Problem
                    ?? new Problem("Couldn’t sign in — try again", Problem.ActionKind.SignIn)));
                return;
            }
            MainThread.Post(() =>
            {
                if (me == null)
                {
                    Show(new Problem("Couldn’t sign in — try again", Problem.ActionKind.SignIn));
                    return;
                }
                // A Pro account switches both the voice and the AI provider to the account's own
                // service; a free account leaves both choices alone.
                if (me.Pro) { VoiceProviders.Selected = VoiceProvider.Belritra; AIProviders.Selected = AIProvider.Belritra; }
                RefreshAccountUI();
                LoadModels();
                LoadLanguages();
                window.ShowAnswer(me.Pro
                    ? "Signed in as " + me.Email + " — Belritra Pro: transcription and answers work without keys."
                    : "Signed in as " + me.Email + " · Free plan — your own keys are used.");
            });
        });
    }

    private void AccountTapped()
    {
        // When signed out this starts sign-in; during a call it does nothing; otherwise sign-out
        // needs the confirm button, index 0.
        if (!ProAccount.SignedIn) { SignIn(); return; }
        if (Running) return;
        var alert = new Alert("Sign out of Belritra?",
            "Pro transcription and answers stop on this PC; your own keys keep working.")
            .Button("Sign out").Button("Cancel");
        if (alert.Run() != 0) return;
        _ = Task.Run(async () =>
        {
            await ProAccount.SignOut();
            MainThread.Post(() =>
            {
                // After sign-out, only the AI provider falls back to AIProvider.Anthropic when it
                // was the account's; the voice provider is left as chosen.
                if (AIProviders.Selected == AIProvider.Belritra) AIProviders.Selected = AIProvider.Anthropic;
                RefreshAccountUI();
                LoadModels();
                LoadLanguages();
            });
        });
    }

    /// <summary>Keep the account button and the Pro-only controls up to date with the account.</summary>
    private void RefreshAccountUI()
    {
        bool pro = ProAccount.IsPro;

        // The item is unlocked first and relocked only on the free plan, so the lock follows the
        // plan in both directions; when ItemAt gives no item, nothing is changed.
        void ApplyLock(Popup popup, int index)
        {
            var item = popup.ItemAt(index);
            if (item is null) return;
            Popup.Unlock(item);
            if (!pro) Popup.LockForPro(item);
        }

        // Three account states: not signed in, Pro (hours shown when known, else the email), and
        // free.
        if (!ProAccount.SignedIn) window.SetAccount(null, "Not signed in · Free uses your own keys", null);
        else if (pro) window.SetAccount("Pro", ProAccount.Hours.Length == 0 ? ProAccount.Email : ProAccount.Hours,
            ProAccount.Email + (ProAccount.Usage.Length == 0 ? "" : " · " + ProAccount.Usage));
        else window.SetAccount("Free", ProAccount.Email, ProAccount.Email + " · Free plan — your own keys are used");

        window.AccountButton.Content = ProAccount.SignedIn ? "Sign out" : "Sign in…";

        ApplyLock(window.VoicePopup, Array.IndexOf(VoiceProviders.All, VoiceProvider.Belritra));
        ApplyLock(window.AiPopup, Array.IndexOf(AIProviders.All, AIProvider.Belritra));
        window.VoicePopup.Select(Array.IndexOf(VoiceProviders.All, VoiceProviders.Selected));
        RefreshKeyButtons();
        window.HistoryBox.IsEnabled = pro;
        window.HistoryBox.IsChecked = pro && ProAccount.SaveCalls;
        window.ScreenLocked = !pro;
        window.TranslateLocked = !pro;
        window.TalkRatioBox.IsEnabled = pro;
        window.TalkRatioBox.Content = pro ? "Show who talks how much (%)" : "Show who talks how much (%) (Pro)";
        window.Render(transcript.Lines, transcript.Partial); // names and ratio track the Pro state
        window.RegionAllowed = pro;
        window.TaskbarIconLocked = !pro;
        TaskbarIcons.Apply(window.Panel);
        window.HistoryBox.Content = pro ? "Save calls to my Belritra account"
            : "Save calls to my Belritra account (Pro)";
        // A free account cannot keep the account's AI provider, so the selection falls back before
        // the popup is synced to it.
        if (assistant.Provider == AIProvider.Belritra && !pro) AIProviders.Selected = AIProvider.Anthropic;
        window.AiPopup.Select(Array.IndexOf(AIProviders.All, assistant.Provider));
        // Runs only once the project list has been loaded, keeping the current project by name; on
        // the free plan ReloadKBs selects General.
        if (kbFolders.Count > 0) ReloadKBs(Path.GetFileName(activeKB), LanguageNoticeDue);
        ReloadBriefs();
    }

    /// <summary>After a successful call, store it on the server in the background (text only — no audio).</summary>
    private void SaveCallToAccount()
    {
        lastCallSaved = false;
        savedNoticeOnScreen = false;
        if (!ProAccount.IsPro || !ProAccount.SaveCalls) return;
        // Saving needs Pro with saving on, a token, at least two lines and a call id; a call
        // shorter than 15 seconds is skipped as well.
        if (ProAccount.Token is not { } token || transcript.Lines.Count < 2 || currentCallID.Length == 0) return;
        if ((DateTime.UtcNow - callStartedAt).TotalSeconds < 15) return;   // accidental tap, not a call
        lastCallSaved = true;
        // The start time is copied because the next Start overwrites callStartedAt while the
        // upload may still be retrying.
        DateTime started = callStartedAt;
        DateTime startLocal = started.ToLocalTime();
        var payload = new System.Text.Json.Nodes.JsonObject
        {
            ["id"] = currentCallID,
            ["startedAt"] = ErrorLog.Stamp(started),
            ["durationSec"] = (int)(DateTime.UtcNow - started).TotalSeconds,
            ["language"] = SpeechLanguage.Selected,
            ["lines"] = new System.Text.Json.Nodes.JsonArray(transcript.Lines.Select(l => (System.Text.Json.Nodes.JsonNode)new System.Text.Json.Nodes.JsonObject
            {
                // Line times are compared with the local start time, giving seconds from call
                // start; lines stamped before callStartedAt, which is set only after the audio
                // opens, are clamped to 0.
                ["t"] = Math.Max(0, (int)(l.Time - startLocal).TotalSeconds),
                ["s"] = l.Speaker, ["x"] = l.Text,
            }).ToArray()),
            ["names"] = new System.Text.Json.Nodes.JsonObject
            {
                ["You"] = SpeakerNames.Name("You"),
                ["Them"] = SpeakerNames.Name("Them"),
            },
        };
        // Serialized once on the UI thread, so every retry sends the same body and the background
        // task never reads the live transcript.
        string json = payload.ToJsonString();
        _ = Task.Run(async () =>
        {
            // Quiet automatic retries after 5 s, 30 s and 120 s if it still fails — a dropped
            // connection just after the call shouldn't mean a lost row. The window gets one
            // softer line only, and only if the user isn't calling again.
            int[] pauses = [0, 5, 30, 120];
            // Four attempts, waiting 0, 5, 30 and 120 seconds before each, so the last one starts
            // about 155 seconds after the first.
            for (int attempt = 0; attempt < pauses.Length; attempt++)
            {
                if (pauses[attempt] > 0) await Task.Delay(pauses[attempt] * 1000);
                HttpRequestMessage request = new(HttpMethod.Post, "https://belritra.example/api/app/calls")
                {
                    Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json"),
                };
                request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
                int status;
                // Any exception from the fetch counts as status 0, which is treated as a network
                // failure and retried.
                try { (status, _, _) = await Http.Fetch(request); } catch { status = 0; }
                if (status == 200)
                {
                    MainThread.Post(() =>
                    {
                        if (Running) { }   // the next call's notices take over — no stale "saved" line
                        else if (Defaults.GetBool("savedCallNoticeShown"))
                            window.SetStatus("Saved to Call history in your Belritra account");
                        else
                        {
                            // First save — tell them once what happens, where it can be turned off.
                            Defaults.Set("savedCallNoticeShown", true);
                            savedNoticeOnScreen = true;
                            window.SetStatus(SavedCallNotice);
                        }
                    });
                    return;
                }
                ErrorLog.Record($"save call: HTTP {status} · attempt {attempt + 1}");
                // Retried on no response, server errors, 408 and 429; any other status ends the
                // loop after the first try.
                bool retrying = status == 0 || status >= 500 || status == 408 || status == 429;
                if (!retrying) break;         // 4xx (other than timeouts) won't fix themselves
                // The "will try again" line is posted only after the first failure, and only when
                // no new call is running.
                if (attempt == 0) MainThread.Post(() =>
                {
                    if (!Running) window.SetStatus(
                        "Couldn’t reach your Belritra account — will try again");
                });
            }
            // Reached when a non-retryable status broke the loop or all four attempts failed.
            MainThread.Post(() =>
            {
                if (!Running) window.SetStatus("Couldn’t save the call to your account — it’s still on screen");
            });
        });
    }

    /// <summary>
    /// An index outside the provider list falls back to AIProvider.Anthropic; models, key counts
    /// and hint settings then follow the new provider.
    /// </summary>
    private void AiChanged()
    {
        int i = window.AiPopup.SelectedIndex;
        var provider = i >= 0 && i < AIProviders.All.Length ? AIProviders.All[i] : AIProvider.Anthropic;
        ErrorLog.Action("AI provider → " + AIProviders.KeyID(provider));
        AIProviders.Selected = provider;
        LoadModels();
        RefreshKeyButtons();
        window.SyncHints();
        if (assistant.Readiness is { } missing) window.ShowProblem(missing, true);
        else window.ShowAnswer("Answers by " + AIProviders.ShortName(provider) + ". Press Fast or AI.", true);
    }

    /// <summary>
    /// Placeholder rows from LoadModels start with an em dash and are not stored as a model choice.
    /// </summary>
    private void ModelChanged()
    {
        var provider = assistant.Provider;
        string? model = window.ModelPopup.SelectedTitle;
        if (model == null || model.StartsWith("—")) return;
        ErrorLog.Action("AI model → " + model);
        Defaults.Set("aiModel." + AIProviders.KeyID(provider), model);
    }

    /// <summary>Fill the model list from the selected provider, keeping the saved choice if still available.</summary>
    private void LoadModels()
    {
        var provider = assistant.Provider;
        var popup = window.ModelPopup;
        popup.Clear();
        if (KeyStore.Load(AIProviders.KeyID(provider)).FirstOrDefault() is not { } key)
        {
            popup.Add("— add a key first —");
            popup.Select(0);
            popup.IsEnabled = false;
            return;
        }
        popup.Add("— loading… —");
        popup.Select(0);
        popup.IsEnabled = false;
        _ = Task.Run(async () =>
        {
            try
            {
                var models = await CloudLLM.ListModels(provider, key.Key);
                MainThread.Post(() =>
                {
                    // Every successful list is cached, so a later offline load can still offer the
                    // models.
                    Defaults.Set("aiModels." + AIProviders.KeyID(provider), models);
                    popup.Clear();
                    popup.AddRange(models);
                    popup.IsEnabled = models.Count > 0;
                    string? saved = Defaults.GetString("aiModel." + AIProviders.KeyID(provider));
                    // Pro's default moved to Claude: a saved Gemini preview or -mini choice is
                    // dropped once, so the preferred model is picked instead.
                    if (provider == AIProvider.Belritra
                        && (saved == "gemini-3-flash-preview" || (saved ?? "").EndsWith("-mini"))
                        && !Defaults.GetBool("proDefaultClaude")
                        && models.Any(m => m.StartsWith("claude-")))
                    {
                        Defaults.Set("proDefaultClaude", true);
                        saved = null;
                    }
                    // The saved model is kept when the list still contains it, otherwise
                    // CloudLLM.PreferredModel picks one; the pick is saved so later loads start
                    // from it.
                    string? chosen = saved is not null && models.Contains(saved) ? saved
                        : CloudLLM.PreferredModel(provider, models);
                    if (chosen != null) { popup.Select(chosen); Defaults.Set("aiModel." + AIProviders.KeyID(provider), chosen); }
                });
            }
            catch (Exception error)
            {
                MainThread.Post(() =>
                {
                    popup.Clear();
                    // No connection should not make a working model vanish.
                    var cached = Defaults.GetStringArray("aiModels." + AIProviders.KeyID(provider)) ?? [];
                    // Only a network error with a cached list falls back to that list; any other
                    // failure leaves one disabled row with the error message.
                    if (NetError.From(error) is not null && cached.Length > 0)
                    {
                        ErrorLog.Record($"models {AIProviders.KeyID(provider)}: {error.Message} · using the saved list");
                        popup.AddRange(cached);
                        popup.IsEnabled = true;
                        string? saved = Defaults.GetString("aiModel." + AIProviders.KeyID(provider));
                        if (saved != null && cached.Contains(saved)) popup.Select(saved);
                    }
                    else
                    {
                        string message = error is CloudLLM.HTTPError http ? http.Description
                            : NetError.From(error) is not null ? "no internet connection" : error.Message;
                        popup.Add("— " + message + " —");
                        popup.Select(0);
                    }
                });
            }
        });
    }

    /// <summary>
    /// Expands the window first so the answer or problem is visible; screenshots need Pro and a
    /// ready assistant before any capture starts.
    /// </summary>
    private void AnswerScreen()
    {
        window.SetCollapsed(false);
        if (!ProAccount.IsPro)
        {
            window.AnswerTitle = "Screenshot";
            window.ShowProblem(new Problem("Screenshots are part of Belritra Pro", Problem.ActionKind.Upgrade), true);
            return;
        }
        if (assistant.Readiness is { } missing) { Show(missing); return; }
        window.AnswerTitle = "Screen · " + (assistant.Model.Length == 0 ? "AI" : assistant.Model);
        window.ShowAnswer("Taking a screenshot…", false, false);
        _ = Task.Run(async () =>
        {
            try
            {
                // A capture that runs out of time throws ScreenCapture.TimedOut, which the log
                // records as timed out after 10 s; other failures get a generic message.
                byte[] jpeg = await ScreenCapture.Capture(10);
                MainThread.Post(() =>
                {
                    // Updated on the UI thread, and all kept screenshots are sent with the
                    // question; the title shows "×n" when more than one goes.
                    recentShots = ScreenShot.Set(recentShots, jpeg);
                    ErrorLog.Record($"screenshot · {jpeg.Length / 1024} KB · {recentShots.Count} sent");
                    window.AnswerTitle = "Screen" + (recentShots.Count > 1 ? $" ×{recentShots.Count}" : "") + " · "
                        + (assistant.Model.Length == 0 ? "AI" : assistant.Model);
                    assistant.Answer(transcript, HasKnowledge, false, [.. recentShots.Select(s => s.Jpeg)]);
                });
            }
            catch (ScreenCapture.TimedOut)
            {
                ErrorLog.Record("screenshot · timed out after 10 s");
                MainThread.Post(() => window.ShowAnswer("The screenshot took too long — try again"));
            }
            catch (Exception error)
            {
                ErrorLog.Record("screenshot failed: " + error.Message);
                MainThread.Post(() => window.ShowAnswer("Couldn’t take a screenshot — try again"));
            }
        });
    }

    /// <summary>
    /// True when the last finished indexing pass found at least one snippet or row.
    /// </summary>
    private bool HasKnowledge => kbSnippets > 0;

    /// <summary>
    /// Auto answers come from OnFinal and use the fast model without the knowledge base; Fast and
    /// AI titles name the project only when it is used.
    /// </summary>
    private void AnswerNow(bool fast = false, bool auto = false)
    {
        // Auto answers never use the knowledge base.
        bool withKB = !auto && HasKnowledge;
        string kbSuffix = withKB ? " · " + KnowledgeBase.DisplayName(activeKB) : "";
        if (auto) window.AnswerTitle = "Auto · " + CloudLLM.FastModel(assistant.Provider, assistant.Model);
        else if (fast) window.AnswerTitle = "Fast · " + CloudLLM.FastModel(assistant.Provider, assistant.Model) + kbSuffix;
        else window.AnswerTitle = "AI · " + (assistant.Model.Length == 0 ? "general knowledge" : assistant.Model) + kbSuffix;
        // Before the first word, an answer has nothing to work with — that is what "press Start
        // first" actually means, whether or not you had already pressed Start.
        if (transcript.Lines.Count == 0 && transcript.Partial.Values.All(p => p.Length == 0)
            && assistant.Readiness == null)
        {
            window.ShowAnswer(Running ? "Nothing heard yet — answers need the conversation"
                : "Press Start first — answers need the conversation");
            return;
        }
        assistant.Answer(transcript, withKB, fast);
    }

    /// <summary>Edit or View, depending on whether the selected brief can be changed.</summary>
    private void UpdateBriefControls()
    {
        // Every brief can be opened; built-ins open read-only and show their text in the tooltip.
        bool editable = Briefs.IsEditable;
        window.BriefButton.IsEnabled = true;   // everyone may read; edit/save is Pro
        window.BriefButton.Content = editable ? "Edit…" : "View…";
        window.BriefButton.ToolTip = editable ? "Edit this brief" : "Read this built-in brief — copy it to Custom to change it";
        window.BriefPopup.ToolTip = editable ? "Your brief — used for every answer"
            : "Built-in brief (read-only):\n" + Briefs.CurrentText;
    }

    /// <summary>Ask for word hints for a line the other side said. Sends only the words said,
    /// not the knowledge base or brief. Each word is asked once.</summary>
    private void RequestHints(Line line)
    {
        // The index of the last transcript line; OnFinal calls this for the line just finished,
        // and SetHints later gets the same index.
        int index = transcript.Lines.Count - 1;
        if (!HintLanguage.IsOn) return;
        string? language = HintLanguage.Selected;
        if (language == null || hintsStopped || assistant.Readiness != null || index < 0
            || !WordHints.WorthAsking(line.Text, hintWordsSent)) return;
        hintWordsSent.UnionWith(WordHints.Words(line.Text));
        // The two lines before this one go along as context, each as "Speaker: text".
        var before = transcript.Lines.Take(index).TakeLast(2)
            .Select(l => l.Speaker + ": " + l.Text).ToList();
        var provider = assistant.Provider;
        string model = CloudLLM.FastModel(provider, assistant.Model);
        var level = LanguageLevels.Selected;
        // The call counter is captured so hints or failures arriving after a new Start are
        // attached to the right call or ignored.
        int call = transcript.Call;
        _ = Task.Run(async () =>
        {
            DateTime started = DateTime.UtcNow;
            try
            {
                var (hints, via) = await WordHints.Fetch(line.Text, before, language, level, provider, model);
                ErrorLog.Record($"hints · {via} · {LanguageLevels.Code(level)} · {(int)(DateTime.UtcNow - started).TotalMilliseconds} ms · {hints.Count} term(s)");
                MainThread.Post(() => transcript.SetHints(hints, index, call));
            }
            catch (Exception error)
            {
                ErrorLog.Record($"hints · {model} · failed after {(int)(DateTime.UtcNow - started).TotalMilliseconds} ms: {error.Message}");
                MainThread.Post(() =>
                {
                    if (call != transcript.Call) return;
                    // A 402 response stops hint requests until the next Start.
                    if (error is CloudLLM.HTTPError http && http.Code == 402) hintsStopped = true;
                    var problem = CloudLLM.ProblemFor(error, provider);
                    // A problem with code P12 marks the month as over for hints and resyncs the
                    // hint controls.
                    if (problem.Code == "P12") { HintLanguage.MarkMonthOver(problem.Message); window.SyncHints(); }
                    // The failure is shown at most once per call, and not within 30 seconds of an
                    // answer starting, so it does not cover a fresh answer.
                    if (hintsProblemShown || (DateTime.UtcNow - assistant.LastStarted).TotalSeconds <= 30) return;
                    hintsProblemShown = true;
                    Show(new Problem("No word hints: " + problem.Message, problem.Action, problem.Code));
                });
            }
        });
    }

    /// <summary>
    /// On Pro the named project is selected, and FindIndex's −1 for a missing one becomes 0 through
    /// Math.Max; on the free plan index 0 is always used.
    /// </summary>
    private void ReloadKBs(string select, bool quiet = false)
    {
        kbFolders = KnowledgeBase.List();
        int selected = ProAccount.IsPro ? Math.Max(0, kbFolders.FindIndex(f => Path.GetFileName(f) == select)) : 0;
        var popup = window.KbPopup;
        popup.Clear();
        for (int i = 0; i < kbFolders.Count; i++)
        {
            // Row i matches kbFolders[i], and the first folder is shown as General alone; rows
            // past the folders are actions handled in KbChanged.
            var item = popup.Add(i == 0 ? "General only" : "General + " + KnowledgeBase.DisplayName(kbFolders[i]));
            if (i != 0 && !ProAccount.IsPro) Popup.LockForPro(item);
        }
        popup.AddSeparator();
        var newProject = popup.Add(NewProjectTitle);
        if (!ProAccount.IsPro) Popup.LockForPro(newProject);
        Popup.MarkTeams(popup.Add(AccountKBTitle, AccountKBTag));
        popup.Add(ShowFolderTitle);
        popup.Select(selected);
        Activate(kbFolders[selected], quiet);
    }

    /// <summary>The dropdown lists the project folders every time it opens, so a project a
    /// teammate added is already there. Nothing happens when nothing changed — this runs on
    /// every open of the list, and switching projects for no reason would be worse than a stale list.</summary>
    private void RefreshKBsIfChanged()
    {
        // Compares folder names in order, so both a new or removed project and a reordered list
        // trigger a reload.
        if (KnowledgeBase.List().Select(Path.GetFileName)
            .SequenceEqual(kbFolders.Select(Path.GetFileName))) return;
        ReloadKBs(Path.GetFileName(activeKB));
    }

    /// <summary>
    /// Stores the choice, gives the assistant the folder name as its profile, and reindexes General
    /// plus this project.
    /// </summary>
    private void Activate(string folder, bool quiet = false)
    {
        activeKB = folder;
        assistant.Profile = Path.GetFileName(folder);
        Defaults.Set("kb", Path.GetFileName(folder));
        UpdateDeleteProjectButton();
        if (!quiet) window.SetStatus("Indexing " + KnowledgeBase.DisplayName(folder) + "…");
        Reindex(quiet);
    }

    private void KbChanged()
    {
        var popup = window.KbPopup;
        int i = popup.SelectedIndex;
        ErrorLog.Action("Knowledge base changed");
        // Rows inside kbFolders switch the project; any other row is an action, and the popup
        // first goes back to the active project.
        if (i >= 0 && i < kbFolders.Count)
        {
            Activate(kbFolders[i]);
            return;
        }
        string? title = popup.SelectedTitle;
        object? tag = popup.SelectedTag;
        popup.Select(Math.Max(0, kbFolders.IndexOf(activeKB)));
        // Actions go through the dispatcher, like in BriefChanged, so their dialogs open after the
        // popup's selection handling is over.
        if (title == NewProjectTitle) window.Panel.Dispatcher.BeginInvoke(NewKnowledgeBase);
        else if (tag as string == AccountKBTag) window.Panel.Dispatcher.BeginInvoke(OfferTeamsAccountKB);
        else if (title == ShowFolderTitle) Shell.Open(activeKB);
    }

    /// <summary>Delete is available only for the active Pro project, never for General.</summary>
    private void UpdateDeleteProjectButton()
    {
        // The first folder is General, which can never be deleted.
        window.DeleteProjectShown = ProAccount.IsPro && activeKB != kbFolders.FirstOrDefault();
        window.DeleteProjectButton.ToolTip = "Delete the project “" + KnowledgeBase.DisplayName(activeKB)
            + "” — its folder goes to the Recycle Bin";
    }

    /// <summary>
    /// Refused on the free plan, during a call and for General. Dot-files are not counted, and a
    /// folder that cannot be read counts as 0 files.
    /// </summary>
    private void DeleteKnowledgeBase()
    {
        string folder = activeKB;
        if (!ProAccount.IsPro || Running || folder == kbFolders.FirstOrDefault()) return;
        string name = KnowledgeBase.DisplayName(folder);
        int files = 0;
        try
        {
            files = Directory.GetFiles(folder, "*", SearchOption.AllDirectories)
                .Count(f => !Path.GetFileName(f).StartsWith('.'));
        }
        catch { }
        var alert = new Alert(
            "Delete the project “" + name + "”?",
            (files == 0 ? "It has no files." : $"Its {files} file{(files == 1 ? "" : "s")} go to the Recycle Bin with the folder.") +
            " Its vocabulary is removed. General stays as it is.\n\n" +
            "You can put the folder back from the Recycle Bin.") { Warning = true };
        alert.Button("Move to Recycle Bin", true).Button("Cancel");
        if (alert.Run() != 0) return;
        ErrorLog.Action("Delete project");
        // If the move fails the project stays selected and its vocabulary is kept; only after a
        // successful move is the vocabulary removed and General selected.
        try { Shell.Trash(folder); }
        catch (Exception error)
        {
            ErrorLog.Record("delete project failed: " + error.Message);
            Alert.Show("Couldn’t move “" + name + "” to the Recycle Bin", error.Message);
            return;
        }
        Vocabulary.Remove(Path.GetFileName(folder));
        ReloadKBs(Path.GetFileName(kbFolders.FirstOrDefault() ?? ""));
        window.SetStatus("“" + name + "” moved to the Recycle Bin");
    }

    private void NewKnowledgeBase()
    {
        string? name = EditText("Knowledge base", "New project",
            "A name, e.g. Riverside or Client A. Its files are used together with General — General is for what applies to every call.",
            "");
        name = name?.Trim();
        if (string.IsNullOrEmpty(name)) return;
        // Characters not allowed in file names become '-', then leading and trailing dots and
        // spaces are trimmed: "Client: A." becomes "Client- A", stored as folder "KN_Client- A".
        string folderName = new(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '-' : c).ToArray());
        folderName = folderName.Trim('.', ' ');
        if (folderName.Length == 0) return;
        string folder = Path.Combine(KnowledgeBase.Root, "KN_" + folderName);
        try { Directory.CreateDirectory(folder); }
        catch (Exception error)
        {
            Alert.Show("Couldn’t create “" + name + "”", error.Message);
            return;
        }
        // Selects the new folder and opens the file picker at once so it does not stay empty.
        ReloadKBs(Path.GetFileName(folder));
        AddFiles();
    }

    /// <summary>(Re)build the index of General and the active project. A request that comes
    /// while one is already running is kept and run once afterwards, so files added in the
    /// meantime are not missed.</summary>
    private void Reindex(bool quiet = false)
    {
        UpdateReviewFilesButton();
        indexQuiet = quiet && (indexing == null || indexQuiet);
        indexAgain = true;
        if (indexing != null) return;
        indexing = RunIndexing();
    }

    /// <summary>
    /// Started from the UI thread, so code after each await runs there too. A request that arrived
    /// during the await drops this report and starts another pass, so kbSnippets always comes from
    /// the latest folders.
    /// </summary>
    private async Task RunIndexing()
    {
        while (indexAgain)
        {
            indexAgain = false;
            // General on its own when it is the active project, otherwise General and the active
            // project together.
            List<string> folders = activeKB == Path.Combine(KnowledgeBase.Root, "KN_General")
                ? [Path.Combine(KnowledgeBase.Root, "KN_General")]
                : [Path.Combine(KnowledgeBase.Root, "KN_General"), activeKB];
            KnowledgeBase.Report report = await knowledge.Reindex(folders);
            if (indexAgain) continue;
            kbSnippets = report.Chunks + report.Rows;
            if (!Running && !indexQuiet) window.SetStatus(KnowledgeBase.Status(report));
        }
        indexing = null;
    }

    /// <summary>
    /// Adds files to the active project; CopyFiles handles archives, size checks, name clashes and
    /// conversion.
    /// </summary>
    private void AddFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add files for answers",
            Multiselect = true,
            CheckFileExists = true,
        };
        // Parent the picker to the settings window when it is open.
        if (dialog.ShowDialog(window.Settings.IsVisible ? window.Settings.Window : null) != true) return;
        CopyFiles([.. dialog.FileNames]);
    }

    /// <summary>
    /// Picked files go through archive unpacking, unsupported formats, size limits and name
    /// clashes; what passes is either copied as is or opened in the import wizard.
    /// </summary>
    private void CopyFiles(List<string> picked)
    {
        // Zips are unpacked into temp first; from here on everything is the same flow as a file.
        List<string> paths = [];
        List<string> tooLarge = [];
        // Archives over the size limit, with the reason.
        List<(string Archive, string Reason)> archives = [];
        List<string> problems = [];
        HashSet<string> fromArchives = [];
        foreach (string path in picked)
        {
            // Non-archives pass straight on; an archive adds its unpacked files, its own
            // over-limit reason, too-large entries and unpack problems.
            if (!Archive.IsArchive(path)) { paths.Add(path); continue; }
            var unpacked = Archive.Unpack(path);
            if (unpacked.OverLimit is { } over) archives.Add((path, over));
            paths.AddRange(unpacked.Files);
            fromArchives.UnionWith(unpacked.Files);
            tooLarge.AddRange(unpacked.TooLarge);
            problems.AddRange(unpacked.Problems);
        }
        if (problems.Count > 0)
        {
            Alert.Show(
                problems.Count == 1 ? "Something in the archive can’t be added"
                    : $"{problems.Count} things in the archive can’t be added",
                string.Join("\n", problems) +
                "\n\nUnpack the archive in Explorer (Extract all) and add the files from its folder.");
        }

        // Formats that can't be read: offer the Teams plan.
        List<string> unsupported = paths
            .Where(p => Converter.Unsupported(p) != null).ToList();
        // Unsupported formats and over-limit archives lead to one Teams plan offer together.
        if (unsupported.Count > 0 || archives.Count > 0)
            OfferTeams(unsupported, archives);

        var readable = paths.Where(p => Converter.Unsupported(p) == null).ToList();
        var sized = readable.Select(p => (path: p, refusal: Converter.TooLarge(p))).ToList();
        // Recognised but too large — say what to split, not "isn't supported".
        tooLarge.AddRange(sized.Where(x => x.refusal != null).Select(x => Path.GetFileName(x.path) + ": " + x.refusal));
        if (tooLarge.Count > 0)
            Alert.Show(tooLarge.Count == 1 ? "This file is too large to add" : $"{tooLarge.Count} files are too large to add",
                string.Join("\n", tooLarge) + "\n\nSplit a long PDF, table or text into parts or make it smaller, then add it again.");
        var accepted = sized.Where(x => x.refusal == null).Select(x => x.path).ToList();
        // Nothing is copied or imported when every file was refused.
        if (accepted.Count == 0) return;
        // Ask before overwriting a file already in the project.
        List<(string Path, string Name)>? targets = TargetNames(accepted);
        // Null means the user cancelled a replace question, and then none of the files are added.
        if (targets == null) return;

        // Files that came out of an archive always go through the import screen, together with
        // files Converter can convert; the rest are copied as they are.
        var ready = targets.Where(n => fromArchives.Contains(n.Path) || Converter.CanConvert(n.Path)).ToList();
        var plain = targets.Where(n => !(fromArchives.Contains(n.Path) || Converter.CanConvert(n.Path))).ToList();

        if (plain.Count > 0) CopyPlain(plain);
        if (ready.Count == 0) return;
        // Files that are converted open the import screen.
        OpenImport(ready, copy: true);
    }

    /// <summary>Files that can't be added — offer the Teams plan.</summary>
    private void OfferTeams(List<string> paths, List<(string Archive, string Reason)> archives)
    {
        var alert = new Alert(
            paths.Count + archives.Count == 1 ? "This file can’t be added" : $"{paths.Count + archives.Count} files can’t be added",
            string.Join("\n", archives.Select(a => Path.GetFileName(a.Archive) + ": " + a.Reason)
                .Concat(paths.Select(p => Path.GetFileName(p) + ": " + Converter.Unsupported(p)))) +
            "\n\n" + (archives.Count == 0 ? "More file formats are" : paths.Count == 0 ? "Larger archives are"
                : "Larger archives and more file formats are") + " on the Teams plan. Contact us to get it.");
        alert.Button("Contact us").Button("OK");
        if (alert.Run() != 0) return;
        // Extensions are listed once each in sorted order, with "no extension" for files that have
        // none.
        var formats = paths.Select(p => Documents.Ext(p)).Distinct()
            .OrderBy(e => e).Select(e => e.Length == 0 ? "no extension" : "." + e);
        ContactForTeams("to add these files to the knowledge base: " +
            string.Join(", ", formats.Concat(archives.Count == 0 ? [] : [$"ZIP archives over {Converter.MB(Archive.MaxArchiveBytes)} ({Converter.MB(Archive.MaxUnpackedBytes)} unpacked)"])));
    }

    private void OfferTeamsAccountKB()
    {
        ErrorLog.Action("Teams plan: account knowledge base");
        var alert = new Alert("Team knowledge is on the Teams plan",
            "With Teams, your team keeps its knowledge bases in your Belritra account and picks one here "
            + "— no files to copy to each PC. Contact us to get it.");
        alert.Button("Contact us").Button("OK");
        if (alert.Run() != 0) return;
        ContactForTeams("to use the knowledge bases from our account");
    }

    private void ContactForTeams(string reason)
    {
        ErrorLog.Action("Teams plan: contact us");
        string subject = "Teams plan";
        string body = $"I’d like the Teams plan, {reason}\n\n—\nBelritra {Updates.Current} for Windows\n";
        Shell.Open("mailto:support@belritra.example?subject=" + Uri.EscapeDataString(subject)
            + "&body=" + Uri.EscapeDataString(body));
    }

    /// <summary>The file name each picked file will have inside the project folder. Files with
    /// a name already taken are replaced or kept under a free name; null when cancelled.</summary>
    private List<(string Path, string Name)>? TargetNames(List<string> paths)
    {
        var existing = Directory.Exists(activeKB)
            ? Directory.GetFiles(activeKB).Select(f => Path.GetFileName(f).ToLowerInvariant()).ToHashSet()
            : new HashSet<string>();
        // The number of distinct picked names already in the project, used to offer "do the same"
        // for the rest: with two clashes, the first question offers it for the other 1 file.
        int sameName = paths.Select(p => KnowledgeBase.SafeName(Path.GetFileName(p)).ToLowerInvariant())
            .Distinct().Count(existing.Contains);
        var taken = new HashSet<string>(existing);
        var added = new HashSet<string>();
        bool? replaceAll = null;
        int asked = 0;
        var named = new List<(string Path, string Name)>();
        foreach (string path in paths)
        {
            string name = KnowledgeBase.SafeName(Path.GetFileName(path));
            string key = name.ToLowerInvariant();
            if (added.Contains(key)) name = KnowledgeBase.FreeName(name, taken);
            else if (existing.Contains(key))
            {
                bool? replace = replaceAll;
                if (replace == null)
                {
                    asked++;
                    var ask = new Alert("“" + name + "” is already in " + KnowledgeBase.DisplayName(activeKB),
                        "Replace it with the new file, or keep both — the new one is then added as “"
                        + KnowledgeBase.FreeName(name, taken) + "”.").Button("Replace").Button("Keep both").Button("Cancel");
                    int remaining = sameName - asked;
                    if (remaining > 0) ask.SuppressionTitle = $"Do the same for the other {remaining} file{(remaining == 1 ? "" : "s")}";
                    switch (ask.Run())
                    {
                        case 0: replace = true; break;
                        case 1: replace = false; break;
                        default: return null;
                    }
                    // With the box ticked, the answer applies to every later clash, which are then
                    // no longer asked about.
                    if (ask.Suppressed) replaceAll = replace;
                }
                if (replace == false) name = KnowledgeBase.FreeName(name, taken);
            }
            // The new name is the one taken — otherwise a file named "Report (2)" is free for
            // everyone else and then silently replaces someone's "Report".
            added.Add(key);
            taken.Add(name.ToLowerInvariant());
            named.Add((path, name));
        }
        return named;
    }

    private void UpdateReviewFilesButton()
    {
        string name = KnowledgeBase.DisplayName(activeKB);
        bool hasFiles = ReviewableFiles().Count > 0;
        window.ReviewFilesButton.IsEnabled = hasFiles;
        window.ReviewFilesButton.ToolTip = hasFiles
            ? "Review the files of “" + name + "” — how they were read"
            : "No files in “" + name + "” yet — add them with Add files…";
    }

    /// <summary>What's in the project that can be reviewed — readable text, counted once even if
    /// it is there both as a file and as the text made from it.</summary>
    private List<string> ReviewableFiles()
    {
        if (!Directory.Exists(activeKB)) return [];
        var all = Directory.GetFiles(activeKB).Where(f => !Path.GetFileName(f).StartsWith('.')).ToList();
        var names = all.Select(f => Path.GetFileName(f).ToLowerInvariant()).ToHashSet();
        // A .md file made from another file of the same name is not listed twice.
        return all.Where(f => Converter.CanConvert(f) || Converter.ReadsAsIs(f))
            .Where(f => Documents.Ext(f) != "md"
                || !names.Contains(Path.GetFileNameWithoutExtension(f).ToLowerInvariant()))
            .OrderBy(f => Path.GetFileName(f).ToLowerInvariant()).ToList();
    }

    private void ReviewFiles()
    {
        var files = ReviewableFiles();
        if (files.Count == 0)
        {
            Alert.Show("No files in " + KnowledgeBase.DisplayName(activeKB),
                "Add them with Add files… — you’ll see how each one is read before it’s used.");
            return;
        }
        OpenImport(files.Select(f => (f, Path.GetFileName(f))).ToList(), copy: false);
    }

    /// <summary>
    /// Any open wizard is closed first, so only one is open. Deleting is locked during a call, and
    /// the Running setter updates the lock when a call starts or ends.
    /// </summary>
    private void OpenImport(List<(string Path, string Name)> files, bool copy)
    {
        importWizard?.Window.Close();
        var wizard = new ImportWizard(files, activeKB, copy)
        {
            OnSave = () => { window.SetStatus($"Indexing {files.Count} file(s)…"); Reindex(); },
            OnDelete = () => { window.SetStatus("Indexing " + KnowledgeBase.DisplayName(activeKB) + "…"); Reindex(); },
            DeleteLocked = Running,
            OnClose = () => importWizard = null,
        };
        importWizard = wizard;
        wizard.Show();
    }

    /// <summary>Copy files that need no conversion into the project folder and reindex.</summary>
    private void CopyPlain(List<(string Path, string Name)> files)
    {
        try { Directory.CreateDirectory(activeKB); } catch { }
        List<string> failed = [];
        foreach (var (path, name) in files)
        {
            try { File.Copy(path, Path.Combine(activeKB, name), overwrite: true); }
            catch (Exception error) { failed.Add(name + ": " + error.Message); }
        }
        if (failed.Count > 0)
            Alert.Show(failed.Count == 1 ? "This file couldn’t be added" : $"{failed.Count} files couldn’t be added", string.Join("\n", failed));
        window.SetStatus($"Indexing {files.Count - failed.Count} file(s)…");
        Reindex();
    }

    /// <summary>
    /// Row 0 is the system default, so mic i sits at row i + 1; a saved mic that is gone gives
    /// FindIndex −1, which selects row 0.
    /// </summary>
    private void ReloadDevices()
    {
        micDevices = AudioDevices.Inputs();
        string savedMic = Defaults.GetString("micUID") ?? "";
        var micTitles = new List<string> { "System default (" + AudioDevices.DefaultInputName() + ")" }
            .Concat(micDevices.Select(d => d.Name)).ToList();
        // The list is rebuilt only when its titles differ, so an unchanged list keeps the user's
        // current selection.
        if (!window.MicPopup.Titles.SequenceEqual(micTitles))
        {
            window.MicPopup.Clear();
            window.MicPopup.AddRange(micTitles);
            window.MicPopup.Select(micDevices.FindIndex(d => d.Id == savedMic) + 1);
        }
        ReloadApps();
        StartLiveRefresh();
    }

    /// <summary>Rebuild the app list only when the apps playing changed (2 s cadence while the
    /// sheet is open, signalled by Playing — no need to redo the list every two seconds).</summary>
    private void ReloadApps()
    {
        var hidden = HiddenApps.Select(h => h.ToLowerInvariant()).ToHashSet();
        audioApps = AudioDevices.Apps()
            .Where(a => !hidden.Contains(a.Exe.ToLowerInvariant())).ToList();
        string signature = string.Join(",", audioApps.Select(a => $"{a.Exe}:{a.Playing}")) + "|" + string.Join("", hidden.OrderBy(h => h));
        if (signature == appsSignature) return;
        appsSignature = signature;
        string? saved = Defaults.GetString("sourceApp");
        var popup = window.SourcePopup;
        popup.Clear();
        popup.Add(AudioDevices.ProcessLoopbackAvailable ? "All audio (except Belritra)" : "All audio");
        foreach (var app in audioApps)
        {
            var item = popup.Add((app.Playing ? "▶ " : "") + "Only " + app.Name);
            if (!AudioDevices.ProcessLoopbackAvailable)
            {
                item.IsEnabled = false;
                item.ToolTip = "Capturing one app needs Windows 11";
            }
        }
        int selected = 0;
        if (saved != null)
        {
            int i = audioApps.FindIndex(a => string.Equals(a.Exe, saved, StringComparison.OrdinalIgnoreCase));
            if (i >= 0) selected = i + 1;
            else
            {
                // A saved app that is not playing gets its own row after the apps, so the choice
                // stays visible; DevicesChanged leaves the saved app as it is when that row is
                // picked.
                popup.Add("Only " + (AudioDevices.AppName(saved) ?? saved) + " (not playing yet)");
                selected = popup.Count - 1;
            }
        }
        popup.AddSeparator();
        popup.Add(HideItem);
        popup.Add(HiddenItem);
        popup.Select(selected);
    }

    private System.Windows.Threading.DispatcherTimer? refreshTimer;
    private System.Windows.Threading.DispatcherTimer? updateTimer;

    /// <summary>Pick up newly started apps while the sheet is open — cheap: reads sessions,
    /// doesn't open any audio capture.</summary>
    private void StartLiveRefresh()
    {
        if (refreshTimer != null) return;
        refreshTimer = Every(2, () =>
        {
            if (!window.Settings.IsVisible) { refreshTimer?.Stop(); refreshTimer = null; return; }
            ReloadApps();
        });
    }

    /// <summary>
    /// The exe is stored in lower case, without duplicates and sorted; the caller clears the
    /// signature and reloads the list.
    /// </summary>
    private void HideApp()
    {
        if (audioApps.Count == 0) return;
        var combo = new ComboBox { Width = 300 };
        foreach (var app in audioApps) combo.Items.Add(app.Name);
        combo.SelectedIndex = 0;
        var alert = new Alert("Hide an app from “Their audio”",
            "It will never be shown in the list. You can bring it back in Hidden apps…");
        alert.Accessory = combo;
        alert.Button("Hide").Button("Cancel");
        if (alert.Run() != 0 || combo.SelectedIndex < 0) return;
        string exe = audioApps[combo.SelectedIndex].Exe;
        HiddenApps = HiddenApps.Append(exe.ToLowerInvariant()).Distinct().OrderBy(x => x).ToList();
        if (string.Equals(Defaults.GetString("sourceApp"), exe, StringComparison.OrdinalIgnoreCase))
            Defaults.Remove("sourceApp");      // don't keep capturing a hidden app
    }

    /// <summary>
    /// "Show again" is button 1 and exists only when the list is not empty; the combo rows follow
    /// the saved list's order, so its index removes the right entry.
    /// </summary>
    private void ManageHidden()
    {
        var hidden = HiddenApps;
        var combo = new ComboBox { Width = 300 };
        foreach (string h in hidden) combo.Items.Add(AudioDevices.AppName(h) is { } n ? $"{n} ({h})" : h);
        combo.SelectedIndex = hidden.Count > 0 ? 0 : -1;
        var alert = new Alert("Hidden apps (" + hidden.Count + ")",
            hidden.Count == 0 ? "No hidden apps." : "Choose an app to show again in the list.");
        if (hidden.Count > 0) alert.Accessory = combo;
        alert.Button("Done");
        if (hidden.Count > 0) alert.Button("Show again");
        if (alert.Run() != 1 || combo.SelectedIndex < 0) return;
        hidden.RemoveAt(combo.SelectedIndex);
        HiddenApps = hidden;
    }

    private void DevicesChanged()
    {
        string title = window.SourcePopup.SelectedTitle ?? "";
        // The hide rows are actions: they run through the dispatcher, then the cleared signature
        // makes ReloadApps rebuild and replace the action row that was picked.
        if (title == HideItem || title == HiddenItem)
        {
            ErrorLog.Action(title == HideItem ? "Hide app" : "Manage hidden apps");
            window.Panel.Dispatcher.BeginInvoke(() =>
            {
                if (title == HideItem) HideApp(); else ManageHidden();
                appsSignature = "";
                ReloadApps();
            });
            return;
        }
        int micIndex = window.MicPopup.SelectedIndex;
        int sourceIndex = window.SourcePopup.SelectedIndex;
        ErrorLog.Action($"Devices → mic {micIndex} · source {sourceIndex}");
        string? oldMic = Defaults.GetString("micUID");
        // Row 0 and an out-of-range row save no mic, which means the system default.
        Defaults.Set("micUID", micIndex > 0 && micIndex - 1 < micDevices.Count ? micDevices[micIndex - 1].Id : null);
        // Index 0 is All audio; otherwise the app at that position.
        string? oldSource = Defaults.GetString("sourceApp");
        if (sourceIndex == 0) Defaults.Remove("sourceApp");
        else if (sourceIndex - 1 < audioApps.Count) Defaults.Set("sourceApp", audioApps[sourceIndex - 1].Exe);
        // Out of a call the choice is only saved and is used at the next Start.
        if (!Running) return;
        // A new source gets a fresh 30 seconds before the silence hint, and the changed flags make
        // AudioRouteChanged restart the matching capture.
        if (Defaults.GetString("sourceApp") != oldSource) { sourceChanged = true; themHeardAt = DateTime.UtcNow; }
        if (Defaults.GetString("micUID") != oldMic) micPicked = true;
        // Same path as a plugged-in headset: audio switch, echo filter relearns, note in the status line.
        AudioRouteChanged();
    }

    /// <summary>
    /// Called every 0.125 s. Each bar keeps the higher of the new peak and half its last value:
    /// from 0.8 in silence it goes 0.4, 0.2, … and drops to 0 at the seventh tick (0.8×0.5⁷ ≈ 0.006
    /// &lt; 0.01).
    /// </summary>
    private void ShowLevels()
    {
        var (you, them) = levels.Take();
        foreach (var (bar, raw) in new[] { (window.YouMeter, you), (window.ThemMeter, them) })
        {
            double level = Math.Max(raw, bar.Value * 0.5);   // half a second of decay between taps
            if (level < 0.01) level = 0;
            // Changes of 0.01 or less are not written, which saves redrawing the bars.
            if (Math.Abs(level - bar.Value) > 0.01) bar.Value = level;
        }
        // Sound from the other side counts as hearing them.
        if (them > 0.02) ThemHeard();
    }

    private void ModeChanged()
    {
        // Saved at once, but StartCall reads the mode, so a running call keeps its channels until
        // the next Start.
        mode = CaptureModes.FromRaw(window.ModePopup.SelectedTitle);
        ErrorLog.Action("Mode → " + CaptureModes.Raw(mode));
        CaptureModes.Selected = mode;
        window.SetStatus(mode == CaptureMode.Both ? "Transcribing both sides"
            : "Transcribing only the other side · mic off");
    }

    /// <summary>The one-time note about the automatically chosen language is due.</summary>
    private bool LanguageNoticeDue => SpeechLanguage.AutoNoticePending && !ProAccount.NeedsTrial;

    /// <summary>
    /// The status line changes only outside a call, in this order: the language notice, the
    /// account's transcription, then the count of the user's keys.
    /// </summary>
    private void LoadLanguages()
    {
        window.LanguagePopup.Clear();
        window.LanguagePopup.AddRange(SpeechLanguage.All.Select(l => l.Title));
        string saved = SpeechLanguage.Selected;
        int lang = Array.FindIndex(SpeechLanguage.All, l => l.Code == saved);
        if (lang >= 0) window.LanguagePopup.Select(lang);
        window.SetCallLanguage(saved);
        if (Running) return;
        if (LanguageNoticeDue)
            window.SetStatus("Language: " + SpeechLanguage.NativeName(saved) + " · change in Settings",
                "Belritra took the language of your calls from Windows. If people speak another language in your calls, pick it in Settings → Language.");
        else if (VoiceProviders.Selected == VoiceProvider.Belritra)
            window.SetStatus("Voice2text: Belritra Pro · no keys needed");
        else
        {
            int count = KeyStore.Load("deepgram").Count;
            window.SetStatus(count == 0 ? "Add a Voice2text key in Settings" : $"Voice2text ready · {count} key(s)");
        }
    }

    /// <summary>Remembers the last sign of sound from the other side.</summary>
    private void ThemHeard()
    {
        themHeardAt = DateTime.UtcNow;
        themEverHeard = true;
        if (silenceHintShown)
        {
            silenceHintShown = false;
            if (Running) window.SetStatus("● Listening · their audio is back");
        }
    }

    /// <summary>
    /// Runs every 5 s. After 30 s without the other side the hint is shown once until ThemHeard
    /// clears it; the answer pane shows it too only if they were never heard this call.
    /// </summary>
    private void CheckThemSilence()
    {
        if (!Running || silenceHintShown || (DateTime.UtcNow - themHeardAt).TotalSeconds < 30) return;
        silenceHintShown = true;
        window.SetStatus(SilenceHint);
        if (!themEverHeard)
        {
            window.AnswerTitle = "Belritra";
            window.ShowAnswer(SilenceHint);
        }
    }

    /// <summary>
    /// An out-of-range row or the same language does nothing; otherwise the choice is saved and,
    /// during a call, applied to the open channels.
    /// </summary>
    private void LanguageChanged()
    {
        int i = window.LanguagePopup.SelectedIndex;
        if (i < 0 || i >= SpeechLanguage.All.Length) return;
        ErrorLog.Action("Language → " + SpeechLanguage.All[i].Code);
        string previous = SpeechLanguage.Selected;
        if (SpeechLanguage.All[i].Code == previous) return;
        SpeechLanguage.Selected = SpeechLanguage.All[i].Code;
        window.SetCallLanguage(SpeechLanguage.Selected);   // clears Pro's "Start for this" suffix
        window.SyncHints();   // the dictionaries follow the call language
        if (Running) SwitchCallLanguage(previous);
    }

    /// <summary>Change this call's speech language mid-call on the open channels. If a channel
    /// refuses, the previous language comes back and the problem is shown.</summary>
    private void SwitchCallLanguage(string previous)
    {
        var channels = new[] { youChannel, themChannel }.OfType<DeepgramChannel>().ToList();
        if (channels.Count == 0) return;
        string callID = currentCallID;
        string code = SpeechLanguage.Selected;
        string name = SpeechLanguage.All.FirstOrDefault(l => l.Code == code).Title ?? code;
        window.SetStatus("● Listening · switching to " + name + "…");
        echoFilter.Reset();
        _ = Task.Run(async () =>
        {
            var results = await Task.WhenAll(channels.Select(c => c.SwitchLanguage(code)));
            Problem? problem = results.FirstOrDefault(p => p != null);
            MainThread.Post(() =>
            {
                if (!Running || currentCallID != callID) return;
                if (problem is not null)
                {
                    // The language is put back only if it is still the one this switch tried, so a
                    // later choice is never undone.
                    if (SpeechLanguage.Selected != code) return;      // changed again meanwhile
                    SpeechLanguage.Selected = previous;
                    LoadLanguages();
                    window.SyncHints();
                    Show(problem);
                    window.SetStatus("● Listening · " + problem.Message);
                }
                else if (SpeechLanguage.Selected == code) window.SetStatus("● Listening · " + name);
            });
        });
    }

    private void RegionChanged()
    {
        int i = window.RegionPopup.SelectedIndex;
        ServerRegions.Selected = i >= 0 && i < ServerRegions.All.Length ? ServerRegions.All[i] : ServerRegion.Auto;
        ErrorLog.Action("Server → " + ServerRegions.Raw(ServerRegions.Selected));
    }

    private void SoundChanged()
    {
        // A title that does not parse as a SoundMode means Auto. speakersNow changes at once, but
        // the mic channel's Diarize flag is set only when a channel is created.
        SoundModes.Selected = Enum.TryParse(window.SoundPopup.SelectedTitle, out SoundMode mode) ? mode : SoundMode.Auto;
        ErrorLog.Action("Sound → " + SoundModes.Raw(SoundModes.Selected));
        speakersNow = SoundModes.UsingSpeakers;
    }

    /// <summary>On speakers, drop lines that are really the other side's audio leaking through the
    /// mic: it stays in the live view but never reaches transcript.txt or AI.</summary>
    private string FilterEcho(List<(int Speaker, string Text)> segments, bool final)
    {
        if (!speakersNow) return string.Join(" ", segments.Select(s => s.Text));
        DateTime since = DateTime.Now.AddSeconds(-20);
        // Line times are local, so the window is measured with DateTime.Now instead of UtcNow.
        string heard = string.Join(" ", transcript.Lines.Where(l => l.Speaker == "Them" && l.Time > since)
            .Select(l => l.Text)) + " " + (transcript.Partial.TryGetValue("Them", out string? p) ? p : "");
        return echoFilter.Keep(segments, final, heard);
    }

    /// <summary>
    /// Outside a call, a shown problem whose code starts with "V" (account provider) or "P"
    /// (otherwise), except P13, is replaced by a short confirmation for the new provider.
    /// </summary>
    private void VoiceChanged()
    {
        int v = window.VoicePopup.SelectedIndex;
        VoiceProviders.Selected = v >= 0 && v < VoiceProviders.All.Length ? VoiceProviders.All[v] : VoiceProvider.Deepgram;
        ErrorLog.Action("Voice2text → " + VoiceProviders.Selected.ToString());
        LoadLanguages();
        RefreshKeyButtons();
        if (!Running && window.ProblemCode is { } c && c.StartsWith(VoiceProviders.Selected == VoiceProvider.Belritra ? "V" : "P")
            && c != "P13") window.ShowAnswer("Voice2text: " + VoiceProviders.Raw(VoiceProviders.Selected) + ". Press Start when your call begins.");
    }

    /// <summary>Turn a system-audio failure into the problem shown to the user.</summary>
    private Problem SystemAudioProblem(Exception error)
    {
        ErrorLog.Record("system audio: " + error.Message);
        if (error is SystemAudioCapture.Failure { Step: "Selected app isn't running" })
        {
            string? exe = Defaults.GetString("sourceApp");
            string name = audioApps.FirstOrDefault(a => a.Exe == exe)?.Name ?? "The selected app";
            return new Problem(name + " isn’t running — open your call first, or choose “All audio”",
                Problem.ActionKind.Settings, "A04");
        }
        if (error is SystemAudioCapture.Failure { Step: "Capturing one app needs Windows 11" })
            return new Problem("Capturing one app needs Windows 11 — choose “All audio” in Settings → Their audio",
                Problem.ActionKind.Settings, "A04");
        return new Problem("Can’t hear the other side — check the sound output in Windows Settings → System → Sound",
            Problem.ActionKind.AudioSettings, "A03");
    }

    /// <summary>
    /// "id:" and the saved mic while that mic is present, else "default:" and the default input;
    /// unplugging the picked mic turns "id:x" into "default:…", which counts as a route change.
    /// </summary>
    private string CurrentMicRoute()
    {
        string? id = Defaults.GetString("micUID");
        if (id != null && AudioDevices.Inputs().Any(d => d.Id == id)) return "id:" + id;
        return "default:" + AudioDevices.DefaultInput()?.ID;
    }

    /// <summary>Audio switch (mid-call): a new mic when the default or the pick changed, a new
    /// system-audio capture when the output changed or the source app changed. Both sides keep
    /// going — the server connections don't depend on the audio source. Runs on every
    /// device-changed signal while a call is live, so quiet when nothing actually changed.</summary>
    private void AudioRouteChanged()
    {
        // Called on every device signal and on picks in Settings, but acts only during a call.
        if (!Running) return;
        if (switchingAudio)
        {
            // Another one landed while one was still being prepared — never silently dropped.
            routeChangePending = true;
            return;
        }
        string micRoute = CurrentMicRoute();
        var output = AudioDevices.CurrentOutput();
        speakersNow = SoundModes.UsingSpeakers;   // speakers ↔ headphones takes effect with the restart below
        bool woke = wokeFromSleep;
        wokeFromSleep = false;   // whatever device-changed signals come next are part of the same wake
        // An explicit pick always restarts the mic, even back to the same route it had before;
        // so does a wake from sleep, a changed route or a mic that stopped.
        bool micChanged = youChannel != null && (micPicked
            || this.micRoute.Length > 0 && (woke || micRoute != this.micRoute || !mic.IsRunning));
        micPicked = false;
        bool newSource = sourceChanged;
        // The output restarts on a new source, or once a route is known, on a wake, a format
        // change, or a new output device when per-app loopback is not available.
        bool outputChanged = themChannel != null && (newSource
            || outputRoute.Length > 0 && (woke || output.Id != outputRoute && !AudioDevices.ProcessLoopbackAvailable
                || system.FormatChanged));
        sourceChanged = false;
        if (!micChanged && !outputChanged) return;
        switchingAudio = true;
        var notes = new List<string>();
        var logNotes = new List<string>();   // device kinds for the log
        var hints = new List<string>();      // device names and formats for the status detail
        // The mic restarts here at once; system audio restarts in FinishRouteChange because its
        // stop and start are awaited.
        if (micChanged && youChannel is { } you)
        {
            mic.Stop();
            mic = new MicCapture
            {
                OnLevel = v => levels.AddYou(v),
                OnConfigurationChange = () => routeWatcher.Schedule(),
            };
            try
            {
                mic.Start(you, Defaults.GetString("micUID"));
                notes.Add(mic.UsedFallback ? "your mic is disconnected — using " + mic.DeviceName : "mic: " + mic.DeviceName);
                hints.Add("mic: " + mic.DeviceName + " (" + mic.FormatInfo + ")");
                logNotes.Add((mic.UsedFallback ? "picked mic disconnected — using " : "mic: ") + mic.DeviceKind + " (" + mic.FormatInfo + ")");
            }
            catch (Exception error)
            {
                ErrorLog.Record("mic restart: " + error.Message);
                notes.Add("your microphone didn’t start — pick another in Settings");
                logNotes.Add(notes[^1]);
            }
            // The route is recorded even when the start failed; the mic is then not running, so
            // the next device signal tries again.
            this.micRoute = micRoute;
        }
        _ = FinishRouteChange(outputChanged: outputChanged, newSource: newSource,
            newOutput: output, woke: woke, notes, logNotes, hints);
    }

    /// <summary>
    /// Clears switchingAudio on every path, including the early return, and then replays one
    /// pending change so none is lost.
    /// </summary>
    private async Task FinishRouteChange(bool outputChanged, bool newSource,
        (string? Id, string Name, string Kind) newOutput, bool woke, List<string> notes,
        List<string> logNotes, List<string> hints)
    {
        if (outputChanged && themChannel is { } them)
        {
            await system.Stop();
            // A call stopped while the old capture was shutting down ends the switch without
            // opening a new one.
            if (!Running) { switchingAudio = false; return; }   // stopped while restarting
            system = new SystemAudioCapture
            {
                SourceApp = Defaults.GetString("sourceApp"),
                OnLevel = v => levels.AddThem(v),
                OnFormatChange = () => routeWatcher.Schedule(),
            };
            try
            {
                await system.Start(them);
                // Created here only if the first start of system audio failed and no silence timer
                // was made.
                silenceTimer ??= Every(5, CheckThemSilence);
                string app = system.SourceApp is { } exe
                    ? audioApps.FirstOrDefault(a => a.Exe == exe)?.Name ?? exe
                    : "All audio";
                notes.Add(newSource ? "their audio from: " + app : "their audio: " + newOutput.Name);
                hints.Add("their audio: " + newOutput.Name + " (" + system.FormatInfo + ")");
                logNotes.Add("their audio: " + newOutput.Kind + " (" + system.FormatInfo + ")");
            }
            catch (Exception error)
            {
                notes.Add(SystemAudioProblem(error).Message);
                logNotes.Add(notes[^1]);
            }
            // Recorded even after a failed start, so the same output is not retried until
            // something else changes.
            outputRoute = newOutput.Id ?? "";
        }
        switchingAudio = false;
        ErrorLog.Record("audio switch" + (woke ? " after sleep" : "") + " · " + string.Join(" · ", logNotes));
        if (Running) window.SetStatus("● Listening · " + (woke ? "resumed after sleep — " : "switched — ")
            + string.Join(" · ", notes), hints.Count == 0 ? null : string.Join("\n", hints));
        if (routeChangePending) { routeChangePending = false; AudioRouteChanged(); }
    }

    private bool running;
    /// <summary>
    /// Setting Running also locks or unlocks deleting in an open import wizard.
    /// </summary>
    private bool Running
    {
        get => running;
        set { running = value; if (importWizard != null) importWizard.DeleteLocked = value; }
    }

    /// <summary>
    /// The timer starts at once and ticks on the dispatcher thread; the caller keeps it and stops
    /// it.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer Every(double seconds, Action tick)
    {
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(seconds) };
        timer.Tick += (_, _) => tick();
        timer.Start();
        return timer;
    }

    public void Launch()
    {
        Archive.CleanUp();   // drag-and-drop / Add files temp folders
        window = new MiniWindow();
        window.MenuButton.ContextMenu = BuildMenu();
        window.OnQuit = Quit;
        window.OnToggle = () => { ErrorLog.Action(Running ? "Stop" : "Start", "button"); Toggle(); };
        window.OnOpenFolder = () => { ErrorLog.Action("Open transcripts folder"); Directory.CreateDirectory(Transcript.Folder); Shell.Open(Transcript.Folder); };
        // Only final lines during a call count: the other side's lines ask for word hints, and
        // with auto answers on, a question from them gets a fast answer unless one started within
        // 6 seconds.
        transcript.OnFinal = line =>
        {
            if (!Running) return;
            if (line.Speaker == "Them") RequestHints(line);
            if (!Transcript.AutoAnswer) return;
            if (line.Speaker != "Them" || !Transcript.IsQuestion(line.Text)
                || (DateTime.UtcNow - assistant.LastStarted).TotalSeconds <= 6) return;
            AnswerNow(fast: true, auto: true);
        };
        transcript.OnChange = ScheduleRender;
        assistant.OnUpdate = (text, done) => window.ShowAnswer(text, done, false);
        assistant.OnProblem = Show;
        assistant.OnNotes = ShowNotesSummary;
        // App links go to Open like links from outside; everything else opens in the shell.
        window.OnLink = url => { if (url.StartsWith("belritra:", StringComparison.OrdinalIgnoreCase)) Open([url]); else Shell.Open(url); };
        window.OnAnswerGeneral = () => { ErrorLog.Action("AI answer", "button"); AnswerNow(fast: false); };
        window.OnAnswerFast = () => { ErrorLog.Action("Fast answer", "button"); AnswerNow(fast: true); };
        BriefTemplates.Migrate();
        ReloadBriefs();
        window.BriefPopup.Changed += BriefChanged;
        window.OnBrief = () => { ErrorLog.Action("Edit brief"); EditBrief(); };
        window.OnVocabulary = () => { ErrorLog.Action("Edit vocabulary"); EditVocabulary(); };
        window.OnScreen = () => { ErrorLog.Action("Screenshot answer", "button"); AnswerScreen(); };
        window.OnTranslateLocked = () =>
        {
            window.SetCollapsed(false);
            window.AnswerTitle = "Translate";
            window.ShowProblem(new Problem("Translate is part of Belritra Pro", Problem.ActionKind.Upgrade), true);
        };
        window.OnTalkRatioChanged = () => window.Render(transcript.Lines, transcript.Partial);
        window.OnRenameSpeaker = s => { ErrorLog.Action("Rename speaker"); RenameSpeaker(s); };
        UpdateBriefControls();
        window.OnFiles = () => { ErrorLog.Action("Add files"); AddFiles(); };
        window.OnReviewFiles = () => { ErrorLog.Action("Review files"); ReviewFiles(); };
        window.OnDeleteProject = DeleteKnowledgeBase;
        window.OnKeys = () => { ErrorLog.Action("Voice2text keys"); ManageDeepgramKeys(); };
        window.ModePopup.AddRange(CaptureModes.All.Select(CaptureModes.Raw));
        window.ModePopup.Select(CaptureModes.Raw(mode));
        window.ModePopup.Changed += ModeChanged;
        // Reload the devices when Settings opens, because sound devices can be changed
        // without this app ever being told.
        window.OnShowSettings = () => { ErrorLog.Action("Open settings"); ReloadDevices(); UpdateReviewFilesButton(); };
        window.AiPopup.AddRange(AIProviders.All.Select(AIProviders.Raw));
        window.AiPopup.Select(Array.IndexOf(AIProviders.All, assistant.Provider));
        window.AiPopup.Changed += AiChanged;
        RefreshAccountUI();
        // Not awaited: Launch goes on while the account refresh is in flight.
        RefreshAccountAtLaunch();
        window.ModelPopup.Changed += ModelChanged;
        window.OnAIKeys = ManageAIKeys;
        window.OnRefreshModels = () => { ErrorLog.Action("Refresh models"); LoadModels(); };
        window.OnAccount = () => { ErrorLog.Action("Account"); AccountTapped(); };
        window.OnVoiceChanged = VoiceChanged;
        LoadModels();
        window.MicPopup.Changed += DevicesChanged;
        window.SourcePopup.Changed += DevicesChanged;
        window.SoundPopup.AddRange(SoundModes.All.Select(SoundModes.Raw));
        window.SoundPopup.Select(SoundModes.Raw(SoundModes.Selected));
        window.SoundPopup.ToolTip = "Auto: Belritra checks where the sound plays. Speakers: the mic also hears the other side, so Belritra separates the voices " +
            "and drops the echo. Headphones: nothing extra.";
        window.SoundPopup.Changed += SoundChanged;
        window.RegionPopup.AddRange(ServerRegions.All.Select(r => ServerRegions.Title(r)));
        window.RegionPopup.Select(Array.IndexOf(ServerRegions.All, ServerRegions.Selected));
        window.RegionPopup.ToolTip = "Where live transcription runs — the nearest server is the fastest. Not the call language. Belritra Pro account. With Belritra Pro, Auto picks the nearest — America (US), Europe (Frankfurt) or Australia (Sydney). With your own Deepgram key, Auto is Deepgram's main (US) service; choose Europe, Australia or India to connect there directly. Takes effect on the next Start.";
        window.RegionPopup.Changed += RegionChanged;
        window.LanguagePopup.Changed += LanguageChanged;
        ReloadDevices();
        assistant.Knowledge = knowledge;
        window.KbPopup.Changed += KbChanged;
        // The default language is chosen before the project list loads, so indexing stays quiet
        // while the language notice is due.
        SpeechLanguage.ChooseDefault();
        ReloadKBs(Defaults.GetString("kb"), quiet: LanguageNoticeDue);
        window.KbPopup.Opening += RefreshKBsIfChanged;
        window.OnShortcuts = () => { ErrorLog.Action("Shortcuts"); ShowShortcuts(); };
        hotKeys = new HotKeys();
        RegisterHotKeys();
        TaskbarIcons.Apply(window.Panel);
        window.Panel.Show();
        LoadLanguages();
        RefreshKeyButtons();
        // A first run offers the trial; otherwise a readiness problem is shown, except the one
        // with code M01.
        if (ProAccount.NeedsTrial) OfferTrial();
        else if (assistant.Readiness is { } missing && missing.Code != "M01") window.ShowProblem(missing, true);
        WarnAboutTakenShortcuts();
        CheckForUpdates();
        // Links queued before the window existed are copied, cleared and opened through the
        // dispatcher after the window is shown.
        if (pendingURLs.Count > 0)
        {
            var urls = pendingURLs.ToArray();
            pendingURLs.Clear();
            window.Panel.Dispatcher.BeginInvoke(() => Open(urls));
        }
        updateTimer = Every(3600, () => CheckForUpdates());   // re-check during long runs
    }

    /// <summary>On launch, ask the account whether they're on Pro and put that state on screen —
    /// the plan shown last time is wrong the moment it has changed.</summary>
    private async Task RefreshAccountAtLaunch()
    {
        try { if (await ProAccount.Refresh() != null) RefreshAccountUI(); }
        catch { RefreshAccountUI(); }    // offline: still turn Pro off if the cached flag says so
        CheckProUsage();                // Belritra Pro selected: warn early, once
    }

    private ContextMenu BuildMenu()
    {
        var menu = new ContextMenu();
        MenuItem Item(string title, Action action)
        {
            var item = new MenuItem { Header = title };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
            return item;
        }
        Item("Help Center", OpenHelp);
        Item("Report a problem…", ReportProblem);
        Item("Send logs to developer…", SendLogs);
        // Hidden until Announce finds a newer release, which also writes the version into its
        // header.
        updateItem = Item("New version — Download…", OpenUpdate);
        updateItem.Visibility = System.Windows.Visibility.Collapsed;
        menu.Items.Add(new Separator());
        Item("About Belritra", () => Alert.Show("Belritra " + Updates.Current + " for Windows",
            "Live transcript and answers for calls.\nbelritra.example"));
        Item("Quit Belritra", Quit);
        return menu;
    }

    private bool quitting;

    /// <summary>
    /// The flag stops a second Quit; a running call is stopped first, then hotkeys, the route
    /// watcher and the log are closed before shutdown.
    /// </summary>
    private void Quit()
    {
        if (quitting) return;
        quitting = true;
        ErrorLog.Action("Quit");
        if (Running) Stop();
        hotKeys?.Dispose();
        routeWatcher.Stop();
        ErrorLog.Flush();
        System.Windows.Application.Current.Shutdown();
    }

    private void Toggle()
    {
        if (Running) Stop();
        else Start();
    }

    /// <summary>belritra:// URLs: start, stop, ask / answer / fast, show, settings,
    /// shortcuts, screen, signin, auth?token=… (sign-in link from the web Account page),
    /// keys?for=ai|voice2text (open the key manager), notes (write this call's notes).</summary>
    public void Open(IEnumerable<string> urls)
    {
        // Before Launch has made the window, links are only queued.
        if (window == null)
        {
            pendingURLs.AddRange(urls);
            return;
        }
        foreach (string raw in urls)
        {
            // Anything not absolute or not of the app's own scheme is skipped; the host picks the
            // action, compared in lower case.
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var url) || url.Scheme != "belritra") continue;
            ErrorLog.Action($"belritra://{url.Host}");
            switch (url.Host.ToLowerInvariant())
            {
                case "start": if (!Running) Start(); break;
                case "stop": if (Running) Stop(); break;
                case "answer": case "ask": AnswerNow(fast: false); break;
                case "fast": AnswerNow(fast: true); break;
                case "settings": window.ShowSettings(); break;
                case "shortcuts": ShowShortcuts(); break;
                case "screen": AnswerScreen(); break;
                case "signin": SignIn(); break;
                case "show":
                    window.Panel.Show();
                    window.SetCollapsed(false);
                    break;
                case "copynotes":
                    // The clipboard can throw when another program holds it, so a failure only
                    // changes the status line.
                    try { System.Windows.Clipboard.SetText(lastNotes); window.SetStatus("Notes copied"); }
                    catch { window.SetStatus("Couldn’t copy the notes — try again"); }
                    break;
                case "opennotes":
                    if (lastNotesPath is not { } notesPath) break;
                    Shell.Open(notesPath);
                    break;
                case "auth":
                {
                    // Only a "token" query value starting with "rt_" is accepted, and the account
                    // changes only when the user confirms.
                    string? token = System.Web.HttpUtility.ParseQueryString(url.Query).Get("token");
                    if (token == null || !token.StartsWith("rt_", StringComparison.Ordinal)) break;
                    // Any page can open this link, so the account changes only on the user's yes.
                    if (new Alert("Sign in to Belritra with this link?",
                            "Only if you just signed in on the Belritra account page. Calls saved to the account go to the one this link signs in to.")
                        .Button("Sign in").Button("Cancel").Run() != 0) break;
                    SignedIn(token);
                    break;
                }
                case "keys":
                    if (System.Web.HttpUtility.ParseQueryString(url.Query).Get("for") == "ai") ManageAIKeys();
                    else ManageDeepgramKeys();
                    break;
                case "notes":
                    // Notes on request only between calls; force skips the notes setting but not
                    // WriteNotes' three-line minimum.
                    if (!Running) WriteNotes(force: true);
                    break;
            }
        }
    }

    /// <summary>
    /// Without a key for the selected voice provider no call starts: the trial is offered when due,
    /// otherwise the key manager opens.
    /// </summary>
    private void Start()
    {
        var voice = VoiceProviders.Selected;
        // No key: offer the Pro trial when it is due, else open the key manager.
        var deepgramKeys = KeyStore.Load(VoiceProviders.KeyID(voice));
        if (deepgramKeys.Count == 0)
        {
            if (ProAccount.NeedsTrial)
            {
                // trialOpened is set before OfferTrial, so that method does not open the page too
                // and it opens once, here.
                Defaults.Set("trialOpened", true);
                OfferTrial();
                window.SetStatus("Start needs Belritra Pro — opening the free trial");
                ErrorLog.Action("Start → Pro trial page");
                Shell.Open("https://belritra.example/account/?connect=app&plan=pro");
                return;
            }
            window.SetStatus("Add a Voice2text key in Settings");
            ManageDeepgramKeys();
            return;
        }
        string dgLanguage = SpeechLanguage.Selected;
        SpeechLanguage.AutoNoticePending = false;
        SpeakerNames.CallStarted();
        recentShots = [];
        // The running state, timers and meters show at once; connecting happens afterwards in
        // StartCall.
        Running = true;
        window.SetRunning(true);
        window.Render(transcript.Lines, transcript.Partial);
        // With word hints on, show the full window.
        if (HintLanguage.IsOn) window.SetCollapsed(false);
        DateTime started = DateTime.UtcNow;
        callTimer?.Stop();
        // Uses its own start time, so the clock counts from the button press, while callStartedAt
        // is set only after the audio opens.
        callTimer = Every(1, () => window.SetElapsed((int)(DateTime.UtcNow - started).TotalSeconds));
        meterTimer?.Stop();
        meterTimer = Every(0.125, ShowLevels);
        stats.Begin();
        statsTimer?.Stop();
        // Every 300 s: a stats sample and a usage check with a fresh account refresh.
        statsTimer = Every(300, () => { stats.Record(transcript.Lines.Count); CheckProUsage(refresh: true); });
        window.AnswerExpanded = false;
        window.SetStatus("Connecting to Deepgram…");
        usageWarned = false;
        hintsProblemShown = false;
        hintsStopped = false;
        hintWordsSent.Clear();
        CheckProUsage(refresh: true);
        transcript.Begin();
        window.Render([], new Dictionary<string, string>());
        string callID = Guid.NewGuid().ToString().ToUpperInvariant();
        currentCallID = callID;
        // Not awaited; StartCall compares this id after each await to notice a Stop or a new
        // Start.
        _ = StartCall(callID, voice, deepgramKeys, dgLanguage);
    }

    /// <summary>Everything that happens after the words, the level meters, the timer and the
    /// knowledge file are shown — connecting the two server channels and opening the audio
    /// devices is not instant.</summary>
    private async Task StartCall(string callID, VoiceProvider voice, List<APIKey> deepgramKeys, string dgLanguage)
    {
        bool withMic = mode == CaptureMode.Both;
        var problems = new List<Problem>();
        var (terms, fixes) = Vocabulary.Parse(Vocabulary.Text(Path.GetFileName(activeKB)));
        transcript.Fixes = fixes;   // corrections apply at once; exact words wait for a Start
        var fromFiles = knowledge.Vocabulary(KnowledgeBase.DisplayName(activeKB) + " " + assistant.Brief, 120);
        var seenTerms = new HashSet<string>();
        // Keep one complete limit overall, with the Settings words first, then file terms.
        var vocabulary = terms
            .Concat(fromFiles).Where(t => seenTerms.Add(t.ToLowerInvariant())).Take(Vocabulary.Limit).ToList();
        DeepgramChannel? you = null;
        DeepgramChannel them;
        try
        {
            if (withMic)
            {
                // A local with the field's name; the field is set only after the other channel
                // connected too.
                var youChannel = new DeepgramChannel("You", transcript, deepgramKeys, dgLanguage, vocabulary)
                {
                    ViaPro = voice == VoiceProvider.Belritra,
                    CallID = callID,
                    OnStatus = msg => MainThread.Post(() => window.SetStatus(msg)),
                    OnProblem = problem => MainThread.Post(() => { if (Running && currentCallID == callID) Show(problem); }),
                };
                speakersNow = SoundModes.UsingSpeakers;
                echoFilter.Reset();
                // On speakers the mic channel separates speakers, and its text passes through
                // FilterEcho before it is used.
                youChannel.Diarize = speakersNow;
                youChannel.SegmentFilter = (segments, final) => FilterEcho(segments, final);
                await youChannel.Start();
                you = youChannel;
            }
            them = new DeepgramChannel("Them", transcript, deepgramKeys, dgLanguage, vocabulary)
            {
                ViaPro = voice == VoiceProvider.Belritra,
                CallID = callID,
                OnStatus = msg => MainThread.Post(() => window.SetStatus(msg)),
                OnProblem = problem => MainThread.Post(() => { if (Running && currentCallID == callID) Show(problem); }),
            };
            await them.Start();
            // A Stop or new Start during connecting closes both new channels instead of keeping
            // them.
            if (!Running || currentCallID != callID)
            {
                ErrorLog.Record("call start cancelled · stopped while connecting");
                if (you != null) await you.Stop();
                await them.Stop();
                return;
            }
            youChannel = you;
            themChannel = them;
            // A language chosen while connecting is applied now, and reverted to the start
            // language if refused.
            if (SpeechLanguage.Selected != dgLanguage) SwitchCallLanguage(dgLanguage);
        }
        catch (Exception error)
        {
            // A failed connection closes the mic channel. Unless the call was already stopped or
            // replaced, the problem is shown and the running state is undone as Stop would,
            // without touching audio devices.
            if (you != null) await you.Stop();
            if (!Running || currentCallID != callID) return;
            Show(error is StreamFailure failure ? failure.Problem : new Problem(error.Message));
            Running = false;
            callTimer?.Stop(); callTimer = null;
            meterTimer?.Stop(); meterTimer = null;
            statsTimer?.Stop(); statsTimer = null;
            stats.End(0);
            window.SetRunning(false);
            window.Render(transcript.Lines, transcript.Partial);
            return;
        }
        system.SourceApp = Defaults.GetString("sourceApp");
        system.OnLevel = v => levels.AddThem(v);
        themHeardAt = DateTime.UtcNow;
        themEverHeard = false;
        silenceHintShown = false;
        if (you != null)
        {
            mic.OnLevel = v => levels.AddYou(v);
            mic.OnConfigurationChange = () => routeWatcher.Schedule();
            // Mic errors do not end the call: blocked access and other failures become problems
            // with codes A01 and A02.
            try { mic.Start(you, Defaults.GetString("micUID")); }
            catch (UnauthorizedAccessException)
            { problems.Add(new Problem("Microphone is blocked — allow desktop apps to use it in Settings → Privacy & security → Microphone", Problem.ActionKind.MicPrivacy, "A01")); }
            catch (Exception error)
            { ErrorLog.Record("mic start: " + error.Message); problems.Add(new Problem("Your microphone didn’t start — pick another in Settings", Problem.ActionKind.Settings, "A02")); }
        }
        system.OnFormatChange = () => routeWatcher.Schedule();
        bool systemStarted = false;
        // The local copy stops exactly the capture that was started, even if Stop has already
        // replaced the field.
        var capture = system;
        try { await capture.Start(them); systemStarted = true; }
        catch (Exception error) { problems.Add(SystemAudioProblem(error)); }
        if (!Running || currentCallID != callID)
        {
            ErrorLog.Record("call start cancelled · stopped while opening audio");
            await capture.Stop();
            return;
        }
        // An empty route marks a side that did not start, which AudioRouteChanged then leaves
        // alone.
        micRoute = mic.IsRunning ? CurrentMicRoute() : "";
        outputRoute = systemStarted ? AudioDevices.CurrentOutput().Id ?? "" : "";
        routeWatcher.OnChange = AudioRouteChanged;
        routeWatcher.OnWake = () => MainThread.Post(() =>
        {
            if (!Running) return;
            ErrorLog.Record("woke from sleep · restarting audio");
            wokeFromSleep = true;
            // Silence is counted from the wake, not over the time the machine slept.
            themHeardAt = DateTime.UtcNow;   // don't report silence for the gap the machine slept through
            AudioRouteChanged();
        });
        routeWatcher.Start();
        // SaveCallToAccount's 15-second minimum, line offsets and Stop's minutes all count from
        // here.
        callStartedAt = DateTime.UtcNow;
        string app = system.SourceApp is { } exe
            ? audioApps.FirstOrDefault(a => a.Exe == exe)?.Name ?? exe
            : "All audio";
        ErrorLog.Record($"call start · {dgLanguage} · {CaptureModes.Raw(mode)} · mic: "
            + (mic.IsRunning ? mic.DeviceKind + " (" + mic.FormatInfo + ")" : "off") + " · their audio: "
            + (systemStarted ? $"{app} via {AudioDevices.CurrentOutput().Kind} ({system.FormatInfo})" : "off")
            + $" · sound: {(speakersNow ? "speakers" : "headphones")} ({SoundModes.Raw(SoundModes.Selected).ToLowerInvariant()})");
        if (systemStarted) silenceTimer = Every(5, CheckThemSilence);
        string termInfo = vocabulary.Count == 0 ? "" : $" · {vocabulary.Count} terms";
        string via = voice == VoiceProvider.Belritra ? "Belritra Pro"
            : "Deepgram" + (them.SwitchNote.Length == 0 ? " · key “" + them.ActiveKeyLabel + "”" : " · " + them.SwitchNote);
        if (!withMic) via += " · them only";
        else if (speakersNow) via += " · speakers: echo filter on";
        via += system.SourceApp is { } srcExe
            ? " · " + (audioApps.FirstOrDefault(a => a.Exe == srcExe)?.Name ?? srcExe) : "";
        // The first problem goes to the answer pane and all of them to the status line; the call
        // keeps running.
        if (problems.Count > 0)
        {
            Show(problems[0]);
            window.SetStatus("● Listening — " + string.Join(" · ", problems.Select(p => p.Message)));
        }
        else
        {
            // A problem still shown from before is replaced by the listening line, except one with
            // code P13, which CheckProUsage uses for its usage warning.
            if (window.ProblemCode is { } importantProblem && importantProblem != "P13") window.ShowAnswer("● Listening · " + via);
            window.SetStatus("● Listening · " + via + termInfo);
        }
    }

    private DateTime lastRender = DateTime.MinValue;

    /// <summary>Coalesce token renders to about four per second. Streaming text should never cause
    /// a full window relayout for every five-character fragment.</summary>
    private bool renderPending;

    /// <summary>
    /// Only one render waits at a time: wait = max(0, 0.25 − time since last render), so a change
    /// 0.1 s after a render draws 0.15 s later, at most about four times a second.
    /// </summary>
    private void ScheduleRender()
    {
        if (renderPending) return;
        renderPending = true;
        double wait = Math.Max(0, 0.25 - (DateTime.UtcNow - lastRender).TotalSeconds);
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(wait) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            renderPending = false;
            lastRender = DateTime.UtcNow;
            window.Render(transcript.Lines, transcript.Partial);
        };
        timer.Start();
    }

    /// <summary>Once per session, when most of this month's Belritra Pro hours are used —
    /// before the cap stops answers mid-call.</summary>
    private void CheckProUsage(bool refresh = false)
    {
        if (!ProAccount.IsPro || (VoiceProviders.Selected != VoiceProvider.Belritra
            && assistant.Provider != AIProvider.Belritra) || usageWarned) return;
        _ = Task.Run(async () =>
        {
            if (refresh)
            {
                try { if (await ProAccount.Refresh() == null) return; }
                catch { return; }
                MainThread.Post(RefreshAccountUI);
            }
            MainThread.Post(() =>
            {
                double? share = ProAccount.UsedShare;
                // Warns from WarnAt up to, but not including, full use; no share means no warning.
                if (share is not { } used || used < ProAccount.WarnAt || used >= 1) return;
                // Not right after an answer started during a call.
                if (Running && (DateTime.UtcNow - assistant.LastStarted).TotalSeconds < 30) return;
                usageWarned = true;
                ErrorLog.Record($"pro usage · {(int)(used * 100)}% of this month's hours");
                Show(new Problem($"Belritra Pro: {ProAccount.Usage} used ({(int)(used * 100)}%) — upgrade your plan so transcription and answers don’t stop mid-call",
                    Problem.ActionKind.Upgrade, "P13"));
            });
        });
    }

    /// <summary>
    /// Records the code for the report links, logs it, and shows the message both in the status
    /// line and in the answer pane.
    /// </summary>
    private void Show(Problem problem)
    {
        lastProblemCode = problem.Code;
        ErrorLog.Record("shown " + (problem.Code.Length == 0 ? "-" : problem.Code) + ": " + problem.Message);
        window.SetStatus(problem.Message);
        window.ShowProblem(problem, false);
    }

    private void Stop()
    {
        // Logs the call stats first: You's share of words, rounded half away from zero, so 1 of 8
        // words gives 12.5 → 13%.
        int minutes = (int)(DateTime.UtcNow - callStartedAt).TotalMinutes;
        int youLines = transcript.Lines.Count(l => l.Speaker == "You");
        int themLines = transcript.Lines.Count - youLines;
        // Both channels keep the median delay of the words.
        var delays = new[] { ("Them", themChannel as DeepgramChannel), ("You", youChannel as DeepgramChannel) }
            .Where(c => c.Item2?.MedianDelayMs != null).Select(c => $"{c.Item1} {c.Item2!.MedianDelayMs} ms").ToList();
        string? regionNow = (themChannel as DeepgramChannel)?.Route;
        if (regionNow != null && delays.Count > 0) ErrorLog.Record("text delay (median) · " + string.Join(" · ", delays) + " · " + regionNow);
        int youWords = transcript.Lines.Where(l => l.Speaker == "You").Sum(l => l.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
        int themWords = transcript.Lines.Where(l => l.Speaker == "Them").Sum(l => l.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
        string talk = youWords + themWords > 0 ? $" · talk You {(int)Math.Round(youWords / (double)(youWords + themWords) * 100, MidpointRounding.AwayFromZero)}%" : "";
        ErrorLog.Record($"call stop · {minutes} min · You {youLines} lines · Them {themLines} lines{talk}" +
            (echoFilter.Dropped > 0 ? $" · echo dropped {echoFilter.Dropped}" : "") +
            (themEverHeard ? "" : " · no sound from the other side"));
        window.YouMeter.Value = 0;
        window.ThemMeter.Value = 0;
        // The on-screen state resets at once; the fields get fresh capture objects, so a new Start
        // can begin while the old ones close.
        Running = false;
        callTimer?.Stop(); callTimer = null;
        meterTimer?.Stop(); meterTimer = null;
        statsTimer?.Stop(); statsTimer = null;
        stats.End(transcript.Lines.Count);
        window.SetRunning(false);
        window.Render(transcript.Lines, transcript.Partial);
        window.SetStatus("Saving…");
        routeWatcher.Stop();
        silenceTimer?.Stop(); silenceTimer = null;
        mic.Stop();
        mic = new MicCapture();
        var you = youChannel; var them = themChannel;
        youChannel = null; themChannel = null;
        var capture = system;
        system = new SystemAudioCapture();
        // Audio, then the channels close in the background; saving and notes run only after that,
        // once the transcript has its final lines.
        _ = Task.Run(async () =>
        {
            await capture.Stop();
            if (you != null) await you.Stop();
            if (them != null) await them.Stop();
            MainThread.Post(() =>
            {
                window.SetStatus(Transcript.SaveTranscripts ? "Transcript saved to Documents\\Belritra" : "Stopped");
                SaveCallToAccount();
                WriteNotes();
            });
        });
    }

    /// <summary>
    /// Splits at "\n## " and shows the first section without its heading line and bold markers: "##
    /// Summary\nShort recap\n## Actions…" gives "Short recap"; an empty result shows the whole
    /// text.
    /// </summary>
    private void ShowNotesSummary(string text, string? path, string note)
    {
        lastNotes = text;
        lastNotesPath = path;
        var parts = text.Split("\n## ");
        string heading = parts[0].StartsWith("## ") ? parts[0][3..] : parts[0];
        string body = string.Join("\n", heading.Split('\n').Skip(1)).Trim().Replace("**", "");
        if (body.Length == 0) body = text.Trim();
        var links = new List<(string, string)> { ("Copy notes", "belritra://copynotes") };
        if (path != null) links.Add(("Open notes", "belritra://opennotes"));
        if (ProAccount.IsPro && lastCallSaved) links.Add(("Open in Call history", "https://belritra.example/account/#history"));
        window.AnswerTitle = "Summary";
        window.ShowNotes(body, links, note);
    }

    private void WriteNotes(bool force = false)
    {
        // Returns when notes are off and not forced, or when the call has fewer than three lines,
        // forced or not.
        if (!force && !Transcript.ShowNotes || transcript.Lines.Count < 3) return;
        if (assistant.ReadinessProblem != null) { window.SetStatus("Add an AI key to get a summary and notes after the call"); return; }
        window.AnswerTitle = "Summary & notes";
        window.AnswerExpanded = true;
        window.SetStatus("Writing the summary and notes…");
        // The callback gets the saved file path, or null; after a first account save, the save
        // notice stays instead of the notes line.
        assistant.Notes(transcript, true, (path) => {
            window.SetStatus(path == null
                ? "Couldn’t save notes to Documents\\Belritra — check disk space"
                : (savedNoticeOnScreen && !Running ? SavedCallNotice : "Notes saved to Documents\\Belritra"));
        });
    }

    private void ManageDeepgramKeys()
    {
        ManageKeys(VoiceProviders.KeyID(VoiceProvider.Deepgram), "Voice2text · " + VoiceProviders.Name(VoiceProvider.Deepgram),
            "Create a free Deepgram key at console.deepgram.com → API Keys.", KeyStore.TestDeepgram);
        LoadLanguages();
    }

    /// <summary>
    /// The account provider needs no keys. Otherwise each key is tested: usage for
    /// AIProvider.OpenRouter, the number of models for the others.
    /// </summary>
    private void ManageAIKeys()
    {
        var provider = assistant.Provider;
        ErrorLog.Action("AI keys · " + AIProviders.KeyID(provider));
        if (provider == AIProvider.Belritra)
        {
            window.ShowAnswer("Belritra Pro needs no keys — it uses your account (Settings → Account).");
            return;
        }
        ManageKeys(AIProviders.KeyID(provider), AIProviders.ShortName(provider), AIProviders.KeyHelp(provider),
            async key =>
            {
                if (provider == AIProvider.OpenRouter) return await CloudLLM.OpenRouterUsage(key);
                try { return "OK · " + (await CloudLLM.ListModels(provider, key)).Count + " models"; }
                catch (Exception error)
                { return error is CloudLLM.HTTPError http ? http.Description : NetError.From(error) is not null ? "no internet connection" : error.Message; }
            });
        LoadModels();
    }

    /// <summary>
    /// Key counts are null for the account provider, and its settings rows are marked only when the
    /// account is Pro.
    /// </summary>
    private void RefreshKeyButtons()
    {
        var v = VoiceProviders.Selected;
        var a = assistant.Provider;
        window.SetKeyCounts(v == VoiceProvider.Belritra ? null : KeyStore.Load(VoiceProviders.KeyID(v)).Count,
                            a == AIProvider.Belritra ? null : KeyStore.Load(AIProviders.KeyID(a)).Count);
        window.SetSettingsRow("Voice2text", ProAccount.IsPro && v == VoiceProvider.Belritra);
        window.SetSettingsRow("AI for answers", ProAccount.IsPro && a == AIProvider.Belritra);
    }

    /// <summary>Refresh the key buttons however the key manager is left.</summary>
    private void ManageKeys(string provider, string name, string help, Func<string, Task<string>> test)
    {
        try { ManageKeysLoop(provider, name, help, test); }
        finally { RefreshKeyButtons(); }
    }

    /// <summary>
    /// Keys are reloaded on every pass so the list reflects adds and removals; Add is disabled at
    /// the maximum, Test and Remove when there are no keys.
    /// </summary>
    private void ManageKeysLoop(string provider, string name, string help, Func<string, Task<string>> test)
    {
        while (true)
        {
            var keys = KeyStore.Load(provider);
            var listing = new Alert(name + " API keys (" + keys.Count + "/" + KeyStore.MaxKeys + ")",
                (keys.Count == 0 ? "No keys yet. " + help
                    : string.Join("\n", keys.Select((k, i) => $"{i + 1}. {k.Label}   {k.Masked}"))) +
                "\n\nKeys are stored encrypted on this PC for your Windows account (%APPDATA%\\Belritra\\keys.enc). If a key fails or runs out of credits, the next one is used." +
                (!ProAccount.IsPro && keys.Count >= KeyStore.MaxKeys ? "\n\nBelritra Pro allows up to 20 keys per service." : ""))
                .Button("Done").Button("Add key…").Button("Test keys").Button("Remove…");
            if (keys.Count >= KeyStore.MaxKeys) listing.Disable(1);
            if (keys.Count == 0) { listing.Disable(2); listing.Disable(3); }
            switch (listing.Run())
            {
                case 1: AddKey(keys, provider, name, help); continue;
                case 2: TestKeys(keys, test); continue;
                case 3: RemoveKey(keys, provider); continue;
                default: return;
            }
        }
    }

    /// <summary>
    /// Spaces are removed from the key; for the "deepgram" provider the hint checks for 40 hex
    /// characters. An empty or already stored key is not saved, and an empty name becomes "Key n".
    /// </summary>
    private void AddKey(List<APIKey> keys, string provider, string name, string help)
    {
        var label = new System.Windows.Controls.TextBox
        {
            Text = keys.Count == 0 ? "Main" : "Key " + (keys.Count + 1),
            Width = 440,
            Margin = new System.Windows.Thickness(0, 0, 0, 6),
            ToolTip = "Name, e.g. Main or Backup",
        };
        var field = new System.Windows.Controls.TextBox
        {
            Width = 440,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Consolas"),
            ToolTip = "API key",
        };
        var info = new System.Windows.Controls.TextBlock { FontSize = 11, Foreground = System.Windows.Media.Brushes.Gray,
            VerticalAlignment = System.Windows.VerticalAlignment.Center };
        void Refresh()
        {
            string value = field.Text.Trim().Replace(" ", "");
            bool looksLikeDeepgram = value.Length > 0 && value.All(Uri.IsHexDigit);
            info.Text = value.Length == 0 ? "" : provider == "deepgram"
                ? value.Length + " characters" + (value.Length == 40 && looksLikeDeepgram ? " ✓ looks like a Deepgram key" : " — Deepgram keys are 40 characters")
                : value.Length + " characters — use Test keys to check it";
        }
        var paste = new System.Windows.Controls.Button { Content = "Paste from clipboard", Padding = new System.Windows.Thickness(8, 2, 8, 2) };
        paste.Click += (_, _) =>
        {
            try { if (System.Windows.Clipboard.ContainsText()) field.Text = System.Windows.Clipboard.GetText().Trim().Replace(" ", ""); } catch { }
            Refresh();
        };
        field.TextChanged += (_, _) => Refresh();
        var strip = new System.Windows.Controls.DockPanel { Margin = new System.Windows.Thickness(0, 6, 0, 0) };
        System.Windows.Controls.DockPanel.SetDock(paste, System.Windows.Controls.Dock.Right);
        strip.Children.Add(paste);
        strip.Children.Add(info);
        var panel = new System.Windows.Controls.StackPanel();
        panel.Children.Add(label);
        panel.Children.Add(field);
        panel.Children.Add(strip);
        var alert = new Alert("Add " + name + " key", help);
        alert.Accessory = panel;
        alert.Button("Add").Button("Cancel");
        field.Loaded += (_, _) => field.Focus();
        if (alert.Run() != 0) return;
        string key = field.Text.Trim().Replace(" ", "");
        if (key.Length == 0) return;
        if (keys.Any(k => k.Key == key)) { Alert.Show("This key is already added", ""); return; }
        string title = label.Text.Trim();
        KeyStore.Save([.. keys, new APIKey(title.Length == 0 ? "Key " + (keys.Count + 1) : title, key)], provider);
    }

    /// <summary>
    /// The combo rows follow the key list's order, so its index removes the chosen key before the
    /// rest are saved.
    /// </summary>
    private void RemoveKey(List<APIKey> keys, string provider)
    {
        var combo = new ComboBox { Width = 300 };
        foreach (var k in keys) combo.Items.Add(k.Label + "  " + k.Masked);
        combo.SelectedIndex = 0;
        var alert = new Alert("Remove a key", "");
        alert.Accessory = combo;
        alert.Button("Remove").Button("Cancel");
        if (alert.Run() != 0 || combo.SelectedIndex < 0) return;
        var rest = keys.ToList();
        rest.RemoveAt(combo.SelectedIndex);
        KeyStore.Save(rest, provider);
    }

    /// <summary>
    /// Each key is tested on the thread pool while a modal window waits; the window closes when all
    /// finish or after 12 s, and tests not finished or failed show "…".
    /// </summary>
    private void TestKeys(List<APIKey> keys, Func<string, Task<string>> test)
    {
        var tasks = keys.Select(k => Task.Run(() => test(k.Key))).ToArray();
        // Wait modally so the window closes by itself when the checks finish rather than staying
        // until someone dismisses it.
        var waiting = new System.Windows.Window
        {
            Title = "Belritra",
            Width = 300,
            Height = 110,
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen,
            Topmost = true,
            ResizeMode = System.Windows.ResizeMode.NoResize,
            ShowInTaskbar = false,
            Content = new System.Windows.Controls.TextBlock
            {
                Text = "Checking the keys…",
                Margin = new System.Windows.Thickness(20),
            },
        };
        waiting.SourceInitialized += (_, _) => HiddenFromCapture.Hide(waiting);
        // Close when all checks finish, or after 12 s at the latest.
        Task.WhenAny(Task.WhenAll(tasks), Task.Delay(12000))
            .ContinueWith(_ => waiting.Dispatcher.BeginInvoke(waiting.Close));
        waiting.ShowDialog();
        var results = tasks.Select(task => task.IsCompletedSuccessfully ? task.Result : "…").ToList();
        Alert.Show("Key check", string.Join("\n", keys.Select((k, i) => $"{k.Label} {k.Masked}: {results[i]}")));
    }

    /// <summary>(Re)register the system-wide shortcuts and remember which ones another app refuses,
    /// for the shortcuts panel. Windows allows exactly one registrant of a hotkey.</summary>
    private void RegisterHotKeys()
    {
        hotKeys?.UnregisterAll();
        shortcutProblems.Clear();
        foreach (var action in ShortcutActions.All)
        {
            if (ShortcutActions.Current(action) is not { } shortcut) continue;
            if (hotKeys == null || hotKeys.Register(shortcut, () => Fire(action, shortcut.Display)) == null)
                shortcutProblems[action] = "Used by another app";
        }
        window.UpdateShortcuts(TakenShortcuts);
        shortcutsPanel?.Refresh(shortcutProblems);
    }

    /// <summary>
    /// The shortcuts that could not be registered, in action order.
    /// </summary>
    private List<string> TakenShortcuts => ShortcutActions.All
        .Where(a => shortcutProblems.ContainsKey(a))
        .Select(a => ShortcutActions.Current(a)?.Display ?? "").ToList();

    /// <summary>
    /// Each action logs the keys that fired it; the translate action only toggles hints.
    /// </summary>
    private void Fire(ShortcutAction action, string keys)
    {
        switch (action)
        {
            case ShortcutAction.Fast: ErrorLog.Action("Fast answer", keys); AnswerNow(fast: true); break;
            case ShortcutAction.AI: case ShortcutAction.AIAlt:
                ErrorLog.Action("AI answer", keys); AnswerNow(fast: false); break;
            case ShortcutAction.Screen: ErrorLog.Action("Screenshot answer", keys); AnswerScreen(); break;
            case ShortcutAction.Translate: window.ToggleHints(keys); break;
            case ShortcutAction.Camera: ErrorLog.Action("Under camera", keys); window.SnapUnderCamera(); break;
        }
    }

    /// <summary>
    /// With a ready assistant the warning goes to the answer pane; otherwise it goes to the status
    /// line, unless the language notice is due.
    /// </summary>
    private void WarnAboutTakenShortcuts()
    {
        var taken = TakenShortcuts;
        if (taken.Count == 0) return;
        ErrorLog.Record("shortcuts taken: " + string.Join(", ", ShortcutActions.All
            .Where(shortcutProblems.ContainsKey).Select(a => ShortcutActions.Current(a)?.Display + " (" + shortcutProblems[a] + ")")));
        string detail = (taken.Count == 1 ? taken[0] + " is" : string.Join(", ", taken) + " are")
            + " already used by another app, so Belritra may not get them. Choose other keys in Settings → Shortcuts.";
        if (assistant.Readiness == null) window.ShowProblem(new Problem(detail, Problem.ActionKind.Shortcuts, ""), true);
        else if (!LanguageNoticeDue) window.SetStatus("⚠ " + string.Join(", ", taken) + " already in use — Settings → Shortcuts");
    }

    /// <summary>
    /// Only one panel is open at a time. While it records a new shortcut all hotkeys are
    /// unregistered, and they are registered again afterwards.
    /// </summary>
    private void ShowShortcuts()
    {
        if (shortcutsPanel != null) { shortcutsPanel.Present(); return; }
        var panel = new ShortcutsPanel
        {
            OnRecording = on => { if (on) hotKeys?.UnregisterAll(); else RegisterHotKeys(); },
            OnChange = SetShortcut,
        };
        panel.OnClose = () => shortcutsPanel = null;
        shortcutsPanel = panel;
        panel.Refresh(shortcutProblems);
        panel.Present();
    }

    /// <summary>
    /// Applies the shortcut, registers all hotkeys again, beeps and logs when the new one is taken,
    /// then refreshes the account-dependent controls.
    /// </summary>
    private void SetShortcut(ShortcutAction action, Shortcut? shortcut)
    {
        // One keyboard shortcut, one action — choosing a taken one takes it over; otherwise the
        // pair come out equal and dispatch order decides which one fires.
        if (shortcut != null)
            foreach (var other in ShortcutActions.All)
                if (other != action && ShortcutActions.Current(other) == shortcut)
                    ShortcutActions.SetCurrent(other, null);
        ShortcutActions.SetCurrent(action, shortcut);
        ErrorLog.Action("Shortcut " + ShortcutActions.RawValue(action), shortcut?.Display ?? "off");
        RegisterHotKeys();
        if (shortcut != null && shortcutProblems.TryGetValue(action, out string? problem))
        {
            System.Media.SystemSounds.Beep.Play();
            ErrorLog.Record("shortcut " + shortcut.Display + ": " + problem);
        }
        RefreshAccountUI();
    }

    /// <summary>The call brief's list: built-ins, saved custom briefs, the switch to new ones.</summary>
    private void ReloadBriefs()
    {
        var popup = window.BriefPopup;
        popup.Clear();
        foreach (var t in BriefTemplates.All) popup.Add(BriefTemplates.Raw(t), BriefTemplates.Raw(t));
        foreach (var e in Briefs.Extras)
        {
            var item = popup.Add(e.Name, "extra:" + e.Name);
            if (!ProAccount.IsPro) Popup.LockForPro(item);
        }
        popup.AddSeparator();
        var newBrief = popup.Add(Briefs.NewItem);
        if (!ProAccount.IsPro) Popup.LockForPro(newBrief);
        if (Briefs.SelectedExtra is { } current)
            popup.Select(Enumerable.Range(0, popup.Count).FirstOrDefault(i =>
                popup.ItemAt(i) is { } item && Popup.TagOf(item) as string == "extra:" + current.Name));
        else
        {
            if (Briefs.SelectedID.StartsWith("extra:")) Briefs.SelectedID = BriefTemplates.Raw(BriefTemplate.Custom);
            // An id that FromRaw does not recognise selects the enum's default template.
            popup.Select(BriefTemplates.Raw(BriefTemplates.FromRaw(Briefs.SelectedID) ?? default));
        }
        UpdateBriefControls();
    }

    private void BriefChanged()
    {
        ErrorLog.Action("Brief changed");
        if (window.BriefPopup.SelectedTitle == Briefs.NewItem)
        {
            // Re-select the old entry and open the editor for a new one — deferred so
            // the combo box isn't modified from inside its own selection event handling.
            window.Panel.Dispatcher.BeginInvoke(() => { ReloadBriefs(); NewBrief(); });
            return;
        }
        // The tag is the brief id; without a tag the title is used, and without either the sales
        // template.
        Briefs.SelectedID = window.BriefPopup.SelectedTag as string ?? window.BriefPopup.SelectedTitle ?? BriefTemplates.Raw(BriefTemplate.Sales);
        UpdateBriefControls();
        // An empty Custom brief brings the Edit window up on its own.
        if (Briefs.SelectedID == BriefTemplates.Raw(BriefTemplate.Custom) && BriefTemplates.Text(BriefTemplate.Custom).Length == 0)
            window.Panel.Dispatcher.BeginInvoke(EditBrief);
    }

    /// <summary>
    /// Named briefs need Pro. A taken name gets " 2" added until free: "Sales" becomes "Sales 2",
    /// then "Sales 2 2".
    /// </summary>
    private void NewBrief()
    {
        if (!ProAccount.IsPro) return;   // named briefs are part of Pro
        var taken = BriefTemplates.All.Select(BriefTemplates.Raw).ToHashSet();
        taken.Add(Briefs.NewItem);
        var dialog = new TextDialog("Call brief", "New call brief",
            "Who you are, who's on the call and what you want from it — e.g. client name, company, goal. " +
            "Used for every answer (AI and KB). Stays on this PC.", "",
            placeholder: "e.g. Acme renewal or Senior Python interview", buttonLabel: "Save")
        { Validate = (name, text) => name.Length == 0 ? "Give the brief a name first." : text.Trim().Length == 0 ? "Write the brief first." : null };
        if (dialog.Run() != TextDialog.Outcome.Save) return;
        string name = dialog.Name;
        while (taken.Contains(name) || Briefs.Extras.Any(e => e.Name == name)) name += " 2";
        Briefs.Extras = Briefs.Extras.Append(new Briefs.Extra(name, dialog.Text)).ToList();
        Briefs.SelectedID = "extra:" + name;
        ReloadBriefs();
        window.SetStatus("Brief “" + name + "” saved");
    }

    /// <summary>Built-ins can be read, but not changed until the brief is copied into Custom.</summary>
    private void ViewBrief()
    {
        var dialog = new TextDialog("Call brief · built-in", Briefs.SelectedID,
            "Used for every answer. It can't be changed — copy it to Custom to write your own version.",
            Briefs.CurrentText, buttonLabel: "Save", extraLabel: "Copy to Custom →", readOnly: true);
        if (dialog.Run() != TextDialog.Outcome.Extra) return;
        Defaults.Set("briefCustom", Briefs.CurrentText);
        Briefs.SelectedID = BriefTemplates.Raw(BriefTemplate.Custom);
        ReloadBriefs();
        EditBrief();
    }

    /// <summary>
    /// For a custom brief, saving empty text deletes it and selects Custom; otherwise its text is
    /// replaced. For Custom the text is saved under "briefCustom"; other built-ins open read-only.
    /// </summary>
    private void EditBrief()
    {
        if (!Briefs.IsEditable) { ViewBrief(); return; }
        if (Briefs.SelectedExtra is { } extra)
        {
            string? text = EditText("Call brief", extra.Name,
                "Who you are, who's on the call and what you want from it. Save it empty to delete this brief.", extra.Text);
            if (text == null) return;
            var extras = Briefs.Extras;
            if (text.Trim().Length == 0)
            {
                extras.RemoveAll(e => e.Name == extra.Name);
                Briefs.Extras = extras;
                Briefs.SelectedID = BriefTemplates.Raw(BriefTemplate.Custom);
                ReloadBriefs();
                window.SetStatus("Brief “" + extra.Name + "” deleted");
                return;
            }
            int i = extras.FindIndex(e => e.Name == extra.Name);
            if (i >= 0)
            {
                extras[i] = extra with { Text = text };
                Briefs.Extras = extras;
                window.SetStatus("Brief “" + extra.Name + "” saved");
            }
            return;
        }
        if (Briefs.SelectedID != BriefTemplates.Raw(BriefTemplate.Custom)) return;
        string? custom = EditText("Call brief", "Custom",
            "Who you are, who's on the call and what you want from it — e.g. client name, company, goal. " +
            "Used for every answer (AI and KB). Stays on this PC.", BriefTemplates.Text(BriefTemplate.Custom));
        if (custom == null) return;
        Defaults.Set("briefCustom", custom);
        window.SetStatus("Custom brief saved");
    }

    /// <summary>Names are a Pro feature. The name shows on the speaker's label, in the notes and
    /// in Call history.</summary>
    private void RenameSpeaker(string speaker)
    {
        if (!ProAccount.IsPro) { window.SetStatus("Speaker names are part of Belritra Pro"); return; }
        var field = new System.Windows.Controls.TextBox { Text = SpeakerNames.Custom(speaker), Width = 300, ToolTip = speaker };
        var alert = new Alert(speaker == "You" ? "Your name" : "Name of the other side",
            speaker == "You"
                ? "Shown instead of “You” in the transcript, notes and Call history. Leave empty for “You”."
                : "Shown instead of “Them” for this call — in the transcript, notes and Call history, e.g. John (Acme). Leave empty for “Them”.");
        alert.Accessory = field;
        alert.Button("Save").Button("Cancel");
        if (alert.Run() != 0) return;
        SpeakerNames.Set(speaker, field.Text);
        window.Render(transcript.Lines, transcript.Partial);
    }

    /// <summary>
    /// Saved for the active project's folder. Corrections reach the transcript at once, while new
    /// words are read by StartCall and apply from the next Start.
    /// </summary>
    private void EditVocabulary()
    {
        string folder = Path.GetFileName(activeKB);
        var dialog = new TextDialog("Vocabulary", KnowledgeBase.DisplayName(activeKB),
            "One word or phrase per line — names, products, jargon (e.g. MEDDICC, Euribor, Kubernetes). "
            + "To fix a word that keeps coming out wrong, write: real timer -> Belritra",
            Vocabulary.Text(folder), "Free: up to 20 words per call, your words first, then words found in your files. Pro: up to 60.")
        { LiveStatus = text =>
            {
                var (terms, fixes) = Vocabulary.Parse(text);
                return $"{terms.Count} words · {fixes.Count} corrections" + (terms.Count > Vocabulary.Limit ? $" · only the first {Vocabulary.Limit} are used" : "");
            } };
        if (dialog.Run() != TextDialog.Outcome.Save) return;
        Vocabulary.Save(dialog.Text, folder);
        var (terms, fixes) = Vocabulary.Parse(dialog.Text);
        transcript.Fixes = fixes;
        string more = terms.Count > Vocabulary.Limit
            ? $" · Free uses the first {Vocabulary.Limit} — Upgrade to Pro for 60" : "";
        window.SetStatus(Running ? "Vocabulary saved · corrections apply now, new words from the next Start" + more
            : $"Vocabulary saved · {terms.Count} words, {fixes.Count} corrections" + more);
    }

    /// <summary>Used by the brief and project dialogs. Null when cancelled.</summary>
    private static string? EditText(string kicker, string title, string info, string value, string? hint = null)
    {
        var dialog = new TextDialog(kicker, title, info, value, hint, buttonLabel: "Save");
        return dialog.Run() != TextDialog.Outcome.Save ? null : dialog.Text;
    }
}
