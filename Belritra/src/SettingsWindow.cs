using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Belritra;

/// Settings in a window of their own, placed beside the tray panel. Main rows
/// form a grid whose label column is as wide as the widest label. A "More
/// settings" toggle shows or hides less-used rows in the same grid. Those rows
/// are created once and only shown or hidden, never rebuilt. When the window is
/// taller than the work area, it scrolls inside it.
sealed class SettingsWindow {
	/// A settings row: a title, its controls, an optional icon glyph, and the
	/// index of the view that stretches.
	public sealed record Row(string Title, UIElement[] Views, string? Icon = null, int Stretch = 0);

	public readonly Window Window;
	readonly Grid grid;
	readonly StackPanel content = new();
	readonly Button moreButton;
	readonly TextBlock moreChevron = new() {
		FontFamily = IconFont, FontSize = 10, VerticalAlignment = VerticalAlignment.Center, Margin = new(0, 1, 6, 0),
	};
	readonly TextBlock summary;

	/// Icon font for the row icons and the toggle chevron.
	static readonly FontFamily IconFont = Glyph.Font;
	static readonly Brush TitleGrey = Brushes.Gray;
	static readonly Brush LineGrey = new SolidColorBrush(Color.FromRgb(168, 168, 168));
	static readonly Brush LinkBlue = new SolidColorBrush(Color.FromRgb(0, 103, 192));
	const double MinWidth = 440, RowHeight = 24;

	/// More settings rows with their titles; separators have no title.
	readonly List<(UIElement[] Row, string? Title)> moreRows = [];
	/// Titles of rows that are hidden.
	readonly HashSet<string> hiddenTitles = [];
	bool moreOpen;

	public SettingsWindow(List<Row> main, List<(string Name, List<Row> Rows)> more, string moreSummary) {
		grid = new Grid { Margin = new Thickness(20, 18, 20, 4) };
		Window = new Window {
			Title = "Belritra Settings", Width = MinWidth, SizeToContent = SizeToContent.Manual,
			ResizeMode = ResizeMode.NoResize, Topmost = true, ShowInTaskbar = false,
		};
		grid.ColumnDefinitions.Add(new() { Width = new(18) });                            // icons
		grid.ColumnDefinitions.Add(new() { Width = GridLength.Auto });                        // labels
		grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });            // controls

		foreach (Row row in main) {
			TextBlock icon = new() {
				Text = row.Icon ?? "", FontFamily = IconFont, FontSize = 13, Foreground = TitleGrey,
				HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
			};
			Grid controls = new() { VerticalAlignment = VerticalAlignment.Center };
			// Stretch puts a child alone in a star column; every column reserves
			// 8 on its right except the last.
			for(int i = 0; i < row.Views.Length; i++) {
				bool stretch = i == row.Stretch;
				controls.ColumnDefinitions.Add(new() { Width = stretch ? new(1, GridUnitType.Star) : GridLength.Auto });
				UIElement elem = row.Views[i];
				if (elem is FrameworkElement fe) {
					fe.VerticalAlignment = VerticalAlignment.Center;
					// A default margin counts as unset, so margins given by the caller are kept.
					// Only the last view gets no right gap.
					if (fe.Margin == default) fe.Margin = new(0, 0, i == row.Views.Length - 1 ? 0 : 8, 0);
					if (stretch) {
						fe.HorizontalAlignment = HorizontalAlignment.Stretch;
						// Caps any larger minimum at 120 so the stretching control can still
						// shrink in narrow rows; a minimum already under 120 stays as it is.
						fe.MinWidth = Math.Min(fe.MinWidth, 120);
					}
				}
				// the stretching child is wrapped so it fills its column instead of sizing the column to itself
				UIElement cell = stretch ? new StretchHost { Child = elem } : elem;
				Grid.SetColumn(cell, i); controls.Children.Add(cell);
			}
			AddRow(icon, Title(row.Title), controls);
		}

		// unlabeled rule above the More settings toggle
		AddLine(null);
		moreButton = new Button {
			Background = Brushes.Transparent, BorderThickness = new(0), Padding = new(0),
			Cursor = System.Windows.Input.Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Left,
			Foreground = LinkBlue, Template = FlatTemplate(),
		};
		StackPanel moreHead = new() { Orientation = Orientation.Horizontal };
		moreHead.Children.Add(moreChevron);
		moreHead.Children.Add(new TextBlock { Text = "More settings", Foreground = LinkBlue });
		moreButton.Content = moreHead;
		moreButton.Click += (_, _) => {
			moreOpen = !moreOpen;
			ErrorLog.Action("More settings " + (moreOpen ? "open" : "closed"));
			ApplyMore();
			Refit();
		};
		MergedRow(moreButton, new(0, 2, 0, 2));

		summary = new TextBlock {
			Text = moreSummary, FontSize = 11, Foreground = TitleGrey,
			TextWrapping = TextWrapping.Wrap,
		};
		MergedRow(summary, new(0, 0, 0, 4));

		// More rows stay in the grid; only their visibility is managed.
		for (int g = 0; g < more.Count; g++) {
			// Groups after the first get a labeled separator. The first group sits right under the
			// toggle.
			if (g > 0) moreRows.Add((AddLine(more[g].Name), null));
			foreach (Row row in more[g].Rows) {
				WrapPanel controls = new() { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
				foreach (UIElement elem in row.Views) {
					if (elem is FrameworkElement fe) {
						if (fe.Margin == default) fe.Margin = new(0, 0, 8, 0);
						fe.VerticalAlignment = VerticalAlignment.Center;
					}
					controls.Children.Add(elem);
				}
				moreRows.Add((AddRow(null, Title(row.Title), controls), row.Title));
			}
		}
		TextBlock version = new() {
			Text = "Belritra " + Updates.Current + " for Windows",
			FontSize = 10, Foreground = Brushes.Silver,
			HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 0, 10, 4),
		};

		content.Children.Add(grid);
		content.Children.Add(version);
		// vertical only, so the content keeps the window's width
		Window.Content = new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		ApplyMore();

		// Never destroyed; closing only hides the window.
		Window.Closing += (_, e) => {
			// Cancelling keeps the same Window object for the next Place.
			e.Cancel = true;
			Window.Hide();
		};
		// kept out of screen captures
		Window.SourceInitialized += (_, _) => HiddenFromCapture.Hide(Window);
		// topmost only while the application is active
		System.Windows.Application.Current.Activated += (_, _) => Window.Topmost = true;
		System.Windows.Application.Current.Deactivated += (_, _) => Window.Topmost = false;
	}
	public bool IsVisible => Window.IsVisible;

	static TextBlock Title(string text) => new() {
		Text = text, Foreground = TitleGrey, VerticalAlignment = VerticalAlignment.Center,
		Margin = new(8, 0, 14, 0),
	};

	UIElement[] AddRow(UIElement? icon, UIElement title, FrameworkElement controls) {
		int r = grid.RowDefinitions.Count;
		grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
		controls.MinHeight = RowHeight; controls.Margin = new(0, 5, 0, 5);
		List<UIElement> cells = [];
		if (icon is not null) cells.Add(icon); // the icon takes the first column
		cells.Add(title);
		cells.Add(controls);
		for (int i = 0; i < cells.Count; i++) {
			// Without an icon the title still goes in the label column, one to the right.
			Grid.SetRow(cells[i], r); Grid.SetColumn(cells[i], icon is null ? i + 1 : i);
			grid.Children.Add(cells[i]);
		}
		return [.. cells];
	}

	void MergedRow(FrameworkElement view, Thickness margin) {
		int r = grid.RowDefinitions.Count;
		grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
		view.Margin = margin;
		Grid.SetRow(view, r); Grid.SetColumnSpan(view, 3);
		grid.Children.Add(view);
	}

	/// Separator: a thin horizontal rule, labeled when a title is given. A null
	/// title is unlabeled, used alone above the More settings toggle.
	UIElement[] AddLine(string? title) {
		Border Line() => new() { Height = 1, Background = new SolidColorBrush(Color.FromRgb(221, 221, 221)), VerticalAlignment = VerticalAlignment.Center };

		FrameworkElement head;
		if (title is not null) {
			Grid lineRow = new() { Height = 1, ClipToBounds = false };
			// 18 matches the icon column, and the label's left margin of 8 matches Title's, so
			// separator labels line up with row titles.
			lineRow.ColumnDefinitions.Add(new() { Width = new(18) });                    // lead-in
			lineRow.ColumnDefinitions.Add(new() { Width = GridLength.Auto });        // label
			lineRow.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });

			Border left = Line();
			TextBlock lineLabel = new() {
				Text = title.ToUpperInvariant(), FontSize = 10, FontWeight = FontWeights.SemiBold,
				Foreground = LineGrey, Margin = new(8, -10, 8, -10),
				VerticalAlignment = VerticalAlignment.Center,
			};
			Border right = Line();
			Grid.SetColumn(lineLabel, 1); Grid.SetColumn(right, 2);
			lineRow.Children.Add(left); lineRow.Children.Add(lineLabel); lineRow.Children.Add(right);

			head = lineRow;
		} else {
			head = Line();
		}
		// 4 above and below the plain rule; 10 above and 2 below a labeled one
		MergedRow(head, title is null ? new(0, 4, 0, 4) : new(0, 10, 0, 2));
		return [head];
	}

	static ControlTemplate FlatTemplate() {
		ControlTemplate t = new(typeof(Button));
		FrameworkElementFactory presenter = new(typeof(ContentPresenter));
		FrameworkElementFactory border = new(typeof(Border));
		// A transparent brush, unlike none, keeps the whole flat button clickable.
		border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		border.AppendChild(presenter);
		t.VisualTree = border;
		return t;
	}
	/// Hides or shows one More settings row by title; nothing happens unless the
	/// state actually changes.
	public void SetRow(string title, bool hidden) {
		// Contains already equals the wanted state, so the layout is left alone.
		if (hiddenTitles.Contains(title) == hidden) return;
		if (hidden) hiddenTitles.Add(title); else hiddenTitles.Remove(title);
		ApplyMore();
		Refit();
	}

	void ApplyMore() {
		foreach ((UIElement[] row, string? title) in moreRows) {
			// Separators have no title and follow only the open state.
			bool show = moreOpen && (title is null || !hiddenTitles.Contains(title));
			foreach (UIElement elem in row) elem.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
		}
		summary.Visibility = moreOpen ? Visibility.Collapsed : Visibility.Visible;
		// ChevronDown when open, ChevronRight when closed
		moreChevron.Text = moreOpen ? "\uE70D" : "\uE76C";
		// Reports the expanded state to UI Automation.
		System.Windows.Automation.AutomationProperties.SetItemStatus(moreButton, moreOpen ? "Expanded" : "Collapsed");
	}

	/// Content width unbounded with every row shown — the width the window
	/// grows to for More settings. Capped by the work area.
	double FullWidth() {
		bool wasOpen = moreOpen;
		moreOpen = true;
		ApplyMore();
		List<string> hidden = [.. hiddenTitles];
		hiddenTitles.Clear(); // worst case: every hideable row comes back
		ApplyMore();
		grid.Measure(new(double.PositiveInfinity, double.PositiveInfinity));
		double wanted = grid.DesiredSize.Width + Chrome().Width;
		// Restores the hidden titles and the open state before returning, so measuring leaves no
		// visible change.
		hiddenTitles.UnionWith(hidden);
		moreOpen = wasOpen;
		ApplyMore();
		// For example, a wanted 380 gives 440 and a wanted 2000 on a 1920-wide work area gives
		// 1920.
		return Math.Max(MinWidth, Math.Min(wanted, SystemParameters.WorkArea.Width));
	}

	/// Content height with the current rows, measured at the window's actual
	/// content width, since wrapping rows depend on that width. Capped by the
	/// work area.
	double FittedHeight() {
		Size chrome = Chrome();
		// Forces a fresh measure even when the constraint matches the last one.
		content.InvalidateMeasure();
		content.Measure(new(Window.Width - chrome.Width, double.PositiveInfinity));
		// Rounded up so the window is never a fraction shorter than its content, which would bring
		// up the scroll bar.
		double wanted = Math.Ceiling(content.DesiredSize.Height) + chrome.Height;
		return Math.Min(wanted, SystemParameters.WorkArea.Height);
	}

	/// Non-client border + title bar as a logical-pixel delta, measured from the
	/// live window. Falls back to 16 x 40 when the rects can't be read.
	Size Chrome() {
		// EnsureHandle creates the handle even before the first Show, so the rects can be read
		// when placing a window that was never shown.
		IntPtr hwnd = new System.Windows.Interop.WindowInteropHelper(Window).EnsureHandle();
		// The client rect starts at 0,0, so Right and Bottom are the client size. Window size
		// minus client size is the frame in physical pixels. At 150% scaling, 24 extra pixels of
		// width gives 16.
		if (Native.GetWindowRect(hwnd, out var w) && Native.GetClientRect(hwnd, out var c) && c.Bottom > 0 && c.Right > 0) {
			DpiScale dpi = VisualTreeHelper.GetDpi(Window);
			double cw = (w.Right - w.Left - c.Right) / dpi.DpiScaleX;
			double ch = (w.Bottom - w.Top - c.Bottom) / dpi.DpiScaleY;
			if (cw >= 0 && ch > 0) return new(cw, ch);
		}
		return new(16, 40);
	}

	/// Opens just left of the tray panel with its top at the panel's top,
	/// clamped to the work area. If there's no room on the left, it moves to the
	/// right. Sized from content first — width and height both — then placed.
	public void Place(Rect panel) {
		// Opening the window again starts with More settings collapsed. A window that is already
		// showing keeps its state.
		if (!Window.IsVisible && moreOpen) { moreOpen = false; ApplyMore(); }
		// The width is always the worst case with every row shown, so toggling More settings or
		// hiding a row later only changes the height, which is all Refit touches.
		Window.Width = FullWidth();
		Rect work = SystemParameters.WorkArea;
		// height from the content at the new width; re-fitted through Refit on a
		// toggle while shown
		double height = FittedHeight();
		Window.Height = height;
		double left = panel.Left - Window.Width - 12;
		// With no room on the left, e.g. panel.Left 300 and width 440, it goes 12 right of the
		// panel, pulled back so its right edge stays in the work area.
		if (left < work.Left) left = Math.Min(panel.Right + 12, work.Right - Window.Width);
		Window.Left = Math.Max(work.Left, left);
		// top on the panel, clamped to the visible work area
		Window.Top = Math.Min(Math.Max(panel.Top, work.Top), work.Bottom - height);
	}

	/// Re-seat the height and top edge after the layout changes while the
	/// window is up: toggling More settings, or a row hiding. Growing past the
	/// work area clamps there and scrolls inside instead.
	void Refit() {
		if (!Window.IsVisible) return;
		Rect work = SystemParameters.WorkArea;
		double height = FittedHeight();
		Window.Height = height;
		// Keeps the current top unless the new bottom passes the work area. Height is capped at
		// the work area, so the top never goes above it.
		Window.Top = Math.Min(Math.Max(Window.Top, work.Top), work.Bottom - height);
	}

	/// Arranges its child at the full size it is given and reports no width in
	/// measure, so the child fills its star column.
	sealed class StretchHost : Decorator {
		protected override Size MeasureOverride(Size constraint) {
			if (Child is null) return default;
			// An unbounded width is measured as 0 so the child cannot widen its column; only its
			// height is reported back.
			Child.Measure(new(double.IsInfinity(constraint.Width) ? 0 : constraint.Width, constraint.Height));
			// Reporting zero width leaves the star column's width to the grid, so the child takes
			// whatever is left rather than its own natural width.
			return new(0, Child.DesiredSize.Height);
		}
		protected override Size ArrangeOverride(Size arrangeSize) {
			Child?.Arrange(new(arrangeSize));
			return arrangeSize;
		}
	}
}
