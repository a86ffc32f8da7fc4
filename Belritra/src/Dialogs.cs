/*
 * Two dialogs built entirely in code, with no XAML. TextDialog builds a new modal window on each
 * Run call and reports which button closed it; Text and Name change only when a save passes
 * Validate. ShortcutsPanel keeps one window and rebuilds its grid of rows whenever its state
 * changes. Record, Cancel and KeyPressed move it into and out of a recording state, raising
 * OnRecording true and false once each. A finished chord, a Clear or a Reset goes out through
 * OnChange. Both windows pass themselves to HiddenFromCapture.Hide once their window exists.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Belritra;

/// <summary>The modal editor for briefs, vocabulary and project names, in Alert's look: a kicker
/// and title over the text, an optional name field, a live line under the text and a footer hint.</summary>
sealed class TextDialog
{
    /// <summary>
    /// Run returns Cancel for any close that no button handler claimed, such as the Cancel button,
    /// Esc or the title-bar close box.
    /// </summary>
    public enum Outcome { Cancel, Save, Extra }

    /// <summary>A message that keeps the dialog open, or null to let the save through.</summary>
    public Func<string, string, string?>? Validate;
    /// <summary>The line under the text box, worked out again as the text changes.</summary>
    public Func<string, string>? LiveStatus;
    /// <summary>
    /// Starts as the value given to the constructor and is replaced only by a save that Validate
    /// lets through.
    /// </summary>
    public string Text { get; private set; }
    /// <summary>The name field's text, trimmed; the field is there when a placeholder is given for it.</summary>
    public string Name { get; private set; } = "";

    readonly string kicker, title, info, buttonLabel;
    readonly string? hint, placeholder, extraLabel;
    readonly bool readOnly;

    /// <summary>
    /// A non-null placeholder adds the name field, and an extraLabel adds a left-hand button that
    /// returns Extra. readOnly removes the save button and turns Cancel into Close.
    /// </summary>
    public TextDialog(string kicker, string title, string info, string value, string? hint = null,
        string? placeholder = null, string buttonLabel = "Save", string? extraLabel = null, bool readOnly = false)
    {
        (this.kicker, this.title, this.info, Text, this.hint) = (kicker, title, info, value, hint);
        (this.placeholder, this.buttonLabel, this.extraLabel, this.readOnly) = (placeholder, buttonLabel, extraLabel, readOnly);
    }

    public Outcome Run()
    {
        // Button handlers set this before they close the window, and Run reads it once ShowDialog
        // returns.
        var outcome = Outcome.Cancel;
        var window = new Window
        {
            Title = "Belritra", Width = 560, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ShowInTaskbar = false,
        };
        var content = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        content.Children.Add(new TextBlock { Text = kicker.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold, Foreground = Brushes.Gray });
        content.Children.Add(new TextBlock { Text = title, FontSize = 15, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0) });
        content.Children.Add(new TextBlock { Text = info, TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DimGray, Margin = new Thickness(0, 6, 0, 10) });
        // Stays null without a placeholder, so a save passes "" as the name and the text box gets
        // the focus.
        TextBox? name = null;
        if (placeholder != null)
        {
            name = new TextBox { Padding = new Thickness(2) };
            content.Children.Add(WithPlaceholder(name, placeholder, new Thickness(0, 0, 0, 8)));
        }
        var text = new TextBox
        {
            Text = Text, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, Height = 240, FontSize = 13,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, IsReadOnly = readOnly,
        };
        content.Children.Add(text);
        var status = new TextBlock { FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 4, 0, 0) };
        // The status is worked out once before the window shows, so the line is filled before the
        // first edit. It is added only when LiveStatus is set.
        if (LiveStatus != null)
        {
            text.TextChanged += (_, _) => status.Text = LiveStatus(text.Text);
            status.Text = LiveStatus(text.Text);
            content.Children.Add(status);
        }
        if (hint != null)
            content.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        // Collapsed, so it takes no room until Validate rejects a save. A later rejection replaces
        // its text.
        var error = new TextBlock
        {
            Foreground = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        content.Children.Add(error);

        // LastChildFill is off so the last right-docked button keeps its size instead of
        // stretching over the row.
        var row = new DockPanel { LastChildFill = false, Margin = new Thickness(0, 18, 0, 0) };
        // A left-docked button gets no left margin; each right-docked one keeps an 8-pixel gap
        // from its neighbour.
        Button Add(string label, Dock side)
        {
            var button = new Button { Content = label, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(side == Dock.Left ? 0 : 8, 0, 0, 0) };
            DockPanel.SetDock(button, side);
            row.Children.Add(button);
            return button;
        }
        // The extra button closes without calling Validate, so Text and Name keep their earlier
        // values.
        if (extraLabel != null)
            Add(extraLabel, Dock.Left).Click += (_, _) => { outcome = Outcome.Extra; window.Close(); };
        // Docked right in reverse, so the primary button ends up last, at the right edge.
        if (!readOnly)
        {
            var save = Add(buttonLabel, Dock.Right);
            save.IsDefault = true;
            save.Click += (_, _) =>
            {
                // Validate gets the trimmed name but the text exactly as typed; a null result lets
                // the save through.
                var named = name?.Text.Trim() ?? "";
                if (Validate?.Invoke(named, text.Text) is { } message)
                {
                    error.Text = message;
                    error.Visibility = Visibility.Visible;
                    return;
                }
                (outcome, Text, Name) = (Outcome.Save, text.Text, named);
                window.Close();
            };
        }
        // IsCancel makes Esc press this button, which closes the window and leaves the outcome at
        // Cancel.
        Add(readOnly ? "Close" : "Cancel", Dock.Right).IsCancel = true;
        content.Children.Add(row);
        window.Content = content;
        window.Loaded += (_, _) =>
        {
            HiddenFromCapture.Hide(window);
            // The name field comes first when there is one. A read-only dialog without it passes
            // null, so no box takes the keyboard focus.
            Keyboard.Focus(name ?? (readOnly ? null : text));
        };
        window.ShowDialog();
        return outcome;
    }

    /// <summary>The box with grey text in it while it is empty.</summary>
    static Grid WithPlaceholder(TextBox box, string placeholder, Thickness margin)
    {
        // IsHitTestVisible is off so clicks on the grey text reach the box beneath it. It starts
        // visible because the new box is empty.
        var shown = new TextBlock
        {
            Text = placeholder, Foreground = Brushes.Gray, IsHitTestVisible = false,
            Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        box.TextChanged += (_, _) => shown.Visibility = box.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        var grid = new Grid { Margin = margin };
        grid.Children.Add(box);
        grid.Children.Add(shown);
        return grid;
    }
}

/// <summary>The shortcuts and their chords, with what is wrong with each: Record takes the next
/// key press that has Ctrl, Alt or Win with it (Esc cancels), Clear turns the shortcut off, Reset
/// brings back the standard one.</summary>
sealed class ShortcutsPanel
{
    /// <summary>True while a chord is being recorded: the app lets go of its shortcuts meanwhile,
    /// so the keys reach this window.</summary>
    public Action<bool>? OnRecording;
    public Action<ShortcutAction, Shortcut?>? OnChange;
    public Action? OnClose;

    /// <summary>
    /// Built once in the constructor; Present only rebuilds its rows and shows it.
    /// </summary>
    readonly Window window;
    readonly Grid rows = new();
    /// <summary>
    /// Replaced with a copy on each Refresh and looked up by action in Build.
    /// </summary>
    Dictionary<ShortcutAction, string> problems = [];
    /// <summary>
    /// The action whose chord is being taken. While it is set, its row shows the refusal in place
    /// of its stored problem.
    /// </summary>
    ShortcutAction? recording;
    string refusal = "";

    static readonly Brush Red = new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C));

    public ShortcutsPanel()
    {
        window = new Window
        {
            Title = "Belritra Shortcuts", SizeToContent = SizeToContent.WidthAndHeight, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ShowInTaskbar = false,
        };
        var content = new StackPanel { Margin = new Thickness(22, 18, 22, 16) };
        content.Children.Add(new TextBlock { Text = "Shortcuts", FontSize = 15, FontWeight = FontWeights.SemiBold });
        content.Children.Add(new TextBlock
        {
            Text = "They work in every app. A shortcut needs Ctrl, Alt or Win with its key.",
            Foreground = Brushes.DimGray, Margin = new Thickness(0, 4, 0, 12),
        });
        // Three columns: the name with its problem, the chord at a fixed 180 pixels so rows don't
        // shift while recording, and the buttons.
        foreach (var width in new[] { GridLength.Auto, new GridLength(180), GridLength.Auto })
            rows.ColumnDefinitions.Add(new ColumnDefinition { Width = width });
        content.Children.Add(rows);
        window.Content = content;
        window.PreviewKeyDown += KeyPressed;
        // Switching to another window ends a recording, which raises OnRecording(false) so the app
        // can take its shortcuts back.
        window.Deactivated += (_, _) => Cancel();
        // Cancel runs first, so a recording open at close still reports false before OnClose.
        window.Closed += (_, _) => { Cancel(); OnClose?.Invoke(); };
        // SourceInitialized is the first point at which the window has a handle to pass on.
        window.SourceInitialized += (_, _) => HiddenFromCapture.Hide(window);
    }

    public void Present()
    {
        Build();
        window.Show();
        window.Activate();
    }

    /// <summary>The problems by shortcut, e.g. "Used by another app".</summary>
    public void Refresh(Dictionary<ShortcutAction, string> problems)
    {
        // Copied, so later changes to the caller's dictionary stay out of the panel until the next
        // Refresh.
        this.problems = new(problems);
        Build();
    }

    /// <summary>
    /// Throws away every row and cell and builds them again, one row for each entry of
    /// ShortcutActions.All, in that order.
    /// </summary>
    void Build()
    {
        rows.Children.Clear();
        rows.RowDefinitions.Clear();
        foreach (var action in ShortcutActions.All)
        {
            var r = rows.RowDefinitions.Count;
            rows.RowDefinitions.Add(new RowDefinition());
            // The refusal is "" when recording starts, so that row first shows no problem at all.
            var problem = recording == action ? refusal : problems.GetValueOrDefault(action, "");
            var name = new StackPanel { Margin = new Thickness(0, 4, 16, 4), VerticalAlignment = VerticalAlignment.Center };
            name.Children.Add(new TextBlock { Text = action.Title() });
            if (problem.Length > 0) name.Children.Add(new TextBlock { Text = problem, FontSize = 11, Foreground = Red });
            var chord = new TextBlock
            {
                Text = recording == action ? "Press the keys… (Esc cancels)" : action.Current()?.Display ?? "off",
                FontWeight = recording == action ? FontWeights.Normal : FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
                Foreground = recording == action ? Brushes.Gray : SystemColors.ControlTextBrush,
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            void Button(string label, Action click)
            {
                var button = new Button { Content = label, Padding = new Thickness(10, 2, 10, 2), Margin = new Thickness(6, 0, 0, 0) };
                button.Click += (_, _) => click();
                buttons.Children.Add(button);
            }
            Button("Record", () => Record(action));
            Button("Clear", () => OnChange?.Invoke(action, null));
            Button("Reset", () => OnChange?.Invoke(action, action.Standard()));
            foreach (var (cell, column) in new (UIElement, int)[] { (name, 0), (chord, 1), (buttons, 2) })
            {
                Grid.SetRow(cell, r);
                Grid.SetColumn(cell, column);
                rows.Children.Add(cell);
            }
        }
    }

    void Record(ShortcutAction action)
    {
        // OnRecording(true) fires only when no row was recording. Pressing Record on another row
        // moves the recording without raising it again, so each true is matched by a single false.
        if (recording == null) OnRecording?.Invoke(true);
        recording = action;
        refusal = "";
        Build();
    }

    void Cancel()
    {
        if (recording == null) return;
        recording = null;
        OnRecording?.Invoke(false);
        Build();
    }

    void KeyPressed(object sender, KeyEventArgs e)
    {
        if (recording is not { } action) return;
        e.Handled = true;
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey; e.g. Alt+F
        // gives Key.System with SystemKey F.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape) { Cancel(); return; }
        // A modifier alone: the key itself is still to come.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin) return;
        // WPF's modifier bits are Shortcut's own: Alt 1, Control 2, Shift 4, Windows 8.
        if (Shortcut.FromPress(KeyInterop.VirtualKeyFromKey(key), (int)Keyboard.Modifiers) is not { } shortcut)
        {
            // Recording stays on this action, so the next key press is tried again.
            refusal = "Add Ctrl, Alt or Win — a key alone would be taken from every app";
            Build();
            return;
        }
        // Leaves recording mode before reporting the new chord, and OnRecording(false) follows it.
        recording = null;
        OnChange?.Invoke(action, shortcut);
        OnRecording?.Invoke(false);
        Build();
    }

    /// <summary>
    /// Map type 2 asks for the unshifted character a virtual key produces. The mask clears the top
    /// bit Windows uses to mark a dead key, and the check against ' ' turns 0, control characters
    /// and space into null; e.g. 0xBC on a US layout gives ",".
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern uint MapVirtualKey(uint code, uint mapType);

    /// <summary>What the keyboard layout prints on a punctuation key (",", ";"…); null for a key
    /// with no character. Shortcut.LayoutKeyName is this.</summary>
    public static string? KeyLabel(int keyCode) =>
        (char)(MapVirtualKey((uint)keyCode, 2) & 0x7FFF) is var c && c > ' ' ? c.ToString() : null;
}
