using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>Lines, partial text and optional plain-text saving for the current call.</summary>
public sealed class Transcript {
    public List<Line> Lines { get; } = new();
    public Dictionary<string, string> Partial { get; } = new();
    /// <summary>Replacements applied to every piece of incoming text.</summary>
    public List<(Regex Find, string Said)> Fixes = new();
    public int Call { get; private set; }
    public void SetHints(List<Hint> hints, int index, int call) {
        // Hints from an earlier call, or for an index no longer in Lines, are dropped. An empty
        // list never overwrites existing hints.
        if (call != Call || index < 0 || index >= Lines.Count || hints.Count == 0) { return; }
        Lines[index].Hints = hints;
        OnChange?.Invoke();
    }
    public Action OnChange;
    public Action<Line> OnFinal;

    private string filePath;
    private string stamp = "";

    public void Begin() {
        // Bumping the call number makes SetHints reject hints meant for the call before.
        Call++;
        Lines.Clear();
        Partial.Clear();
        // Down to the second, so a call started in the same minute as the last one gets files of
        // its own.
        stamp = DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss", CultureInfo.InvariantCulture);
        filePath = null;
        if (!SaveTranscripts) { return; }
        try {
            Directory.CreateDirectory(Folder);
            filePath = Path.Combine(Folder, "Transcript " + stamp + ".txt");
            // The file is created empty up front; if that fails, filePath stays null and this call
            // is not saved.
            File.WriteAllText(filePath, "");
        } catch { filePath = null; }
    }
    /// <summary>Whether the automatic-answer setting is on.</summary>
    public static bool AutoAnswer => Defaults.GetBool("autoAnswer");
    /// <summary>Whether the text reads as a question: at least eight characters, and either a question mark at the end or a question word opening it.</summary>
    public static bool IsQuestion(string text) {
        string t = text.Trim().ToLowerInvariant();
        // Length counts text elements, so an accented letter or emoji counts once. Anything
        // shorter than eight, even "Why?", is not a question.
        if (new StringInfo(t).LengthInTextElements < 8) { return false; }
        if (t.EndsWith('?') || t.EndsWith('¿')) { return true; }
        var open = new StringBuilder();
        foreach (char c in t) {
            // Only the first run of letters, with hyphens inside it, counts as the opening word:
            // "¿qué tal estás" gives "qué", "est-ce que" gives "est-ce".
            if (char.IsLetter(c) || c == '-' && open.Length > 0) { open.Append(c); continue; }
            if (open.Length > 0) { break; }
        }
        return QuestionWords.Contains(open.ToString());
    }
    /// <summary>Words that open a question in several languages.</summary>
    private static readonly HashSet<string> QuestionWords = new() {
        "what", "how", "why", "when", "where", "who", "which", "can", "could", "would",
        "do", "does", "did", "is", "are", "will", "should", "have", "has", "may",
        "qué", "cómo", "cuándo", "dónde", "quién", "cuál", "cuánto",
        "wie", "was", "warum", "wann", "wo", "wer", "können",
        "quoi", "comment", "pourquoi", "quand", "où", "qui", "quel", "est-ce",
        "come", "perché", "quando", "dove", "chi", "quale",
        "como", "porque", "onde", "quem", "qual",
        "jak", "dlaczego", "kiedy", "gdzie", "kto", "czy",
        "що", "як", "чому", "коли", "де", "хто", "який", "яка", "які", "скільки", "чи",
        "что", "как", "почему", "зачем", "когда", "где", "кто", "какой", "какая", "какие", "сколько",
        "можно", "можете"
    };
    /// <summary>Whether a call's transcript is saved to a file.</summary>
    public static bool SaveTranscripts => Defaults.GetBool("saveTranscripts");
    /// <summary>Where transcripts and notes are saved.</summary>
    public static string Folder => Paths.Documents;
    public static bool ShowNotes => Defaults.GetBool("showNotes");
    public string SaveNotes(string text) {
        // Notes are not saved before Begin has run once.
        if (stamp.Length == 0) { return null; }
        try {
            Directory.CreateDirectory(Folder);
            string path = Path.Combine(Folder, "Notes " + stamp + ".md");
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        } catch { return null; }
    }
    /// <summary>Text arriving mid-sentence overwrites the same line; a final one settles it and opens the next.</summary>
    public void Update(string speaker, string text, bool isFinal) {
        string trimmed = text.Trim();
        // Dollar signs are doubled so the replacement is inserted literally rather than read as a
        // group reference. Fixes run in list order, each on the previous one's output.
        foreach (var (find, said) in Fixes) { trimmed = find.Replace(trimmed, said.Replace("$", "$$")); }
        if (isFinal) {
            // A final result always clears the live text, but an empty one adds no line.
            Partial.Remove(speaker);
            if (trimmed.Length > 0) {
                var line = new Line(DateTime.Now, speaker, trimmed);
                Lines.Add(line);
                Append(line);
                OnFinal?.Invoke(line);
            }
        } else {
            Partial[speaker] = trimmed;
        }
        OnChange?.Invoke();
    }

    private void Append(Line line) {
        // The path is read once, so the whole append uses the file chosen at entry even if Begin
        // clears the field meanwhile.
        string path = filePath;
        if (path == null) { return; }
        try {
            string who = SpeakerNames.Name(line.Speaker);
            // This local hides the field of the same name; it holds the line's time, not the
            // call's.
            string stamp = line.Time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            File.AppendAllText(path, $"[{stamp}] {who}: {line.Text}\r\n", new UTF8Encoding(false));
        } catch { }
    }
}

/// <summary>What each of the two speakers is called in the transcript, over their default names.</summary>
public static class SpeakerNames {
    private static string Key(string speaker) => speaker == "You" ? "nameYou" : "nameThem";
    /// <summary>The custom name set for the speaker, if any.</summary>
    public static string Custom(string speaker) => (Defaults.GetString(Key(speaker)) ?? "").Trim();
    /// <summary>The name shown for a speaker: the custom one on a Pro account when set, otherwise the default.</summary>
    public static string Name(string speaker) {
        // Without Pro the default is shown even if a custom name is stored.
        if (!ProAccount.IsPro) { return speaker; }
        string custom = Custom(speaker);
        return custom.Length == 0 ? speaker : custom;
    }
    public static void Set(string speaker, string name) {
        Defaults.Set(Key(speaker), name.Length > 40 ? name.Substring(0, 40) : name);
        // Setting the other speaker's name clears the used flag, so it survives the next call
        // start.
        if (speaker == "Them") { Defaults.Set("nameThemUsed", false); }
    }
    /// <summary>A custom name for the other speaker lasts for one call: it is cleared at the start of the call after that unless set again.</summary>
    public static void CallStarted() {
        // The first call start after a Set marks the name used; the one after that removes it.
        if (Defaults.GetBool("nameThemUsed")) { Defaults.Remove("nameThem"); }
        Defaults.Set("nameThemUsed", true);
    }
}

/// <summary>A stream the provider rejected, with the problem it reported and, for a rate limit, how long it asked to be left alone.</summary>
public sealed class StreamFailure : Exception {
    public int Kind { get; }
    public Problem Problem { get; }
    /// <summary>Seconds the provider asked to be left alone for, if it said.</summary>
    public int? RetryAfter { get; }
    public StreamFailure(int kind, Problem problem, int? retryAfter = null) : base(problem.Message) {
        Kind = kind;
        Problem = problem;
        RetryAfter = retryAfter;
    }
}
