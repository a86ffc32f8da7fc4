/*
 * Builds the always-on-top panel in code and exposes its controls and On… callbacks for a
 * controller to wire up; the window keeps little state beyond what it shows. The constructor lays
 * out the top rows, the transcript and the answer area. BuildSettings then creates the
 * SettingsWindow and hooks each settings control either straight to a stored preference or to a
 * callback. The controller pushes state in through Render, the Show… and Set… methods and the lock
 * properties. Every Show… method first calls Replace, so the answer area holds one thing at a time
 * and ProblemCode tracks only a problem that is still on screen.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Interop;
using System.Windows.Media;

namespace Belritra;

/// <summary>The panel: a small always-on-top window with the call's controls on top, the live
/// transcript under them and the answer area at the bottom. Its settings live in a SettingsWindow
/// placed beside it. The controller fills the lists and reacts to the On… actions.</summary>
sealed class MiniWindow
{
    public readonly Window Panel;
    public readonly SettingsWindow Settings;

    /// <summary>
    /// The settings' drop-downs. The controller fills and watches them, except VoicePopup, which
    /// the constructor fills from VoiceProviders and which raises OnVoiceChanged.
    /// </summary>
    public readonly Popup VoicePopup = new(), AiPopup = new(), ModelPopup = new(200), LanguagePopup = new(), ModePopup = new(),
        MicPopup = new(200), SourcePopup = new(200), SoundPopup = new(), RegionPopup = new(), KbPopup = new(200), BriefPopup = new(200);
    public readonly Button MenuButton = Icon("\uE700", "Menu"), AccountButton = new(), BriefButton = new(),
        ReviewFilesButton = new() { Content = "Review files…" }, DeleteProjectButton = Icon(Glyph.Delete, "Delete the project");
    /// <summary>
    /// TalkRatioBox starts from the saved talkRatio preference; Render reads it on every call to
    /// decide whether the ratio line shows.
    /// </summary>
    public readonly CheckBox HistoryBox = new(), TalkRatioBox = new() { IsChecked = Defaults.GetBool("talkRatio") };
    public readonly ProgressBar YouMeter = Meter(), ThemMeter = Meter();

    public Action? OnToggle, OnAnswerGeneral, OnAnswerFast, OnScreen, OnTranslateLocked, OnFiles, OnReviewFiles, OnDeleteProject,
        OnKeys, OnAIKeys, OnRefreshModels, OnVocabulary, OnShortcuts, OnOpenFolder, OnQuit, OnShowSettings, OnBrief, OnAccount,
        OnVoiceChanged, OnTalkRatioChanged;
    /// <summary>Every link and problem button: belritra:// screens and web pages alike.</summary>
    public Action<string>? OnLink;
    /// <summary>A speaker's label was clicked: "You" or "Them".</summary>
    public Action<string>? OnRenameSpeaker;

    /// <summary>The code of the problem on screen; null once something else replaces it.</summary>
    public string? ProblemCode { get; private set; }

    readonly Button start = new() { Content = "Start", MinWidth = 64, FontWeight = FontWeights.SemiBold },
        fast = new() { Content = "Fast" }, ai = new() { Content = "AI" }, screen = new(), translate = new(),
        language = new() { MinWidth = 30 }, keys = new(), aiKeys = new(), collapse = Icon("\uE70E", "Fold the panel");
    readonly TextBlock elapsed = new() { Foreground = Brushes.Gray, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(6, 0, 6, 0) },
        status = new() { FontSize = 11, Foreground = Brushes.Gray, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(10, 2, 10, 4) },
        ratio = new() { FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(10, 0, 10, 2), Visibility = Visibility.Collapsed },
        answerTitle = new() { FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray },
        answer = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) },
        note = new() { FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap },
        account = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    readonly StackPanel transcript = new() { Margin = new Thickness(10, 0, 10, 6) };
    readonly ScrollViewer transcriptScroll, answerScroll;
    readonly WrapPanel links = new() { Margin = new Thickness(0, 4, 0, 0) };
    readonly Grid body = new();
    readonly DockPanel root = new();
    readonly CheckBox hintsBox = new() { Content = "Translate words I may not know" }, taskbarBox = new();
    readonly Popup hintPopup = new(), levelPopup = new(), fontPopup = new(), sizePopup = new();
    /// <summary>
    /// The lock flags keep the value each setter was last given, so SyncHints and UpdateShortcuts
    /// can redraw the buttons without the controller passing the values again.
    /// </summary>
    bool screenLocked, translateLocked, collapsed;
    /// <summary>
    /// Display strings of chords that another app holds; Chord marks any button shortcut found in
    /// this list.
    /// </summary>
    List<string> taken = [];
    /// <summary>
    /// The height to restore when unfolding: the starting height at first, then the panel's height
    /// each time it is folded.
    /// </summary>
    double expandedHeight = 540;

    static readonly Brush Warning = new SolidColorBrush(Color.FromRgb(0xB0, 0x40, 0x10));
    static readonly Brush LinkBlue = new SolidColorBrush(Color.FromRgb(0, 103, 192));
    static readonly Brush Hinted = new SolidColorBrush(Color.FromRgb(0x1A, 0x7F, 0x37));
    static readonly Brush Live = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));

    public MiniWindow()
    {
        // Made first, so it is the application's main window (the screenshot is of its screen).
        Panel = new Window { Title = "Belritra", Width = 420, Height = expandedHeight, Topmost = true, MinWidth = 320, Content = root };
        // Starts 16 units in from the top-right corner of the primary work area: with the work
        // area's right edge at 1920 and a width of 420, Left is 1484.
        var work = SystemParameters.WorkArea;
        (Panel.Left, Panel.Top) = (work.Right - Panel.Width - 16, work.Top + 16);
        Panel.SourceInitialized += (_, _) => HiddenFromCapture.Hide(Panel);
        // Closing the panel quits the program through the controller.
        Panel.Closed += (_, _) => OnQuit?.Invoke();

        // The top rows: the call's buttons, the level meters, the status line.
        var bar = new DockPanel { Margin = new Thickness(8, 8, 8, 2), LastChildFill = false };
        // Right-docked children line up from the edge inwards in the order they are added:
        // collapse at the far right, then the menu, then Settings. The rest dock left by default,
        // and with LastChildFill off, none of them stretches.
        foreach (var right in new[] { collapse, MenuButton, Icon(Glyph.Settings, "Settings", ShowSettings) })
        {
            DockPanel.SetDock(right, Dock.Right);
            bar.Children.Add(right);
        }
        foreach (var left in new UIElement[] { start, elapsed, fast, ai, screen, translate, language }) bar.Children.Add(left);
        foreach (var b in new[] { fast, ai, screen, translate, language }) b.Margin = new Thickness(0, 0, 4, 0);
        start.Margin = new Thickness(0, 0, 2, 0);
        start.Click += (_, _) => OnToggle?.Invoke();
        fast.Click += (_, _) => OnAnswerFast?.Invoke();
        ai.Click += (_, _) => OnAnswerGeneral?.Invoke();
        screen.Click += (_, _) => OnScreen?.Invoke();
        translate.Click += (_, _) => ToggleHints(null);
        language.Click += (_, _) => ShowSettings();
        // A left click opens the button's context menu below it, as a drop-down.
        MenuButton.Click += (_, _) =>
        {
            MenuButton.ContextMenu.PlacementTarget = MenuButton;
            MenuButton.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            MenuButton.ContextMenu.IsOpen = true;
        };
        collapse.Click += (_, _) => SetCollapsed(!collapsed);
        var meters = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(10, 2, 10, 0) };
        foreach (var (label, meter) in new[] { ("You", YouMeter), ("Them", ThemMeter) })
        {
            meters.Children.Add(new TextBlock { Text = label, FontSize = 10, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 4, 0) });
            meters.Children.Add(meter);
        }
        var top = new StackPanel();
        foreach (var row in new UIElement[] { bar, meters, status, ratio }) top.Children.Add(row);
        DockPanel.SetDock(top, Dock.Top);
        root.Children.Add(top);

        // The transcript fills what the answer area leaves.
        transcriptScroll = new ScrollViewer { Content = transcript, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        var answerArea = new StackPanel { Margin = new Thickness(10, 6, 10, 8) };
        foreach (var part in new UIElement[] { answerTitle, answer, links, note }) answerArea.Children.Add(part);
        // The answer area scrolls once it passes 140 units, so the transcript keeps most of the
        // height; AnswerExpanded raises this cap for notes.
        answerScroll = new ScrollViewer { Content = answerArea, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, MaxHeight = 140 };
        body.RowDefinitions.Add(new RowDefinition());
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var rule = new Border { BorderBrush = new SolidColorBrush(Color.FromRgb(221, 221, 221)), BorderThickness = new Thickness(0, 1, 0, 0), Child = answerScroll };
        Grid.SetRow(rule, 1);
        body.Children.Add(transcriptScroll);
        body.Children.Add(rule);
        root.Children.Add(body);

        foreach (var voice in VoiceProviders.All) VoicePopup.Add(voice.Raw());
        VoicePopup.Changed += () => OnVoiceChanged?.Invoke();
        // BuildSettings fills hintPopup, which SyncHints selects from, so it has to run first.
        Settings = BuildSettings();
        ApplyText();
        SyncHints();
        SetCallLanguage(SpeechLanguage.Selected);
        // Screen and Translate start locked, with the Pro padlock, until they are set otherwise;
        // both setters redraw their buttons.
        ScreenLocked = TranslateLocked = true;
    }

    static ProgressBar Meter() => new() { Minimum = 0, Maximum = 1, Width = 70, Height = 4, Margin = new Thickness(0, 0, 12, 0), VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// A glyph button with a tooltip. The click action is optional, for buttons whose Click is
    /// wired later, such as Menu, collapse and Delete project.
    /// </summary>
    static Button Icon(string glyph, string tip, Action? click = null)
    {
        var button = new Button { Content = Glyph.Content(glyph), ToolTip = tip, Padding = new Thickness(6, 3, 6, 3), Margin = new Thickness(4, 0, 0, 0) };
        if (click != null) button.Click += (_, _) => click();
        return button;
    }

    static Button Command(string label, Action? click)
    {
        var button = new Button { Content = label, Padding = new Thickness(8, 1, 8, 1) };
        button.Click += (_, _) => click?.Invoke();
        return button;
    }

    /// <summary>
    /// A check box bound to a stored boolean: it starts from the key's value and writes the value
    /// back on every click, with no callback to the controller.
    /// </summary>
    static CheckBox Switch(string label, string key)
    {
        var box = new CheckBox { Content = label, IsChecked = Defaults.GetBool(key) };
        box.Click += (_, _) => Defaults.Set(key, box.IsChecked == true);
        return box;
    }

    SettingsWindow BuildSettings()
    {
        AccountButton.Click += (_, _) => OnAccount?.Invoke();
        BriefButton.Click += (_, _) => OnBrief?.Invoke();
        ReviewFilesButton.Click += (_, _) => OnReviewFiles?.Invoke();
        DeleteProjectButton.Click += (_, _) => OnDeleteProject?.Invoke();
        keys.Click += (_, _) => OnKeys?.Invoke();
        aiKeys.Click += (_, _) => OnAIKeys?.Invoke();
        // Call history writes straight to ProAccount.SaveCalls; its checked state is not set here.
        HistoryBox.Click += (_, _) => ProAccount.SaveCalls = HistoryBox.IsChecked == true;
        TalkRatioBox.Click += (_, _) => { Defaults.Set("talkRatio", TalkRatioBox.IsChecked == true); OnTalkRatioChanged?.Invoke(); };
        taskbarBox.IsChecked = TaskbarIcons.Shown;
        // Applied at once, so the taskbar button appears or goes without a restart. On an account
        // without Pro, Apply keeps the button shown whatever the box says.
        taskbarBox.Click += (_, _) => { TaskbarIcons.Shown = taskbarBox.IsChecked == true; TaskbarIcons.Apply(Panel); };

        hintPopup.AddRange(HintLanguage.All);
        // Each change is stored first; SyncHints then redraws the Translate button and the hints
        // row from the stored value.
        hintPopup.Changed += () => { HintLanguage.Selected = hintPopup.SelectedTitle; SyncHints(); };
        hintsBox.Click += (_, _) => { HintLanguage.Enabled = hintsBox.IsChecked == true; SyncHints(); };
        levelPopup.AddRange(LanguageLevels.All.Select(LanguageLevels.Raw));
        levelPopup.Select(LanguageLevels.Selected.Raw());
        // A title from which no level parses falls back to B1.
        levelPopup.Changed += () => LanguageLevels.Selected = LanguageLevels.FromRaw(levelPopup.SelectedTitle) ?? LanguageLevel.B1;
        fontPopup.AddRange(TextFonts.All.Select(f => f.ToString()));
        fontPopup.Select(TextFonts.Selected.ToString());
        // The popups' titles are the enum names produced by ToString, so Enum.Parse turns the
        // chosen title back into its value; ApplyText then rescales the panel.
        fontPopup.Changed += () => { TextFonts.Selected = Enum.Parse<TextFont>(fontPopup.SelectedTitle); ApplyText(); };
        sizePopup.AddRange(TextSizes.All.Select(s => s.ToString()));
        sizePopup.Select(TextSizes.Selected.ToString());
        sizePopup.Changed += () => { TextSizes.Selected = Enum.Parse<TextSize>(sizePopup.SelectedTitle); ApplyText(); };

        // Each row is a title, its controls and an optional glyph. SetSettingsRow hides or shows a
        // row by this title.
        List<SettingsWindow.Row> main =
        [
            new("Mode", [ModePopup.Box]),
            new("Language", [LanguagePopup.Box], "\uE774"),
            new("Microphone", [MicPopup.Box], "\uE720"),
            new("Their audio", [SourcePopup.Box], "\uE767"),
            new("Voice to text", [VoicePopup.Box]),
            new("Answers by", [AiPopup.Box]),
            new("Model", [ModelPopup.Box, Icon(Glyph.Refresh, "Load the list again", () => OnRefreshModels?.Invoke())]),
            new("Knowledge", [KbPopup.Box, Command("Add files…", () => OnFiles?.Invoke()), ReviewFilesButton, DeleteProjectButton], "\uE8F1"),
            new("Brief", [BriefPopup.Box, BriefButton, Command("Vocabulary…", () => OnVocabulary?.Invoke())], Glyph.Edit),
            new("Account", [account, AccountButton], "\uE77B"),
        ];
        // The further settings, grouped under headings; the string passed after them names these
        // groups.
        List<(string, List<SettingsWindow.Row>)> more =
        [
            ("Sound", [new("Sound", [SoundPopup.Box]), new("Server", [RegionPopup.Box])]),
            ("Keys", [new("Voice2text", [keys]), new("AI for answers", [aiKeys])]),
            ("The call", [
                new("Auto answer", [Switch("Answer their questions by themselves", "autoAnswer")]),
                new("Transcripts", [Switch("Save each call's transcript", "saveTranscripts"), Command("Open folder", () => OnOpenFolder?.Invoke())]),
                new("Notes", [Switch("Write a summary and notes after the call", "showNotes")]),
                new("Call history", [HistoryBox]),
            ]),
            ("Word hints", [new("Hints", [hintsBox, hintPopup.Box]), new("My level", [levelPopup.Box])]),
            ("Window", [
                new("Text", [fontPopup.Box, sizePopup.Box]),
                new("Talk ratio", [TalkRatioBox]),
                new("Taskbar", [taskbarBox]),
                new("Shortcuts", [Command("Change shortcuts…", () => OnShortcuts?.Invoke())]),
            ]),
        ];
        return new SettingsWindow(main, more, "Sound and server, keys, the call, word hints, text size and shortcuts");
    }

    /// <summary>Places the settings beside the panel and shows them.</summary>
    public void ShowSettings()
    {
        // Passes the panel's position and actual size in WPF units, so Settings.Place can put the
        // window beside it. ActualWidth and ActualHeight already reflect folding and text size.
        Settings.Place(new Rect(Panel.Left, Panel.Top, Panel.ActualWidth, Panel.ActualHeight));
        Settings.Window.Show();
        Settings.Window.Activate();
        OnShowSettings?.Invoke();
    }

    public void SetSettingsRow(string title, bool hidden) => Settings.SetRow(title, hidden);

    /// <summary>The panel's text in the chosen font, laid out at the chosen size.</summary>
    void ApplyText()
    {
        var scale = TextSizes.Selected.Scale();
        // A LayoutTransform on the root enlarges every control, not just the text.
        root.LayoutTransform = new ScaleTransform(scale, scale);
        // Widened to the left, so the right edge and its buttons stay on the screen.
        var right = Panel.Left + Panel.Width;
        // Example: a right edge at 1904 with scale 1.25 gives width 525 and Left 1379, so the
        // right edge stays at 1904.
        Panel.Width = 420 * scale;
        Panel.Left = right - Panel.Width;
        // Each family name lists a fallback after the comma for machines without the first font;
        // any other choice gets Segoe UI.
        Panel.FontFamily = new FontFamily(TextFonts.Selected switch
        {
            TextFont.Narrow => "Bahnschrift SemiCondensed, Arial Narrow",
            TextFont.Serif => "Georgia, Cambria",
            TextFont.Monospaced => "Cascadia Mono, Consolas",
            _ => "Segoe UI",
        });
    }

    /// <summary>The call's lines under their speakers' names, hints after the words they explain,
    /// and what is being said right now in grey.</summary>
    public void Render(IReadOnlyList<Line> lines, IReadOnlyDictionary<string, string> partial)
    {
        // The view follows new lines only if it was already within 4 units of the bottom; someone
        // reading further up stays where they are.
        var atEnd = transcriptScroll.VerticalOffset >= transcriptScroll.ScrollableHeight - 4;
        // Every call rebuilds the whole transcript from the lines it is given.
        transcript.Children.Clear();
        var hints = HintLanguage.IsOn;
        foreach (var line in lines)
        {
            var block = Said(line.Speaker);
            // A line is split into hinted and plain runs only when hints are on and the line has
            // some; otherwise it is a single plain run.
            foreach (var (text, hinted) in hints && line.Hints.Count > 0 ? WordHints.Annotate(line.Text, line.Hints) : [(line.Text, false)])
                block.Inlines.Add(hinted ? new Run(text) { Foreground = Hinted, FontStyle = FontStyles.Italic } : new Run(text));
            transcript.Children.Add(block);
        }
        // In-progress speech, keyed by speaker, goes after the finished lines in grey; empty
        // entries are skipped.
        foreach (var (speaker, text) in partial.Where(p => p.Value.Length > 0))
        {
            var block = Said(speaker);
            block.Inlines.Add(new Run(text) { Foreground = Brushes.Gray });
            transcript.Children.Add(block);
        }
        // Words are counted on finished lines only, splitting on any whitespace and dropping empty
        // pieces.
        int Words(string who) => lines.Where(l => l.Speaker == who).Sum(l => l.Text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length);
        int you = Words("You"), them = Words("Them");
        // Shown only when the box is ticked, the account is Pro and someone has spoken, which also
        // keeps the division below from dividing by zero.
        var shown = TalkRatioBox.IsChecked == true && ProAccount.IsPro && you + them > 0;
        ratio.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        if (shown)
        {
            // You with 1 word and Them with 7 give 12.5, which rounds away from zero to 13, so the
            // line reads 13% and 87%. The two shares always add up to 100.
            var share = (int)Math.Round(you * 100.0 / (you + them), MidpointRounding.AwayFromZero);
            ratio.Text = $"Talk: {SpeakerNames.Name("You")} {share}% · {SpeakerNames.Name("Them")} {100 - share}%";
        }
        if (atEnd) transcriptScroll.ScrollToEnd();
    }

    /// <summary>A transcript line that starts with its speaker's name; the name renames.</summary>
    TextBlock Said(string speaker)
    {
        var block = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 2) };
        // The name is an ununderlined link that raises OnRenameSpeaker with the speaker key, not
        // the shown name; You is drawn in link blue.
        var name = new Hyperlink(new Run(SpeakerNames.Name(speaker) + ": ")) { TextDecorations = null, FontWeight = FontWeights.SemiBold,
            Foreground = speaker == "You" ? LinkBlue : SystemColors.ControlTextBrush, ToolTip = "Name this speaker" };
        name.Click += (_, _) => OnRenameSpeaker?.Invoke(speaker);
        block.Inlines.Add(name);
        return block;
    }

    public string AnswerTitle
    {
        set => answerTitle.Text = value.ToUpperInvariant();
    }

    /// <summary>A taller answer area, for the notes after a call.</summary>
    public bool AnswerExpanded
    {
        // 140 is the same cap the answer area is built with.
        set => answerScroll.MaxHeight = value ? 380 : 140;
    }

    /// <summary>The answer area's text. <paramref name="notice"/> is false for the model's answer as
    /// it streams (and its placeholders): its last lines — the sources, a fallback, a number to
    /// check — are set apart. A notice of the app's own shows as written.</summary>
    public void ShowAnswer(string text, bool done = true, bool notice = true)
    {
        // Clears everything first, including any problem code and links. A streaming answer (done
        // false) shows in dim grey; a finished one shows in the normal text colour.
        Replace();
        answer.Foreground = done ? SystemColors.ControlTextBrush : Brushes.DimGray;
        if (notice)
        {
            answer.Text = text;
            return;
        }
        // Paragraphs are split on blank lines. After the first paragraph, one that starts with
        // "Source: ", "Answered by " or "Check: " is set small and grey, and "Check: " paragraphs
        // take the warning colour. The first paragraph is always body text, so an answer followed
        // by a blank line and "Source: notes.md" shows the answer at full size and the source line
        // small.
        foreach (var (part, i) in text.Split("\n\n").Select((p, i) => (p, i)))
        {
            var tail = i > 0 && (part.StartsWith("Source: ") || part.StartsWith("Answered by ") || part.StartsWith("Check: "));
            // Every run after the first carries its blank line back in, so the text reads as it
            // arrived.
            answer.Inlines.Add(new Run((i > 0 ? "\n\n" : "") + part)
            {
                FontSize = tail ? 11 : answer.FontSize,
                Foreground = part.StartsWith("Check: ") ? Warning : tail ? Brushes.Gray : answer.Foreground,
            });
        }
    }

    /// <summary>A problem with its fix: the message, the action's button and the help page of its
    /// code. <paramref name="hint"/> is true for guidance — a next step, a Pro feature — and false
    /// for a failure, which shows in the warning colour.</summary>
    public void ShowProblem(Problem problem, bool hint)
    {
        Replace();
        // Set after Replace, which clears it; any later Show… call clears it again.
        ProblemCode = problem.Code;
        answer.Text = problem.Message;
        answer.Foreground = hint ? SystemColors.ControlTextBrush : Warning;
        // Up to two links: the action's button and the help page for the problem's code, each
        // present only when the problem has one.
        if (problem.Action is { } action) Link(Problem.Title(action), Problem.Url(action));
        if (problem.HelpURL is { } help) Link("Help · " + problem.Code, help);
    }

    /// <summary>The summary after a call, with its links (copy, open, Call history).</summary>
    public void ShowNotes(string body, List<(string Title, string Url)> notes, string saved)
    {
        Replace();
        answer.Text = body;
        foreach (var (title, url) in notes) Link(title, url);
        // The saved text goes into the small grey note under the links.
        note.Text = saved;
    }

    public void ShowUpdate(Updates.Release release)
    {
        Replace();
        AnswerTitle = "New version";
        // Release notes, when there are any, go on the line after the version.
        answer.Text = "Belritra " + release.Version + " is out." + (release.Notes.Length == 0 ? "" : "\n" + release.Notes);
        Link("Download…", release.Url);
    }

    public void ShowTrialOffer()
    {
        Replace();
        answer.Text = "Belritra Pro transcribes and answers with no keys to set up. Try it free, sign in if you have an account, or add your own keys.";
        foreach (var action in new[] { Problem.ActionKind.TryPro, Problem.ActionKind.SignIn, Problem.ActionKind.VoiceKeys })
            Link(Problem.Title(action), Problem.Url(action));
    }

    /// <summary>Clears the answer area for what comes next.</summary>
    void Replace()
    {
        // Both Inlines and Text are reset, because ShowAnswer fills Inlines while the other Show…
        // methods set Text.
        ProblemCode = null;
        answer.Inlines.Clear();
        answer.Text = "";
        links.Children.Clear();
        note.Text = "";
    }

    void Link(string title, string url)
    {
        var link = new Hyperlink(new Run(title)) { Foreground = LinkBlue };
        link.Click += (_, _) => OnLink?.Invoke(url);
        links.Children.Add(new TextBlock(link) { Margin = new Thickness(0, 0, 14, 2) });
    }

    public void SetStatus(string text, string? detail = null)
    {
        status.Text = text;
        // The status line is trimmed with an ellipsis, so text over 60 characters also goes into
        // the tooltip unless a detail is given.
        status.ToolTip = detail ?? (text.Length > 60 ? text : null);
    }

    public void SetAccount(string? plan, string title, string? detail)
    {
        // A plan, when there is one, comes before the title, joined with a middle dot.
        account.Text = (plan == null ? "" : plan + " · ") + title;
        account.ToolTip = detail;
    }

    /// <summary>The key buttons with their counts; null hides one (Belritra Pro needs no keys).</summary>
    public void SetKeyCounts(int? voice, int? ai)
    {
        foreach (var (button, count) in new[] { (keys, voice), (aiKeys, ai) })
        {
            // A null count hides the button; a shown button carries its count, for example "Keys…
            // (3)".
            button.Visibility = count == null ? Visibility.Collapsed : Visibility.Visible;
            button.Content = $"Keys… ({count})";
        }
    }

    public void SetCallLanguage(string code)
    {
        language.Content = SpeechLanguage.ShortCode(code);
        language.ToolTip = "Call language: " + SpeechLanguage.NativeName(code);
    }

    /// <summary>The Translate button and the hints row as HintLanguage stands.</summary>
    public void SyncHints()
    {
        // Hints count as on only when they are enabled and a language is chosen; the check mark
        // also needs the button to be unlocked.
        var on = HintLanguage.Enabled && HintLanguage.Selected != null;
        translate.Content = (translateLocked ? "🔒 " : "") + "Translate" + (on && !translateLocked ? " ✓" : "");
        // The tooltip uses the first case that applies: locked for Pro; HintLanguage.MonthOver
        // when it is not null; no language chosen; the call already in that language; then on or
        // off. The shortcut follows on its own line.
        translate.ToolTip = (translateLocked ? "Word hints come with Belritra Pro"
            : HintLanguage.MonthOver ?? (HintLanguage.Selected is not { } hint ? "Choose the language of your hints in Settings → Word hints"
            : hint == HintLanguage.CallLanguage ? "The call is in " + hint + " already — no hints" : on ? "Hints in " + hint : "Hints are off"))
            + "\n" + Chord(ShortcutAction.Translate);
        hintsBox.IsChecked = HintLanguage.Enabled;
        // The popup's selection follows only when a language is chosen; otherwise it is left as it
        // was.
        if (HintLanguage.Selected is { } selected) hintPopup.Select(selected);
    }

    /// <summary>Translate, from its button or its shortcut (<paramref name="keys"/>).</summary>
    public void ToggleHints(string? keys)
    {
        if (translateLocked)
        {
            // While locked, the hint state is left alone and the click goes to OnTranslateLocked
            // instead.
            OnTranslateLocked?.Invoke();
            return;
        }
        HintLanguage.Enabled = !HintLanguage.Enabled;
        // The log records the shortcut's keys, or "button" for a click.
        ErrorLog.Action("Translate " + (HintLanguage.Enabled ? "on" : "off"), keys ?? "button");
        SyncHints();
        // Turned on with no language chosen, the status line says where to pick one.
        if (HintLanguage.Enabled && HintLanguage.Selected == null) SetStatus("Choose the language of your hints in Settings → Word hints");
    }

    public void SetRunning(bool on)
    {
        start.Content = on ? "Stop" : "Start";
        start.Foreground = on ? Live : SystemColors.ControlTextBrush;
        // Starting resets the clock to 0:00; stopping leaves the last time shown.
        if (on) SetElapsed(0);
    }

    /// <summary>
    /// Minutes and seconds under an hour, hours beyond that: 75 gives 1:15 and 3725 gives 1:02:05.
    /// </summary>
    public void SetElapsed(int seconds) =>
        elapsed.Text = seconds < 3600 ? $"{seconds / 60}:{seconds % 60:00}" : $"{seconds / 3600}:{seconds / 60 % 60:00}:{seconds % 60:00}";

    /// <summary>Folded, the panel is only its top rows.</summary>
    public void SetCollapsed(bool fold)
    {
        // Repeating the current state does nothing, so a second fold can't overwrite the saved
        // height with the folded one.
        if (fold == collapsed) return;
        collapsed = fold;
        if (fold) expandedHeight = Panel.ActualHeight;
        body.Visibility = fold ? Visibility.Collapsed : Visibility.Visible;
        // Folded, the window sizes itself to the top rows; unfolded, sizing goes back to manual
        // and the remembered height is restored.
        Panel.SizeToContent = fold ? SizeToContent.Height : SizeToContent.Manual;
        if (!fold) Panel.Height = expandedHeight;
        collapse.Content = Glyph.Content(fold ? "\uE70D" : "\uE70E");
        collapse.ToolTip = fold ? "Unfold the panel" : "Fold the panel";
    }

    /// <summary>The panel to the top centre of its screen, under a laptop's camera, so looking at
    /// it reads as looking at the other side.</summary>
    public void SnapUnderCamera()
    {
        var info = new Native.MONITORINFO { Size = Marshal.SizeOf<Native.MONITORINFO>() };
        // If the monitor can't be read, the panel stays where it is.
        if (!Native.GetMonitorInfo(Native.MonitorFromWindow(new WindowInteropHelper(Panel).Handle, Native.MONITOR_DEFAULTTONEAREST), ref info)) return;
        // The work area comes in device pixels, and this transform turns it into the units that
        // Left and Top use. The panel has to be shown, because only then does it have a
        // presentation source.
        var toPanel = PresentationSource.FromVisual(Panel)!.CompositionTarget.TransformFromDevice;
        var topLeft = toPanel.Transform(new Point(info.Work.Left, info.Work.Top));
        var bottomRight = toPanel.Transform(new Point(info.Work.Right, info.Work.Bottom));
        // Centred across the work area: from 0 to 1920 wide with a panel 420 wide, Left is 750;
        // the top edge sits at the work area's top.
        Panel.Left = (topLeft.X + bottomRight.X - Panel.ActualWidth) / 2;
        Panel.Top = topLeft.Y;
        Panel.Activate();
    }

    /// <summary>The answer buttons show their shortcuts; one another app holds is marked.</summary>
    public void UpdateShortcuts(List<string> taken)
    {
        // Stores the taken chords, then redraws every tooltip that shows a shortcut; setting
        // ScreenLocked to its own value redraws the Screen button's.
        this.taken = taken;
        fast.ToolTip = Chord(ShortcutAction.Fast);
        ai.ToolTip = Chord(ShortcutAction.AI);
        ScreenLocked = screenLocked;
        SyncHints();
    }

    /// <summary>
    /// A chord that another app holds gets a note pointing to Settings → Shortcuts.
    /// </summary>
    string Chord(ShortcutAction action) => action.Title() + action.Suffix()
        + (action.Current()?.Display is { } chord && taken.Contains(chord) ? " — used by another app: change it in Settings → Shortcuts" : "");

    public bool ScreenLocked
    {
        set
        {
            screenLocked = value;
            screen.Content = (value ? "🔒 " : "") + "Screen";
            // Locked, the tooltip shows the Pro note instead of the shortcut.
            screen.ToolTip = value ? "Screenshot answers come with Belritra Pro" : Chord(ShortcutAction.Screen);
        }
    }

    public bool TranslateLocked
    {
        set
        {
            translateLocked = value;
            SyncHints();
        }
    }

    /// <summary>Choosing the server is Pro's.</summary>
    public bool RegionAllowed
    {
        set => RegionPopup.IsEnabled = value;
    }

    public bool TaskbarIconLocked
    {
        set
        {
            // Locked, the box is greyed out and labelled Pro, while TaskbarIcons.Apply keeps the
            // button shown.
            taskbarBox.IsEnabled = !value;
            taskbarBox.Content = "Show the panel in the taskbar" + (value ? " (Pro)" : "");
        }
    }

    public bool DeleteProjectShown
    {
        set => DeleteProjectButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }
}
