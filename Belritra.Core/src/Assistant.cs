namespace Belritra;

/// <summary>
/// Asks the model for an answer to what was just said on the call, with the knowledge
/// base's table rows and passages as numbered sources, and writes the call's summary
/// and notes at the end.
/// </summary>
public sealed class Assistant
{
    /// <summary>The callbacks are the page's: the text to show, and whether it is final.</summary>
    public Action<string, bool>? OnUpdate;
    public KnowledgeBase? Knowledge;
    private CancellationTokenSource? request;
    /// <summary>What the page shows when a request can't start or fails.</summary>
    public Action<Problem>? OnProblem;
    /// <summary>The written notes, the path they were saved to (null when not saved) and
    /// a note about the save.</summary>
    public Action<string, string?, string>? OnNotes;

    public string Brief => Briefs.CurrentText;
    public AIProvider Provider => AIProviders.Selected;

    /// <summary>The model chosen in Settings for the selected provider.</summary>
    public string Model => Defaults.GetString("aiModel." + AIProviders.KeyID(Provider)) ?? "";

    /// <summary>When the latest answer was started; <c>MinValue</c> until one has.</summary>
    public DateTime LastStarted { get; private set; } = DateTime.MinValue;

    /// <summary>Runs <paramref name="a"/> on the UI thread.</summary>
    private static void Main(Action a) => MainThread.Post(a);

    /// <summary>What stops an answer from starting, or null when nothing does.</summary>
    public Problem? Readiness
    {
        get
        {
            if (KeyStore.Load(AIProviders.KeyID(Provider)).Count == 0)
                return new Problem(ProAccount.NeedsTrial
                    ? "Answers come with Belritra Pro — try it free"
                    : Provider == AIProvider.Belritra
                        ? "Sign in to Belritra Pro to get answers"
                        : "Add an AI key in Settings, or try Belritra Pro free — no keys needed",
                    Problem.ActionKind.TryPro, "M01");
            if (Model.Length == 0)
                return new Problem("Choose a model: Settings → Model", Problem.ActionKind.Settings,
                    "M02");
            return null;
        }
    }

    public string? ReadinessProblem => Readiness?.Message;

    /// <summary>Ask for an answer from the recent lines of the transcript, optionally with
    /// the knowledge base and screen images.</summary>
    public void Answer(Transcript transcript, bool withKnowledge = true, bool fast = false,
        IReadOnlyList<byte[]>? images = null)
    {
        images ??= Array.Empty<byte[]>();
        // Only the first image decides the "Screen" log kind and lets a request run with no
        // transcript lines; all images still go to the model.
        byte[]? image = images.FirstOrDefault();
        if (Readiness is { } problem)
        {
            OnProblem?.Invoke(problem);
            return;
        }
        // A fast answer reads the last 6 finished lines, a normal one the last 10.
        List<string> lines = transcript.Lines.TakeLast(fast ? 6 : 10)
            .Select(l => $"{l.Speaker}: {l.Text}").ToList();
        // The transcript keeps the line being spoken outside Lines until it's final
        // — on a call everything you hear is in flight, so the newest thing that
        // was said would be missing.
        foreach (string who in new[] { "Them", "You" })
            if (transcript.Partial.TryGetValue(who, out string? text) && text.Length > 0)
                lines.Add($"{who}: {text}");
        if (lines.Count == 0 && image == null)
        {
            OnUpdate?.Invoke("Press Start first — answers need the conversation", true);
            return;
        }

        // A newer request cancels the one before it; each request keeps its own token, so an
        // earlier request's late callbacks see it cancelled and show nothing.
        request?.Cancel();
        CancellationTokenSource cts = new();
        request = cts;
        CancellationToken token = cts.Token;
        LastStarted = DateTime.UtcNow;
        string callBrief = Brief.Trim();
        // Whether both sides of the call are captured decides how the prompt tells the
        // model to read the labelled transcript.
        bool bothSides = Defaults.GetString("mode") != CaptureModes.Raw(CaptureMode.ThemOnly);
        string instructions = Prompts.AnswerSystem(callBrief, bothSides, fast, images.Count);
        string conversation = string.Join("\n", lines);
        // The search query is the last three lines from "Them" plus their unfinished line; when
        // all of that is blank, the last three lines of either speaker are used instead.
        List<string> recent = transcript.Lines.Where(l => l.Speaker == "Them").TakeLast(3).Select(l => l.Text).ToList();
        recent.Add(transcript.Partial.TryGetValue("Them", out string? queryPartial) ? queryPartial : "");
        string query = string.Join(" ", recent).Trim().Length == 0
            ? string.Join(" ", lines.TakeLast(3)) : string.Join(" ", recent);
        KnowledgeBase? knowledge = withKnowledge ? Knowledge : null;
        // A named thing in the last few lines of the conversation — not the
        // question sentence: the table line is almost never worded like the
        // question, even when that line is exactly the answer.
        string rowQuery = string.Join(" ", lines.TakeLast(4));

        // A placeholder, not final, so the page knows an answer is on its way.
        OnUpdate?.Invoke("…", false);
        // API calls don't belong on the UI thread.
        AIProvider provider = Provider;
        string selected = Model;
        List<APIKey> keys = KeyStore.Load(AIProviders.KeyID(provider));
        List<byte[]> imageList = images.ToList();
        Task.Run(async () =>
        {
            // Exact-trigger lines straight out of the table — shown as soon as
            // they're found, because the model takes a while to say anything.
            List<TableRow> rows = knowledge?.Lookup(rowQuery) ?? new();
            if (rows.Count > 0)
            {
                string preview = string.Join("\n", rows.Select(r => r.Line));
                Main(() => { if (!token.IsCancellationRequested) OnUpdate?.Invoke(preview, false); });
            }
            List<Chunk> found = knowledge?.Search(query, 8, 5000) ?? new();
            string prompt = Prompts.AnswerPrompt(conversation,
                rows.Select(r => $"[{r.File}] {r.Line}").ToList(),
                found.Select(c => $"[{c.Source}] {c.Text}").ToList(),
                withKnowledge, imageList.Count);
            // Anything cited can be checked against the files afterwards.
            List<string> numbered = rows.Select(r => r.Source)
                .Concat(found.Select(c => c.Source)).ToList();
            string model = fast ? CloudLLM.FastModel(provider, selected) : selected;
            string kind = image != null ? "Screen" : fast ? "Fast" : withKnowledge ? "KB" : "AI";
            DateTime t0 = DateTime.UtcNow;
            // When the words start arriving, so a slow first word and a long answer
            // don't read as the same line in the log.
            int firstMs = -1;
            string latest = "", switched = "";
            try
            {
                string answeredBy = await CloudLLM.StreamResilient(provider, model, keys, instructions, prompt,
                    text =>
                    {
                        // Stays -1 when no text ever arrives, and is logged that way.
                        if (firstMs < 0 && text.Length > 0) firstMs = (int)(DateTime.UtcNow - t0).TotalMilliseconds;
                        // Only the newest callback's text is kept; the final split and the number
                        // check work on it alone.
                        latest = text;
                        // The source line is kept off the screen while it is
                        // being written.
                        (string shown, _) = Citations.Split(text);
                        Main(() => { if (!token.IsCancellationRequested) OnUpdate?.Invoke(shown, false); });
                    },
                    imageList, null, s => switched = s, token);
                // A request replaced by a newer one only logs and leaves the screen to the newer
                // one.
                if (token.IsCancellationRequested)
                {
                    // Nothing is shown for a cancelled request.
                    ErrorLog.Record($"answer · {kind} · {model} · cancelled");
                    return;
                }
                // The source numbers the reply names, or null where it named none.
                (string body, List<int>? used) = Citations.Split(latest);
                latest = body;
                List<string> cited = Citations.Sources(numbered, used);
                string sources = cited.Count == 0 ? "" : "\n\nSource: " + string.Join(" · ", cited);
                ErrorLog.Record($"answer · {kind} · {answeredBy} · first words {firstMs} ms · done {(int)(DateTime.UtcNow - t0).TotalMilliseconds} ms · {latest.Length} chars"
                    + (found.Count == 0 ? "" : $" · {found.Count} passage(s)")
                    + (rows.Count == 0 ? "" : $" · {rows.Count} table row(s)")
                    + (numbered.Count == 0 ? "" : used == null
                        ? $" · no Used line, all {cited.Count} cited" : $" · {cited.Count} cited")
                    + (answeredBy == model ? "" : " · fallback from " + model));
                // A model other than the requested one means a fallback answered, and the user is
                // told which one.
                string into = (answeredBy == model ? "" : $"\n\nAnswered by {answeredBy} — {model} was busy.")
                    + (switched.Length == 0 ? "" : "\n\n" + switched + ".");
                // Rows the answer itself names count as confirmed too.
                List<TableRow> answerRows = knowledge?.Lookup(latest) ?? new();
                // Repeats are dropped by their normalized key.
                List<TableRow> confirmed = rows.Concat(answerRows.Where(n => !rows.Any(r => r.KeyNorm == n.KeyNorm))).ToList();
                // Unverified numbers the files don't contain at all get a
                // caution line below the answer — comparing to the files, and
                // to what the room itself just put on the table: a price
                // someone asked about is not a hallucination even when the KB
                // has no line with that number in it.
                string check = "";
                // Numbers are only checked when some table row is confirmed; an answer without
                // rows gets no caution line.
                if (confirmed.Count > 0)
                {
                    // A number counts as known when it appears in the rows, the passages, the
                    // conversation or the call brief.
                    List<string> unverified = Tables.UnverifiedNumbers(latest,
                        string.Join("\n", confirmed.Select(r => r.Line)) + "\n"
                        + string.Join("\n", found.Select(c => c.Text)) + "\n" + conversation + "\n" + callBrief);
                    if (unverified.Count > 0)
                    {
                        ErrorLog.Record($"answer · {kind} · numbers not in the table rows: {unverified.Count}"
                            + (answerRows.Count == 0 ? "" : $" · {answerRows.Count} row(s) named in the answer"));
                        check = "\n\nCheck: " + string.Join(", ", unverified)
                            + " isn’t in the table — " + string.Join(" | ", confirmed.Select(r => r.Line));
                    }
                }
                string final = latest + sources + into + check;
                Main(() => { if (!token.IsCancellationRequested) OnUpdate?.Invoke(final, true); });
            }
            catch (Exception e)
            {
                ErrorLog.Record($"answer · {kind} · {model} · failed after {(int)(DateTime.UtcNow - t0).TotalMilliseconds} ms: {e.Message}");
                // Failures of a cancelled request are logged but not shown.
                if (token.IsCancellationRequested) return;
                // A network failure after some words arrived keeps them on screen, without the
                // source line, instead of showing an error.
                if (NetError.From(e) != null && latest.Length > 0)
                {
                    string cut = Citations.Split(latest).Reply + "\n\n(Connection lost — the answer is cut off. Press again to retry.)";
                    Main(() => { if (!token.IsCancellationRequested) OnUpdate?.Invoke(cut, true); });
                    return;
                }
                Problem problem = CloudLLM.ProblemFor(e, provider);
                Main(() => { if (!token.IsCancellationRequested) OnProblem?.Invoke(problem); });
            }
        });
    }

    // Meeting notes

    /// <summary>The model the notes are written with: for the app's own provider a
    /// capable model it offers, for Gemini its flash model when offered, and otherwise
    /// the selected one.</summary>
    public static string NotesModel(AIProvider p, string selected)
    {
        if (p == AIProvider.Belritra)
        {
            string[] offered = Defaults.GetStringArray("aiModels.belritra") ?? Array.Empty<string>();
            // For the app's own provider the order is the first offered "claude-sonnet" model,
            // then the first "gpt-…-mini", then a fixed model name.
            return offered.FirstOrDefault(m => m.StartsWith("claude-sonnet"))
                ?? offered.FirstOrDefault(m => m.StartsWith("gpt-") && m.EndsWith("-mini"))
                ?? "gemini-3-flash-preview";
        }
        // Gemini moves to its flash model only when the Gemini model list offers it.
        if (p == AIProvider.Gemini
            && (Defaults.GetStringArray("aiModels.gemini") ?? Array.Empty<string>()).Contains("gemini-3-flash-preview"))
            return "gemini-3-flash-preview";
        return selected;
    }

    /// <summary>The language the notes are written in — the selected speech language's
    /// name, or the transcript's own language when several are spoken.</summary>
    public static string CallLanguage
    {
        get
        {
            string code = SpeechLanguage.Selected;
            // When no entry matches, FirstOrDefault returns a default tuple whose Title is null.
            string? name = SpeechLanguage.All.FirstOrDefault(l => l.Code == code).Title;
            if (name == null || code == "multi")
                return Prompts.AnyLanguage;
            // The part in parentheses is dropped, so a name like "English (US)" becomes "English".
            int cut = name.IndexOf(" (", StringComparison.Ordinal);
            return cut >= 0 ? name[..cut] : name;
        }
    }

    /// <summary>Writes the call's summary and notes from the whole transcript, saves them
    /// when asked, and reports the saved path to <paramref name="onSaved"/>.</summary>
    public void Notes(Transcript transcript, bool save, Action<string?> onSaved)
    {
        if (Readiness is { } problem)
        {
            OnProblem?.Invoke(problem);
            return;
        }
        string text = string.Join("\n", transcript.Lines.Select(l => $"{l.Speaker}: {l.Text}"));
        // The middle of a long call goes rather than the whole of it: the budget
        // follows the provider's context size, the head and the tail stay and the
        // middle is marked as missing.
        int limit = Provider switch
        {
            AIProvider.Belritra or AIProvider.Gemini => 200_000,
            AIProvider.OpenAI or AIProvider.Anthropic => 120_000,
            AIProvider.OpenRouter => 60_000,
            _ => 20_000,
        };
        bool trimmed = text.Length > limit;
        // Keeps the first 30% and the last 70% of the budget; with a 20,000 limit that is 6,000
        // characters from the head and 14,000 from the tail, plus the marker line.
        if (trimmed)
            text = text[..(limit * 3 / 10)] + Prompts.MiddleLeftOut + text[^(limit * 7 / 10)..];
        // An empty transcript writes nothing and reports nothing.
        if (text.Length == 0) return;

        string brief = Brief.Trim();
        string subject = SpeakerNames.Name("You");
        string system = Prompts.NotesSystem(brief, subject, SpeakerNames.Name("Them"), CallLanguage);
        AIProvider provider = Provider;
        string model = NotesModel(provider, Model);
        List<APIKey> keys = KeyStore.Load(AIProviders.KeyID(provider));

        OnUpdate?.Invoke("Writing the summary and notes…", false);

        Task.Run(async () =>
        {
            try
            {
                string latest = "";
                DateTime t0 = DateTime.UtcNow;
                // The answer path's resilient pass, no fallback and no abort token.
                string result = await CloudLLM.StreamResilient(provider, model, keys, system, Prompts.NotesPrompt(text),
                    t => latest = t);
                ErrorLog.Record($"notes · {result} · {(int)(DateTime.UtcNow - t0).TotalMilliseconds} ms · {text.Length} chars in · {latest.Length} chars out");
                // The heading uses local time.
                string file = $"# Meeting notes — {DateTime.Now:d MMM yyyy, HH:mm}\n\n{latest}"
                    + (ProAccount.IsPro ? "\n" : "\n\n---\nNotes by Belritra Free. Belritra Pro saves every call — summary and transcript — to your account, with search.\n");
                Main(() =>
                {
                    // The path is null both when saving wasn't asked for and when it failed.
                    string? path = save ? transcript.SaveNotes(file) : null;
                    // The note joins two parts: a failed save with a trimmed call gives "Couldn’t
                    // save… · long call…", while a saved, trimmed call gives only the "long call"
                    // part.
                    string note = (path == null ? save ? "Couldn’t save notes to Documents\\Belritra — check disk space" : "Not saved" : "")
                        + (trimmed ? (path == null ? " · " : "") + $"long call: the middle was left out for {AIProviders.ShortName(provider)}" : "");
                    OnNotes?.Invoke(latest, path, note);
                    onSaved(path);
                });
            }
            catch (Exception e)
            {
                // The failure is logged and reported on the UI thread.
                Main(() =>
                {
                    ErrorLog.Record("notes · " + model + " · failed: " + e.Message);
                    Problem why = CloudLLM.ProblemFor(e, provider);
                    OnProblem?.Invoke(new Problem("Couldn’t write the summary: " + why.Message,
                        why.Action, "S01"));
                });
            }
        });
    }

    public string Profile = "KN_General";
}
