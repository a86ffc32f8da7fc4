/*
 * Shows a list of files beside a read-only preview of the Markdown made from each file, reads the
 * files one after another in the background, and lets the user save, delete or cancel. Show starts
 * ReadAll, and each Read updates its Entry and calls Refresh, which rebuilds the list and enables
 * Save once every file is done and at least one succeeded. Save writes the text, and in copy mode
 * the file itself, into the project folder, then raises OnSave. Delete removes both from the
 * folder and raises OnDelete. Closing the window cancels the shared token, which stops any read in
 * progress, and raises OnClose.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Belritra;

/// <summary>The import screen: how each file reads before answers use it. New files are converted
/// here, page by page and cancellable; a file already in the project shows the text made from it.
/// Save writes that text beside the file (name.ext.md), which is what the index reads.</summary>
sealed class ImportWizard
{
    public readonly Window Window;
    /// <summary>
    /// Callbacks set by the owner: OnSave after a successful save, OnDelete after each file is
    /// removed from the folder, and OnClose whenever the window closes, including the close after
    /// Save and after the last entry is deleted.
    /// </summary>
    public Action? OnSave, OnDelete, OnClose;

    /// <summary>True while a call runs: its answers read these files.</summary>
    public bool DeleteLocked
    {
        // Refresh re-evaluates the Delete button at once, so locking during a review greys it out
        // without waiting for another change.
        set { deleteLocked = value; Refresh(); }
    }

    /// <summary>
    /// One file's progress. Path is where the file is read from; Name is the name it has, or gets,
    /// inside the project folder. Done is set when reading ends, whether it succeeded or failed,
    /// but not when it was cancelled. Failed marks an error whose message has replaced Status.
    /// </summary>
    sealed class Entry(string path, string name)
    {
        public readonly string Path = path, Name = name;
        public string Status = "Waiting…";
        public string? Markdown, Note;
        public bool Done, Failed;
    }

    readonly List<Entry> entries;
    readonly string folder;
    /// <summary>
    /// True when the files come from outside and are copied into the folder on save; false when
    /// reviewing files that are already there.
    /// </summary>
    readonly bool copy;
    readonly ListBox list = new() { BorderThickness = new Thickness(0, 0, 1, 0) };
    readonly TextBox preview = new()
    {
        IsReadOnly = true, TextWrapping = TextWrapping.Wrap, BorderThickness = new Thickness(0), Padding = new Thickness(12, 8, 12, 8),
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, FontFamily = new FontFamily("Cascadia Mono, Consolas"), FontSize = 12,
    };
    readonly TextBlock note = new() { FontSize = 11, Foreground = Brushes.Gray, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center };
    readonly Button save, delete;
    /// <summary>
    /// Cancelled when the window closes; every file read and conversion takes its token.
    /// </summary>
    readonly CancellationTokenSource stop = new();
    bool deleteLocked;

    public ImportWizard(List<(string Path, string Name)> files, string folder, bool copy)
    {
        entries = files.Select(f => new Entry(f.Path, f.Name)).ToList();
        this.folder = folder;
        this.copy = copy;
        Window = new Window
        {
            Title = (copy ? "Add files" : "Review files") + " · " + KnowledgeBase.DisplayName(folder), Width = 880, Height = 580,
            WindowStartupLocation = WindowStartupLocation.CenterScreen, Topmost = true, ShowInTaskbar = false,
        };
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.RowDefinitions.Add(new RowDefinition());
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(preview, 1);
        grid.Children.Add(list);
        grid.Children.Add(preview);

        var bar = new DockPanel { Margin = new Thickness(12, 10, 12, 10), LastChildFill = true };
        // Adds a button to the bottom bar on the given side; left buttons get a gap on their
        // right, right buttons a gap on their left. Order matters: each right-docked child lands
        // left of the previous one, and the note, added last, fills the space between.
        Button Add(string label, Dock side)
        {
            var button = new Button { Content = label, MinWidth = 88, Padding = new Thickness(12, 4, 12, 4), Margin = new Thickness(side == Dock.Left ? 0 : 8, 0, side == Dock.Left ? 12 : 0, 0) };
            DockPanel.SetDock(button, side);
            bar.Children.Add(button);
            return button;
        }
        delete = Add("Delete…", Dock.Left);
        delete.Click += (_, _) => Delete();
        save = Add(copy ? "Add to project" : "Save", Dock.Right);
        save.IsDefault = true;
        save.Click += (_, _) => Save();
        // Docked right after Save, so it stands to Save's left.
        Add("Cancel", Dock.Right).Click += (_, _) => Window.Close();
        bar.Children.Add(note);
        Grid.SetRow(bar, 1);
        Grid.SetColumnSpan(bar, 2);
        grid.Children.Add(bar);
        Window.Content = grid;

        list.SelectionChanged += (_, _) => ShowSelected();
        // Hidden from capture like the panel, once the native window exists.
        Window.SourceInitialized += (_, _) => HiddenFromCapture.Hide(Window);
        // Cancelling here stops ReadAll before its next file and makes an awaited read or
        // conversion throw OperationCanceledException, which Read swallows.
        Window.Closed += (_, _) => { stop.Cancel(); OnClose?.Invoke(); };
    }

    public void Show()
    {
        // Refresh runs before the selection is set, because it fills the list that index 0
        // selects. The reads start without being awaited; each one refreshes the window itself.
        Refresh();
        list.SelectedIndex = 0;
        Window.Show();
        Window.Activate();
        _ = ReadAll();
    }

    /// <summary>One file at a time: reading a scan is OCR, page after page.</summary>
    async Task ReadAll()
    {
        // Iterates a copy, because Delete can remove entries from the list while a read is being
        // awaited.
        foreach (var entry in entries.ToList())
        {
            if (stop.IsCancellationRequested) return;
            await Read(entry);
        }
    }

    async Task Read(Entry entry)
    {
        // The path of the text made from this file in the project folder. In review mode an
        // existing one is shown as it is, instead of converting the file again.
        var made = Converter.MarkdownPath(entry.Name, folder);
        try
        {
            // Three sources, in this order: in review mode, the text already saved beside the
            // file; for a file the converter reads as it is, its own text; for anything else, a
            // conversion on a worker thread.
            if (!copy && File.Exists(made)) entry.Markdown = await File.ReadAllTextAsync(made, stop.Token);
            else if (Converter.ReadsAsIs(entry.Path)) entry.Markdown = await File.ReadAllTextAsync(entry.Path, stop.Token);
            else
            {
                entry.Status = "Reading…";
                Refresh();
                // Progress arrives on the worker thread and is posted to the window's dispatcher,
                // because the entry's status and the list belong to the UI thread. With a total of
                // 5 after page 2, the status reads "Reading page 2 of 5…"; a single-page file just
                // shows "Reading…".
                var result = await Task.Run(() => Converter.Convert(entry.Path, (done, total) => Window.Dispatcher.BeginInvoke(() =>
                {
                    entry.Status = total > 1 ? $"Reading page {done} of {total}…" : "Reading…";
                    Refresh();
                }), stop.Token), stop.Token);
                (entry.Markdown, entry.Note) = (result.Markdown, result.Note);
            }
            entry.Status = $"{entry.Markdown.Length:N0} characters of text";
        }
        catch (OperationCanceledException) { return; }
        catch (Converter.Failure failure) { (entry.Failed, entry.Status) = (true, failure.Message); }
        catch (Exception error)
        {
            // Only the file's extension goes into the log, not its name.
            ErrorLog.Record("import " + Documents.Ext(entry.Name) + ": " + error.GetType().Name + " " + error.Message);
            (entry.Failed, entry.Status) = (true, "Can’t read this file — it may be damaged or locked");
        }
        // A cancelled read returns above without reaching this line, so only reads that actually
        // ended count toward enabling Save.
        entry.Done = true;
        Refresh();
    }

    /// <summary>The list and buttons as the entries stand now, keeping the selection.</summary>
    void Refresh()
    {
        // The selection is restored after the list is rebuilt, clamped to the last entry; with no
        // entries left it becomes -1 and nothing is shown.
        var selected = list.SelectedIndex;
        list.Items.Clear();
        foreach (var entry in entries)
        {
            var item = new StackPanel { Margin = new Thickness(6, 4, 6, 4) };
            item.Children.Add(new TextBlock { Text = entry.Name, FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            item.Children.Add(new TextBlock
            {
                Text = entry.Status, FontSize = 11, TextWrapping = TextWrapping.Wrap,
                Foreground = entry.Failed ? new SolidColorBrush(Color.FromRgb(0xC4, 0x2B, 0x1C)) : Brushes.Gray,
            });
            list.Items.Add(new ListBoxItem { Content = item, Tag = entry });
        }
        list.SelectedIndex = Math.Min(selected, entries.Count - 1);
        // Save waits for every file, then needs at least one good one. Of three files with one
        // failed, the other two are saved; if all three failed, the button stays off.
        save.IsEnabled = entries.All(e => e.Done) && entries.Any(e => !e.Failed);
        save.ToolTip = save.IsEnabled ? null : "Waiting for every file to be read";
        delete.IsEnabled = !deleteLocked && list.SelectedIndex >= 0;
        delete.ToolTip = deleteLocked ? "Stop the call first — its answers read these files" : "Delete the file and the text made from it from the project";
        ShowSelected();
    }

    void ShowSelected()
    {
        // The entry is carried in each item's Tag, so the preview follows the item rather than an
        // index. Until a file is read, its status stands in for the preview.
        var entry = (list.SelectedItem as ListBoxItem)?.Tag as Entry;
        preview.Text = entry?.Markdown ?? entry?.Status ?? "";
        note.Text = entry?.Note ?? "";
        delete.IsEnabled = !deleteLocked && entry != null;
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(folder);
            // Only entries read without failure are written, so failed files never reach the
            // folder. The folder is created first in case the project is new, and the text is
            // written as UTF-8 without a byte order mark.
            foreach (var entry in entries.Where(e => e.Done && !e.Failed))
            {
                // A text file is read as it is; anything else through the text made from it.
                if (!Converter.ReadsAsIs(entry.Path))
                    File.WriteAllText(Converter.MarkdownPath(entry.Name, folder), entry.Markdown, new UTF8Encoding(false));
                // In copy mode the original is copied in under its project name, replacing any
                // file of that name already there.
                if (copy) File.Copy(entry.Path, Path.Combine(folder, entry.Name), overwrite: true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // A failure stops the loop part way: files already written stay, the window stays open
            // and OnSave is not raised, so the user can try again.
            Alert.Show("Couldn’t save the files to " + KnowledgeBase.DisplayName(folder), error.Message, Window);
            return;
        }
        OnSave?.Invoke();
        Window.Close();
    }

    void Delete()
    {
        // Does nothing while a call holds the files or when nothing is selected.
        if (deleteLocked || (list.SelectedItem as ListBoxItem)?.Tag is not Entry entry) return;
        var ask = new Alert("Delete “" + entry.Name + "” from " + KnowledgeBase.DisplayName(folder) + "?",
            "The file and the text made from it are deleted; answers stop using them.") { Warning = true, Owner = Window };
        // Any result other than 0, the Delete button's, cancels.
        if (ask.Button("Delete", true).Button("Cancel").Run() != 0) return;
        try
        {
            // Both the project copy and its text are removed. File.Delete does nothing for a path
            // that doesn't exist, so a file with no text beside it is not an error.
            File.Delete(Path.Combine(folder, entry.Name));
            File.Delete(Converter.MarkdownPath(entry.Name, folder));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            Alert.Show("Couldn’t delete “" + entry.Name + "”", error.Message, Window);
            return;
        }
        // The entry leaves the list only after both deletes succeed; when none are left, the
        // window closes, which raises OnClose.
        entries.Remove(entry);
        OnDelete?.Invoke();
        if (entries.Count == 0) Window.Close();
        else Refresh();
    }
}
