/*
 * WPF helpers: an extension that gives a control tabular digits, and Popup, a wrapper around a
 * ComboBox. Popup stores each entry's title and caller tag in a private Item held in the
 * ComboBoxItem's Tag. The visible Content can then be replaced by a styled row (LockForPro,
 * MarkTeams) and later restored from that Item (Unlock). Add, AddSeparator, Clear and Select set
 * quiet around their changes, so Changed is raised only for selections the code didn't make
 * itself. The static helpers cast Tag to Item, so they only work on entries created by Add.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Belritra
{
    /// Switches a control to tabular numerals so every digit shares one
    /// advance width and changing values don't shift the layout.
    static class ControlExtensions
    {
        public static void FontFeatures(this System.Windows.Controls.Control c)
        {
            System.Windows.Documents.Typography.SetNumeralAlignment(c, System.Windows.FontNumeralAlignment.Tabular);
        }
    }

    /// Drop-down list of titled entries, each carrying an optional tag.
    sealed class Popup
    {
        /// Guards the selection-changed handler from firing while we're
        /// populating or re-selecting.
        bool quiet;

        /// The underlying drop-down list. Always shows the current selection.
        public readonly System.Windows.Controls.ComboBox Box = new System.Windows.Controls.ComboBox
        {
            MinWidth = 120
        };

        public event Action? Changed;  // current value changed (click or keyboard nav)
        public event Action? Opening;  // about to show

        public Popup(double minWidth = 120)
        {
            Box.MinWidth = minWidth;
            Box.SelectionChanged += (_, _) =>
            {
                // The type check also keeps Changed silent when the selection becomes null or
                // lands on a Separator.
                if (!quiet && Box.SelectedItem is System.Windows.Controls.ComboBoxItem) Changed?.Invoke();
            };
            Box.DropDownOpened += (_, _) => Opening?.Invoke();
        }

        public bool IsEnabled
        {
            get => Box.IsEnabled;
            set => Box.IsEnabled = value;
        }

        public object ToolTip
        {
            get => Box.ToolTip;
            set => Box.ToolTip = value;
        }

        public void Clear() { quiet = true; Box.Items.Clear(); quiet = false; }

        public System.Windows.Controls.ComboBoxItem Add(string title, object tag = null)
        {
            // Content starts as the plain title. Tag holds the Item, so the title and the caller's
            // tag survive after Content is swapped for a styled row.
            var item = new System.Windows.Controls.ComboBoxItem { Content = title, Tag = new Item { Title = title, Tag = tag } };
            quiet = true; Box.Items.Add(item); quiet = false;
            return item;
        }
        public void AddRange(System.Collections.Generic.IEnumerable<string> titles) { foreach (var t in titles) Add(t); }
        public void AddSeparator() { quiet = true; Box.Items.Add(new System.Windows.Controls.Separator()); quiet = false; }

        /// Pro-only entries: grey them out with an upgrade nudge as a tooltip.
        public static void LockForPro(System.Windows.Controls.ComboBoxItem item)
        {
            // The cast expects an entry made by Add. Any other ComboBoxItem has a Tag that isn't
            // an Item and fails here.
            var title = ((Item)item.Tag!).Title;
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = title + "   ", Foreground = System.Windows.Media.Brushes.Gray });
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Upgrade to Pro",
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x8A, 0x00)),
            });
            item.Content = row;
            // Disabling the entry is what stops it being chosen. The grey text and tooltip are
            // only visual.
            item.IsEnabled = false;
            item.ToolTip = "Available in Belritra Pro";
        }

        /// Teams-only entries: keep them selectable (so current
        /// selection shows) but mark them with the plan they need.
        public static void MarkTeams(System.Windows.Controls.ComboBoxItem item)
        {
            var title = ((Item)item.Tag!).Title;
            var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            row.Children.Add(new System.Windows.Controls.TextBlock { Text = title + "   " });
            row.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = "Teams",
                FontWeight = System.Windows.FontWeights.Bold,
                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xFF, 0x8A, 0x00)),
            });
            item.Content = row;
            // Unlike LockForPro, IsEnabled stays as it was, so the entry can still be selected and
            // shown as current.
            item.ToolTip = "Available on the Teams plan";
        }

        public static void Unlock(System.Windows.Controls.ComboBoxItem item)
        {
            // Rebuilds the plain title from the stored Item, which undoes either LockForPro or
            // MarkTeams.
            item.Content = ((Item)item.Tag!).Title;
            item.IsEnabled = true;
            item.ToolTip = null;
        }

        public System.Windows.Controls.ComboBoxItem ItemAt(int index)
        {
            // Returns null for an out-of-range index, and the cast below also gives null when the
            // slot holds a Separator.
            if (index < 0 || index >= Box.Items.Count) return null;
            return Box.Items[index] as System.Windows.Controls.ComboBoxItem;
        }
        public int SelectedIndex => Box.SelectedIndex;
        /// <summary>
        /// Both getters return null when nothing is selected.
        /// </summary>
        public string SelectedTitle => (Box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is Item i ? i.Title : null;
        public object SelectedTag => (Box.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag is Item i ? i.Tag : null;
        public static string TitleOf(System.Windows.Controls.ComboBoxItem item) => ((Item)item.Tag!).Title;
        public static object TagOf(System.Windows.Controls.ComboBoxItem item) => ((Item)item.Tag!).Tag;

        /// Titles of the entries in order, separators skipped.
        public List<string> Titles => Box.Items.OfType<System.Windows.Controls.ComboBoxItem>().Select(TitleOf).ToList();
        /// <summary>
        /// Counts separators too, so it can be larger than Titles.Count.
        /// </summary>
        public int Count => Box.Items.Count;
        public void Select(int index)
        {
            quiet = true;
            // Index -1 clears the selection. quiet keeps this programmatic change from raising
            // Changed.
            Box.SelectedIndex = index;
            quiet = false;
        }

        public void Select(string title)
        {
            // IndexOf searches every item, separators included, so the index matches Box
            // positions. With [A, Separator, B], Select("B") picks 2. If no title matches,
            // IndexOf(null) gives -1 and nothing changes. With duplicate titles, the first one
            // wins.
            var idx = Box.Items.IndexOf(Box.Items.OfType<System.Windows.Controls.ComboBoxItem>().FirstOrDefault(x => TitleOf(x) == title));
            if (idx >= 0) Select(idx);
        }

        /// <summary>
        /// Title defaults to an empty string, and Tag is whatever the caller passed to Add.
        /// </summary>
        sealed class Item { public string Title = ""; public object Tag; }
    }
}
