/*
 * Turns SRT or WebVTT captions into paragraphs, each with a bracketed start time and an optional
 * speaker. Markdown parses timed blocks into cues, lets NamesInText take speakers from "Name:"
 * prefixes when no voice tags exist, then drops repeated lines and merges one speaker's lines
 * within a minute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Belritra {

/// Captions as a reading: cue tags stripped, repeats removed.
public static class Subtitles {
    public static readonly HashSet<string> Types = ["srt", "vtt"];
    static readonly Regex Voice = new(@"<v(\.[^ >]*)?\s+([^>]+)>", RegexOptions.Compiled);
    static readonly Regex VoicePrefix = new(@"^<v(\.[^ >]*)?\s+", RegexOptions.Compiled);
    static readonly Regex Tag = new(@"<[^>]*>", RegexOptions.Compiled);
    static readonly Regex Spaces = new(@"\s+", RegexOptions.Compiled);
    static readonly Regex NamePattern = new(@"^([^:.!?,]{1,40}):\s+", RegexOptions.Compiled);

    sealed class Cue {
        public double Start;
        public string Speaker;
        public List<string> Lines = [];
    }

    public static string Markdown(string text) {
        var cues = new List<Cue>();

        // Blocks are separated by lines holding only spaces or tabs; a block without a "-->" line
        // is skipped.
        foreach (var block in Regex.Split(text.Replace("\r\n", "\n").Replace("\r", "\n"), @"\n[ \t]*\n")) {
            var lines = block.Split('\n');
            var arrow = Array.FindIndex(lines, l => l.Contains("-->"));
            if (arrow < 0) continue;
            // Only the text before "-->" is parsed, so "00:01:02,500 --> …" gives 62.5.
            var start = Seconds(lines[arrow].Split("-->")[0]);
            if (start == null) continue;
            string speaker = null;
            var cueLines = new List<string>();

            foreach (var raw in lines.Skip(arrow + 1)) {
                var l = raw;
                var v = Voice.Match(l);
                if (v.Success)
                    speaker = VoicePrefix.Replace(v.Value, "")[..^1].Trim(' ', '\t');
                l = Tag.Replace(l, "");
                // Entities are decoded after tags are stripped, so "&lt;" survives as a literal
                // "<".
                l = Spaces.Replace(Markup.DecodeEntities(l), " ").Trim(' ', '\t');
                if (l.Length > 0) cueLines.Add(l);
            }

            if (cueLines.Count > 0)
                cues.Add(new() { Start = start.Value, Speaker = speaker, Lines = cueLines });
        }

        // Runs before deduplication so that speakers found in text also split blocks and keys.
        NamesInText(cues);

        // Playback repeats everything it displayed: lines persisting across cues, and roll-up captions that
        // regrow a line already on screen. "agreement" → "agreement was" is a clean superset; what was read stays.
        var blocks = new List<(double Start, string Speaker, List<string> Lines)>();
        var recent = new List<string>();

        foreach (var c in cues)
            foreach (var raw in c.Lines) {
                // Pairing speaker with text keeps the same words from two speakers from counting
                // as a repeat.
                var key = c.Speaker + "\x01" + raw;
                if (recent.Contains(key)) continue; // repeated among the last three lines — that's a roll

                // The 60 seconds are measured from the block's first cue, not its latest.
                var same = blocks.Count > 0 && blocks[^1].Speaker == c.Speaker && c.Start - blocks[^1].Start < 60;

                if (same && blocks[^1].Lines.Count > 0
                    && raw.StartsWith(blocks[^1].Lines[^1], StringComparison.Ordinal))
                    blocks[^1].Lines[^1] = raw;
                else if (same)
                    blocks[^1].Lines.Add(raw); // the speaker is mid-utterance
                else
                    blocks.Add((c.Start, c.Speaker, [raw]));

                recent = recent.Append(key).TakeLast(3).ToList();
            }

        // Even with no cues the result is "\n".
        return string.Join("\n\n",
            blocks.Select(p => "[" + Clock(p.Start) + "] " + (p.Speaker == null ? "" : p.Speaker + ": ")
                             + string.Join(" ", p.Lines))) + "\n";
    }

    /// Speakers written as "Name: text" at the start of cues, taken only when most cues carry one.
    static void NamesInText(List<Cue> cues) {
        if (cues.Count == 0 || cues.Any(c => c.Speaker != null)) return; // the player already knows who spoke
        var names = cues.Select(c => {
            if (c.Lines.Count == 0) return null;
            var m = NamePattern.Match(c.Lines[0]);
            if (!m.Success) return null;
            var n = m.Value.Trim();
            // A match such as "Ann: " trims to "Ann:" and loses its colon.
            return n[..^1].Trim();
        }).ToList();

        var hits = names.Where(n => n != null).ToList();
        // At least half the cues must match: of 10 cues, 5 matches pass and 4 do not.
        if (hits.Count * 2 < cues.Count || hits.Distinct().Count() > 20) return;
        for (var i = 0; i < cues.Count; i++) {
            var name = names[i];
            if (name == null) continue;
            cues[i].Speaker = name;
            cues[i].Lines[0] = NamePattern.Replace(cues[i].Lines[0], "");
            // Stripping the prefix can empty the first line, which is then dropped.
            cues[i].Lines = cues[i].Lines.Where(l => l.Length > 0).ToList();
        }
    }

    static double? Seconds(string s) {
        // Commas become dots so SRT and VTT fractions parse alike; three parts include hours.
        var parts = s.Trim(' ', '\t').Replace(",", ".").Split(':', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length is < 2 or > 3) return null;
        var t = 0.0;

        foreach (var part in parts) {
            // Float parsing tolerates surrounding whitespace, so the Trim check rejects "01: 02".
            if (!double.TryParse(part, System.Globalization.NumberStyles.Float,
                                 System.Globalization.CultureInfo.InvariantCulture, out var v)
                || part.Trim() != part)
                return null;

            // "01:02:03.5" gives (1*60+2)*60+3.5 = 3723.5.
            t = t * 60 + v;
        }

        return t;
    }

    static string Clock(double t) {
        var s = (int)t;
        // Fractions are cut: 62.5 gives "01:02", 3723.5 gives "1:02:03".
        return s < 3600 ? $"{s / 60:00}:{s % 60:00}" : $"{s / 3600}:{s / 60 % 60:00}:{s % 60:00}";
    }
}

}
