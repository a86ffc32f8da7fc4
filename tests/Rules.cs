/*
 * Checks the core's pure rules with no network. It covers table-row lookup by named keys, flagging
 * numbers missing from the source text, and splitting the cited-sources line off a reply. It also
 * covers dropping echo of the other side, mapping HTTP refusals to coded problems, and parsing the
 * update feed and comparing versions. Each fact builds its inputs inline and checks return values.
 * EchoFilter is the exception: its state carries from one Keep call to the next, so those calls
 * must stay in their order.
 */
using Xunit;

namespace Belritra.Tests;

public class RulesTests : CoreTest
{
    /// <summary>
    /// Each row comes from prices.csv with one Price column. The year becomes the row's date, which
    /// is what separates the two rows that share a key.
    /// </summary>
    static TableRow Row(string key, string price, int year = 2025) =>
        new("prices.csv", key, Tables.NormalizeKey(key), [("Price", price)], new DateTime(year, 1, 1));

    [Fact]
    public void LookupFindsNamedRowsNewestFirst()
    {
        List<TableRow> rows = [Row("Unit 2", "100", 2024), Row("Unit 2", "120"), Row("12B", "300"), Row("The", "1")];

        // No row is returned here. A bare 2 does not name Unit 2, and the word the does not match
        // the row keyed The.
        Assert.Empty(Tables.Lookup("it has 2 beds and the view", rows));
        // Case and the inner space are ignored, so unit 2 and 12 b both match. Only the newer Unit
        // 2 row (2025, price 120) comes back, not the 2024 one.
        Assert.Equal(["12B — Price: 300", "Unit 2 — Price: 120"],
            Tables.Lookup("what is unit 2 and flat 12 b?", rows).Select(r => r.Line));
        // A #2 reference is enough to name Unit 2, and again only its newest row is returned.
        Assert.Equal("Unit 2 — Price: 120", Assert.Single(Tables.Lookup("#2", rows)).Line);
    }

    [Fact]
    public void NumbersOutsideTheSourcesAreFlagged()
    {
        // 1.2k is matched against 1,200 in the source, and 12 appears there too. The 7 is not
        // flagged either, which leaves only 15 000.
        Assert.Equal(["15 000"], Tables.UnverifiedNumbers("Unit 12 is 1.2k, parking 15 000 and it takes 7 days", "Unit 12 — Price: 1,200"));
        // 2.5 million is read as 2,500,000, so it matches the source and nothing is flagged.
        Assert.Empty(Tables.UnverifiedNumbers("It is 2.5 million", "Price: 2,500,000"));
        // Dot grouping with a comma decimal becomes a plain dot decimal, so 1.234,56 gives
        // 1234.56.
        Assert.Equal("1234.56", Tables.NormalizeNumber("1.234,56"));
    }

    [Fact]
    public void CitationLineIsSplitOffAndNamesItsSources()
    {
        // The bold Used line and the trailing newline both come off the reply, and its numbers are
        // returned.
        var (reply, used) = Citations.Split("It is 900.\n**Used: 1, 3**\n");
        Assert.Equal("It is 900.", reply);
        Assert.Equal([1, 3], used);
        // A cut-off Used line is still trimmed from the reply, but it gives null sources, just
        // like a reply with no such line.
        Assert.Equal(("It is 900.", null), Citations.Split("It is 900.\nUse"));
        Assert.Equal(("It is 900.", null), Citations.Split("It is 900."));
        // Used: none gives an empty list, not null, so it reads as no sources rather than unknown.
        Assert.Empty(Citations.Split("Ask them.\nUsed: none").Used!);
        List<string> numbered = ["a.csv · 12", "b.md", "a.csv · 12"];
        // Numbers index the list from 1, so 3 and 2 pick a.csv · 12 and b.md. The 9 is out of
        // range and dropped, and the repeated entry appears once.
        Assert.Equal(["a.csv · 12", "b.md"], Citations.Sources(numbered, [3, 2, 9]));
        // Null, meaning no Used line, falls back to every distinct source. An empty list gives
        // none.
        Assert.Equal(["a.csv · 12", "b.md"], Citations.Sources(numbered, null));
        Assert.Empty(Citations.Sources(numbered, []));
    }

    [Fact]
    public void EchoOfTheirWordsIsDroppedAndTheVoiceLearned()
    {
        var filter = new EchoFilter();
        var them = "the delivery takes two weeks from the order";

        // Text tagged 0 passes through unchanged. The bool marks the text as final, and the last
        // argument is their recent words.
        Assert.Equal("I think that works for us", filter.Keep([(0, "I think that works for us")], true, them));
        // A final tag-1 text made of their words is dropped, which counts as one vote for tag 1
        // being echo.
        Assert.Equal("", filter.Keep([(1, "delivery takes two weeks")], true, them));
        // A partial of their words is hidden but adds no vote.
        Assert.Equal("", filter.Keep([(1, "from the order")], false, them));
        // A partial hides but never votes, so one vote is not yet an echo voice.
        Assert.Equal("sure", filter.Keep([(1, "sure")], true, them));
        // This second final echo is dropped and adds the second vote.
        Assert.Equal("", filter.Keep([(1, "from the order")], true, them));
        // Once tag 1 has two votes, even words absent from their line are dropped from it, while
        // tag 0 still passes.
        Assert.Equal("ok", filter.Keep([(1, "completely new words"), (0, "ok")], true, them));
        // Only the three final drops are counted; the hidden partial is not.
        Assert.Equal(3, filter.Dropped);
    }

    [Fact]
    public void RefusedAnswersReadAsOneProblemWithItsFix()
    {
        // Builds an HTTPError carrying each key's own status code and maps it to a Problem for the
        // given provider, Gemini unless stated.
        Problem For(int code, string body, AIProvider p = AIProvider.Gemini, params (string, int)[] keys) =>
            new CloudLLM.HTTPError(code, body) { Keys = [.. keys] }.ToProblem(p);

        // A single key refused with 401 names that key and sends the user to the AI keys settings
        // under M03.
        var rejected = For(401, "", keys: ("Main", 401));
        Assert.Equal(("Google Gemini key “Main” doesn’t work", Problem.ActionKind.AIKeys, "M03"), (rejected.Message, rejected.Action, rejected.Code));
        // With several keys, each is named with its own reason: 402 reads as ran out of credit and
        // 429 as hit its limit.
        Assert.Equal("Google Gemini keys: “Main” ran out of credit, “Backup” hit its limit — add another key or switch AI",
            For(429, "", keys: [("Main", 402), ("Backup", 429)]).Message);
        // A 429 is told apart by its body: a daily quota gives M05, a per-minute rate gives M06.
        Assert.Equal("M05", For(429, "Quota exceeded per day").Code);
        Assert.Equal("M06", For(429, "Requests per minute").Code);
        // A 404 is sent to Settings rather than to the keys.
        Assert.Equal(("M08", Problem.ActionKind.Settings), (For(404, "").Code, For(404, "").Action));
        // A 400 is split by its body as well: a too-long context gives M12.
        Assert.Equal("M12", For(400, "context too long").Code);
        // An invalid-key body on a 400 gives the same M03 as a 401.
        Assert.Equal("M03", For(400, "API key not valid").Code);
        // Status 529 is Anthropic's overloaded reply, and the message offers retry or the Fast
        // action.
        Assert.Equal("Claude is overloaded — try again or press Fast", For(529, "", AIProvider.Anthropic).Message);
        // For the account provider, the error text from the JSON body becomes the message, with
        // its apostrophe made typographic.
        var hints = For(402, "{\"error\":\"This month's word hints are used\"}", AIProvider.Belritra);
        Assert.Equal(("This month’s word hints are used", "P12"), (hints.Message, hints.Code));
        // The account provider has its own P codes, so a 401 there gives P01 instead of M03.
        Assert.Equal("P01", For(401, "", AIProvider.Belritra).Code);
    }

    [Fact]
    public void UpdateFeedIsParsedAndVersionsCompareByNumber()
    {
        // Parts compare as numbers, so 10 beats 9 even though it sorts lower as text.
        Assert.True(Updates.IsNewer("1.2.10", "1.2.9"));
        // 1.2 against 1.2.0 is not newer, so a missing part counts as no gain over 0.
        Assert.False(Updates.IsNewer("1.2", "1.2.0"));
        Assert.False(Updates.IsNewer("1.2.beta", "1.2.0"));
        // Only the windows entry is read. With no link in the feed, the release gets a fixed
        // releases page as its link.
        Assert.Equal(new Updates.Release("1.4.0", "https://updates.example/help/releases/", "Faster answers"),
            Updates.Parse("{\"windows\":{\"version\":\"1.4.0\",\"notes\":\"Faster answers\"},\"mac\":{\"version\":\"9\"}}"));
        // Either of two cases gives null: no windows entry, or a version that is a number instead
        // of a string.
        Assert.Null(Updates.Parse("{\"mac\":{\"version\":\"1.4.0\"}}"));
        Assert.Null(Updates.Parse("{\"windows\":{\"version\":4}}"));
    }
}
