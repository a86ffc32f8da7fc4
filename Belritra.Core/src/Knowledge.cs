using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Content;

namespace Belritra;

/// One piece of knowledge: its source, its text and its words for retrieval.
public sealed record Chunk(string Source, string Text, HashSet<string> Words);

/// A row of a table, kept whole: its key and all its fields.
public sealed class TableRow
{
	public string File { get; }
	public string Key { get; }
	public string KeyNorm { get; }
	public List<(string Label, string Value)> Fields { get; }
	public DateTime Modified { get; }

	public TableRow(string file, string key, string keyNorm, List<(string Label, string Value)> fields, DateTime modified)
	{
		File = file;
		Key = key;
		KeyNorm = keyNorm;
		Fields = fields;
		Modified = modified;
	}

	/// <summary>
	/// Empty fields are left out, for example "A-12 — Price: 900k · Floor: 3"; a row with no filled
	/// field ends at the dash.
	/// </summary>
	public string Line => $"{Key} — " + string.Join(" · ", Fields.Where(f => f.Value.Length > 0).Select(f => $"{f.Label}: {f.Value}"));
	public string Source => $"{File} · {Key}";
}
