namespace Belritra;

/// Tools for reading column-aware document layouts. When a column gutter
/// exists, lines are assigned to left/right columns and re-flowed
/// independently. When no clear gutter is detected, lines are merged into
/// rows on vertical overlap and stitched into paragraphs on paragraph gaps.
/// Cells within a row are emitted with multi-space gaps between them.
public static class Layout
{
	/// One positioned text fragment: the unit of text extraction.
	public sealed record Line(string Text, Rect Rect);

	/// Axis-aligned rectangle in layout coordinates.
	public readonly record struct Rect(double X, double Y, double Width, double Height)
	{
		public double MinX => X;
		public double MaxX => X + Width;
		public double MinY => Y;
		public double MaxY => Y + Height;
		public double MidY => Y + Height / 2;

		public Rect Union(Rect o)
		{
			var minX = Math.Min(MinX, o.MinX);
			var minY = Math.Min(MinY, o.MinY);
			return new Rect(minX, minY,
				Math.Max(MaxX, o.MaxX) - minX,
				Math.Max(MaxY, o.MaxY) - minY);
		}
	}

	private static readonly HashSet<char> Bullets =
		new() { '•', '▪', '◦', '●', '■', '–', '—', '·' };

	/// Render collected lines as Markdown. Detects single- and two-column
	/// layouts; a column-spanning line (intro paragraph above a side-by-
	/// side element) flushes both columns on either side of it.
	public static string Markdown(IEnumerable<Line> input)
	{
		// Only spaces and tabs are trimmed, so a line holding other whitespace is kept.
		var all = input.Where(l => l.Text.Trim(' ', '\t').Length > 0).ToList();
		if (all.Count == 0) return "";

		var rows = new List<Row>();
		if (Gutter(all) is { } g)
		{
			var left = new List<Line>();
			var right = new List<Line>();
			void Flush()
			{
				rows.AddRange(Rows(left));
				rows.AddRange(Rows(right));
				left = new();
				right = new();
			}
			// Lines that fit wholly on one side are buffered per column. A straddling line emits
			// the whole left column, then the right, then itself, so each band between spanning
			// lines reads column by column.
			foreach (var l in all.OrderByDescending(l => l.Rect.MidY))
			{
				if (l.Rect.MaxX <= g) left.Add(l);
				else if (l.Rect.MinX >= g) right.Add(l);
				else
				{
					Flush();
					rows.AddRange(Rows([l]));
				}
			}
			Flush();
		}
		else
		{
			rows = Rows(all);
		}
		return Paragraphs(rows);
	}

	/// Pick the most plausible vertical gutter. For each candidate x (in the
	/// central 50% of the page), require at least three lines on each side
	/// and a median line width of at least half the column width per side.
	/// Among passing candidates, prefer the fewest straddling lines, then the
	/// most central one. Returns null if best still carries too many
	/// straddling lines.
	public static double? Gutter(IReadOnlyList<Line> lines)
	{
		(double x, int straddling)? best = null;
		// Candidates are fractions from 0.25 to 0.75, so rects are expected in coordinates
		// normalised to a page width of 1. A line's width is compared against x as the left column
		// width.
		for (int n = 25; n <= 75; n++)
		{
			var x = n / 100.0;
			int straddling = lines.Count(l => l.Rect.MinX < x && l.Rect.MaxX > x);
			var lefts = lines.Where(l => l.Rect.MaxX <= x).ToList();
			var rights = lines.Where(l => l.Rect.MinX >= x).ToList();
			if (lefts.Count < 3 || rights.Count < 3) continue;
			/* The median line per side must cover at least half of the
			   column width; otherwise the "gutter" is just a hairline rule,
			   a logo edge, or blank space on a single-column page. */
			if (Median(lefts.Select(l => l.Rect.Width)) < x * 0.5) continue;
			if (Median(rights.Select(l => l.Rect.Width)) < (1 - x) * 0.5) continue;
			if (best is null || straddling < best.Value.straddling
				|| (straddling == best.Value.straddling
					&& Math.Abs(x - 0.5) < Math.Abs(best.Value.x - 0.5)))
				best = (x, straddling);
		}
		// At most 20% of all lines may straddle the chosen gutter. For example, 50 lines allow 10.
		return best is not null && best.Value.straddling <= lines.Count * 0.2
			? best.Value.x
			: null;
	}

	/// Sort the values and take the middle one.
	private static double Median(IEnumerable<double> values)
	{
		var sorted = values.OrderBy(v => v).ToList();
		// An even count yields the upper middle value. An empty input yields 0.
		return sorted.Count == 0 ? 0 : sorted[sorted.Count / 2];
	}

	/// Group lines into rows by vertical overlap (more than 50% of the
	/// shorter height). Each row keeps its cells so tables and multi-line
	/// source code stay column-aligned.
	private static List<Row> Rows(List<Line> lines)
	{
		var rows = new List<Row>();
		foreach (var l in lines.OrderByDescending(l => l.Rect.MidY))
		{
			if (rows.Count > 0)
			{
				var last = rows[^1].Rect;
				var lapH = Math.Min(last.MaxY, l.Rect.MaxY) - Math.Max(last.MinY, l.Rect.MinY);
				// Shorter heights 10 and 12 need more than 5 of overlap. The row rect grows by
				// union, so later lines are tested against the merged extent.
				if (lapH > Math.Min(last.Height, l.Rect.Height) * 0.5)
				{
					rows[^1].Cells.Add(l);
					rows[^1].Rect = last.Union(l.Rect);
					continue;
				}
			}
			rows.Add(new Row([l], l.Rect));
		}
		return rows;
	}

	/// A horizontal row of text. The row's text joins cells with a wide gap so
	/// table columns stay readable after layout flattening.
	private sealed class Row
	{
		public List<Line> Cells;
		public Rect Rect;
		public Row(List<Line> cells, Rect rect) { Cells = cells; Rect = rect; }

		public string Text => string.Join("   ",
			Cells.OrderBy(c => c.Rect.MinX).Select(c => c.Text.Trim(' ', '\t')));
	}

	/// Stitch rows into paragraphs. A row starts a new paragraph on a large
	/// vertical gap, after a short row that doesn't reach the width typical
	/// of body text, or when it doesn't sit below the previous row. Bullet
	/// and multi-cell rows are joined with line breaks; other continuation
	/// rows are joined with single spaces, joining hyphenated words broken
	/// across visual rows.
	private static string Paragraphs(List<Row> rows)
	{
		var outList = new List<string>();
		string current = "";
		Row? prev = null;
		bool prevMulti = false;
		var widths = rows.Select(r => r.Rect.Width).OrderBy(w => w).ToList();
		// Upper median of row widths. It is 0 when there are no rows, and then no row counts as
		// short.
		var typicalWidth = widths.Count == 0 ? 0 : widths[widths.Count / 2];
		void EndParagraph()
		{
			if (current.Length > 0) outList.Add(current);
			current = "";
		}
		foreach (var r in rows)
		{
			var text = r.Text;
			bool multi = r.Cells.Count > 1;

			// Bullets at row start become markdown list markers.
			bool isBullet = false;
			// The dash characters are in Bullets too, so rows starting with them become list
			// items.
			if (text.Length > 0 && Bullets.Contains(text[0]))
			{
				text = "- " + text[1..].Trim(' ', '\t');
				isBullet = true;
			}

			var gap = prev == null ? 0 : prev.Rect.MinY - r.Rect.MaxY;
			var avgH = Math.Min(prev?.Rect.Height ?? r.Rect.Height, r.Rect.Height);
			// True only when the row's top lies below the previous row's bottom plus 10% of its
			// height. Y grows upward, so rows ordered by descending MidY read top-down.
			bool indented = prev == null || r.Rect.MaxY < prev.Rect.MinY + prev.Rect.Height * 0.1;
			if (current.Length == 0) current = text;
			else if (gap > avgH * 0.9 || !indented || (prev != null && prev.Rect.Width < typicalWidth * 0.6)) { EndParagraph(); current = text; }
			else if (isBullet || multi || prevMulti) current += "\n" + text;
			else
			{
				// Join a word broken across rows with a hyphen at the
				// line end.
				if (current.EndsWith('-') && current.Length >= 2
					&& char.IsLetter(current[^2]) && text.Length > 0
					&& char.IsLower(text[0]))
					current = current[..^1] + text;
				else
					current += " " + text;
			}
			prevMulti = multi;
			prev = r;
		}
		EndParagraph();
		return string.Join("\n\n", outList);
	}
}
