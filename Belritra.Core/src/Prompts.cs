/*
 * Builds the prompt text for three model tasks: suggested replies during a call, word hints for a
 * foreign-language line, and meeting notes. There is no state; each System method gives the
 * standing instructions and its matching Prompt method gives the per-request content. AnswerSystem
 * and AnswerPrompt must agree on the screenshot count so both describe the same attachments, and
 * AnswerPrompt numbers table rows and file facts in one sequence so the closing "Used:" line can
 * cite them. The Brief templates are first-person texts for the brief field, which AnswerSystem
 * and NotesSystem put at the very top of their prompts.
 */
namespace Belritra;

/// <summary>Every model prompt in one place, so they can be tuned in one file.</summary>
public static class Prompts
{
    /// <summary>
    /// A noun phrase rather than a language name, so it still reads correctly wherever a language
    /// is spliced into a sentence, as in "Write the notes in {language}."
    /// </summary>
    public const string AnyLanguage = "the language the people speak in the transcript";

    /// <summary>
    /// Starts and ends with a newline, so it can sit between two transcript chunks without merging
    /// their edge lines.
    /// </summary>
    public const string MiddleLeftOut = "\n…[the middle of the call is left out]…\n";

    /// <summary>
    /// Assembles, in order: the optional brief, who the assistant is, the rule against inventing
    /// business facts, the focus for this turn, the optional screenshot note, and the length and
    /// style rules.
    /// </summary>
    public static string AnswerSystem(string brief, bool bothSides, bool fast, int screenshots)
    {
        var pics = screenshots > 0;
        // With bothSides true the model may answer a question the user just asked; otherwise it
        // only drafts the user's reply to Them.
        var focus = bothSides
            ? "Look at the latest lines of the conversation:\n" +
              "- If the user (\"You\") just asked a question — to you or out loud — answer that question directly for the user.\n" +
              "- Otherwise, write what the user should say next in reply to Them's latest question or statement."
            : "Write what the user should say next in reply to Them's latest question or statement.";
        // With zero screenshots this is empty and adds nothing; "oldest first" and the plural
        // wording appear only when there are two or more.
        var screenshotNote = pics
            ? $"\nThe user attached {(screenshots > 1 ? $"{screenshots} screenshots of their screen, oldest first" : "a screenshot of their screen")}\n" +
              $"(e.g. a document, listing, plan, chart, error or chat). Use what's on {(screenshots > 1 ? "them" : "it")} together with\nthe conversation: answer the question on screen or the latest question about it."
            : "";
        // fast wins over screenshots: fast with 3 screenshots still gets "1–2 short sentences";
        // screenshots without fast get "1–4"; neither gets "1–3".
        var sentences = fast ? "1–2 short sentences" : pics ? "1–4 short sentences" : "1–3 short sentences";
        // An empty brief drops the whole brief section, heading included; " or the screenshot"
        // joins the list of allowed sources only when screenshots were attached.
        return (brief.Length > 0 ? $"Call brief from the user (your role and the situation):\n{brief}\n\n" : "") +
              $"You are Belritra, a live assistant for the user (\"You\") during a conversation with another person (\"Them\").\n" +
              $"Most important rule — never promise or state anything about the user's business that isn't written in the\n" +
              $"call brief, the user's files{(pics ? " or the screenshot" : "")}: no prices, timelines (\"in 1–2 weeks\"), guarantees, free replacements,\n" +
              $"discounts, trials, features, integrations or other numbers. If it isn't there, say something true instead:\n" +
              $"offer to confirm it and follow up, or ask one clarifying question.\n{focus}" + screenshotNote + $"\n" +
              $"Rules: {sentences} the user can say out loud as is. No preamble, no apologies, no disclaimers, no quotes.\n" +
              $"Reply in the language of the conversation.";
    }

    /// <param name="rows">Exact rows from the user's tables. They are numbered and come
    /// before the files, because a row is one item, and only reading it as one row gives
    /// an answer where the size, quantity and price all belong to the same item.</param>
    public static string AnswerPrompt(string conversation, IReadOnlyList<string> rows, IReadOnlyList<string> facts, bool searchedFiles, int screenshots)
    {
        // An empty conversation shows "(nothing yet)" so the heading is never followed by a blank.
        var prompt = $"Conversation so far:\n{(conversation.Length > 0 ? conversation : "(nothing yet)")}";
        // Rows are numbered from #1, one per line, with the instruction never to mix values across
        // rows.
        if (rows.Count > 0)
            prompt += "\n\nExact rows from the user's tables — each row is one item; use its values exactly and never mix rows:\n" +
                string.Join("\n", rows.Select((r, i) => $"#{i + 1} {r}"));
        // Fact numbers continue after the rows: with 2 rows and 3 facts the facts are #3, #4 and
        // #5, so each number in the "Used:" line points to exactly one source. The "nothing on
        // this" note appears only when files were searched and neither rows nor facts came back.
        if (facts.Count > 0)
            prompt += "\n\nRelevant facts from the user's files (use them, don't invent other numbers):\n" +
                string.Join("\n---\n", facts.Select((f, i) => $"#{rows.Count + i + 1} {f}"));
        else if (searchedFiles && rows.Count == 0)
            prompt += "\n\nThe user's files have nothing on this — don't invent product facts; answer honestly or offer to follow up.";
        // The closing question names the screenshot among the allowed sources only when one was
        // attached, with singular or plural wording to match the count.
        prompt += screenshots == 0
            ? "\n\nWhat should I say now? (No price, timeline, guarantee or feature that isn't in the brief or files.)"
            : $"\n\n{(screenshots > 1 ? "The screenshots are" : "The screenshot is")} attached. What should I say now? (No price, timeline, guarantee or feature that isn't in the brief, files or screenshot.)";
        // Only on a question about files: someone asking about the weather must not get
        // a citation footer tacked on.
        if (rows.Count > 0 || facts.Count > 0)
            prompt += "\n\nAfter the answer, add one last line that is not said out loud: \"Used: \" and the numbers of the " +
                "rows and facts your answer took information from, e.g. \"Used: 2, 5\". Write \"Used: none\" if the answer uses none of them.";
        return prompt;
    }

    /// <summary>
    /// The $$ raw string keeps the single braces of the JSON example literal while {{…}}
    /// interpolates. The exact-copy rule matters because WordHints.Parse drops any term not found
    /// in the line, and the reply must be JSON because Parse reads only the bracketed array.
    /// </summary>
    public static string HintsSystem(string language, string level)
        => $$"""
        You help a listener follow a live conversation in a foreign language. Their own language is {{language}};
        their level in the conversation's language is {{level}} (CEFR).
        For the line you get, pick only the words, phrasal verbs, idioms and set phrases a {{level}} learner would
        likely not know, and translate each into {{language}} as used in this context (short: 1–4 words).
        Skip what a {{level}} learner already knows, names, numbers and words that are the same in {{language}}.
        The lower the level, the more you pick; at C1–C2 only rare words, idioms and slang. At most 5 per line.
        If the line is already in {{language}}, or nothing needs a hint, return [].
        Reply with JSON only, no prose: [{"term": "exact text from the line", "translation": "…"}]
        "term" must be copied exactly as it is written in the line.
        """;

    /// <summary>
    /// Earlier lines are marked as context only, so the model does not return hints for them; with
    /// none, the prompt is just the line. WordHints.ContextLines sets how many earlier lines are
    /// sent.
    /// </summary>
    public static string HintsPrompt(string line, IReadOnlyList<string> before) =>
        (before.Count > 0 ? $"Earlier (context only, no hints for these):\n{string.Join("\n", before)}\n\n" : "") + $"Line:\n{line}";

    /// <summary>
    /// Order is brief, then the speaker names line, then the fixed instructions; the headings are
    /// given in English and the model is told to translate them.
    /// </summary>
    public static string NotesSystem(string brief, string you, string them, string language)
    {
        // Empty when the names are the default "You" and "Them", so the prompt then adds no line
        // about names.
        var speakers = SpeakerNamesLine(you, them);
        return (brief.Length > 0 ? $"Call brief from the user (their role and the situation):\n{brief}\n\n" : "") +
            speakers +
            $"""
            You write short, accurate meeting notes from a call transcript between the user ("You") and the other side ("Them").
            Write the notes in {language}.
            Use these Markdown sections, with exactly these headings (translated into the call's language):
            ## Summary
            ## Key points
            ## Decisions
            ## Next steps
            ## Open questions
            Under Summary: 2–3 sentences. Under the others: bullet points ("- "); for Decisions and Open questions write "—"
            if there are none; in Next steps say who does it ("You" / "Them") when it's clear.
            Under Key points, always include whatever was said about: budget or price, team size and roles, duration and
            start date, requirements, who decides or approves, and competitors or other vendors they use or considered.
            Only use what was actually said; don't invent names, numbers or dates.
            """;
    }

    /// <summary>"" when the two speaker names are the ordinary ones; otherwise a line
    /// telling the model who "You" and "Them" are.</summary>
    public static string SpeakerNamesLine(string you, string them)
        => you == "You" && them == "Them"
            ? ""
            : $"In the transcript, \"You\" is {you} and \"Them\" is {them} — use these names in the notes.\n";

    /// <summary>
    /// The whole transcript goes in a single user message; any shortening, such as with
    /// MiddleLeftOut, has to happen before this call.
    /// </summary>
    public static string NotesPrompt(string transcript) => $"Transcript:\n{transcript}";

    /// <summary>
    /// Each template is written in the first person, the way a user would describe their role and
    /// goal, since the brief is placed in the prompt word for word.
    /// </summary>
    public static class Brief
    {
        /// <summary>Templates for the brief field.</summary>
        public const string Sales =
            "I am a B2B sales rep on a call with a prospect. Help me uncover their needs, current setup, budget, " +
            "timeline and who decides; answer product, pricing and delivery questions only from the knowledge base and price tables; " +
            "handle objections (price, timing, a competitor, \"send me some info\") with a short reframe and a question; " +
            "and move toward a concrete next step with a date — a proposal, a meeting with the decision-makers or a pilot.";

        /// <summary>
        /// Like Sales, it limits pricing and product answers to the knowledge base and tables,
        /// matching the AnswerSystem rule against invented prices and features.
        /// </summary>
        public const string Saas =
            "I am an account executive selling B2B SaaS on a discovery or demo call. Help me qualify the deal — pain, current tools, team size and seats, " +
            "budget, decision process, timeline, competitors; connect their pain to our features; answer questions on plans and per-seat pricing, security and compliance, " +
            "integrations and onboarding only from the knowledge base and plan tables; handle objections (price, switching cost, \"we already use X\", \"not now\"); " +
            "and close on a next step with a date — a trial, a security or technical review, or a proposal.";

        /// <summary>Split in two, because a real-estate call has two different phases.</summary>
        public const string RealEstateIntro =
            "I am a real estate agent on a first call with a new buyer. Help me learn their budget, area, size, timeline and financing, " +
            "and book a viewing or a follow-up call. Never invent properties, prices or any other facts — only use what is in my files; " +
            "if it isn't there, say I'll check and come back.";

        /// <summary>
        /// The buying phase after RealEstateIntro: units may only come from the price tables, which
        /// AnswerPrompt passes as numbered exact rows so one unit's price, size and handover are
        /// not mixed with another's.
        /// </summary>
        public const string RealEstate =
            "I am a real estate agent helping a buyer choose a property. Suggest only units from my price tables that match what the buyer asked for " +
            "(budget, bedrooms, size, floor, handover), and answer about them — price and what it includes, size, layout, handover, payment plan, status. " +
            "Never make anything up: no units, prices, sizes, dates, availability or features that aren't in my price tables and documents. " +
            "If something isn't there, say I'll check and come back. If a unit is sold or doesn't fit, suggest a similar available one from the list, " +
            "and move toward booking a viewing.";

        /// <summary>
        /// Answers about the role come only from the user's files, in line with AnswerSystem's
        /// no-invent rule, and the model is told not to rate or rank the candidate.
        /// </summary>
        public const string Interview =
            "I am a recruiter interviewing a candidate. Answer the candidate's questions about the role, salary band, benefits, remote and office rules, " +
            "relocation and the hiring process only from the job description and company documents in my files; never invent numbers, benefits or promises — " +
            "if it isn't there, say I'll check and come back. When the candidate mentions a role, dates or skills, remind me what their CV says and suggest a follow-up question. " +
            "Don't rate or rank the candidate. Move toward a clear next step with a date.";
    }
}
