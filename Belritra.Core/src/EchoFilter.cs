using System.Text.RegularExpressions;

namespace Belritra;

/// <summary>
/// Decides whether a committed "You" segment is the remote party's own audio
/// bleeding into the microphone: over speakers with no headphones the
/// mic hears the call.
/// The language must NOT be the test — the user and the call may speak any
/// language — so the test is whether the segment's content
/// appears in what the other side said (plus, per voice, whether that voice is
/// ever their own speech elsewhere).
/// Hiding and everything done with hidden segments live in the caller. Only final
/// segments teach the voice roles — partials are too short and too revisable to vote.
/// </summary>
public sealed class EchoFilter
{
    /// <summary>
    /// Votes are kept per voice ID. Negative IDs never vote and are never an echo voice.
    /// </summary>
    private readonly Dictionary<int, int> echoVotes = new();
    private readonly Dictionary<int, int> ownVotes = new();

    /// <summary>Committed content segments hidden so far.</summary>
    public int Dropped { get; private set; }

    public void Reset() { echoVotes.Clear(); ownVotes.Clear(); Dropped = 0; }

    private static readonly Regex NonWord = new(@"[^\p{L}\p{M}\p{Nd}]+", RegexOptions.Compiled);

    /// <summary>
    /// Words shorter than 2 characters ("a", "I") are ignored on both sides.
    /// </summary>
    private static List<string> Words(string text) =>
        NonWord.Split(text.ToLowerInvariant()).Where(w => w.Length >= 2).ToList();

    private static double Overlap(string text, HashSet<string> them)
    {
        var words = Words(text);
        // For example, 3 of 4 words also said by Them gives 0.75, which reaches the 0.6 drop
        // threshold.
        return words.Count == 0 ? 0 : (double)words.Count(them.Contains) / words.Count;
    }

    private int Votes(Dictionary<int, int> d, int v) => d.TryGetValue(v, out var n) ? n : 0;

    /// <summary>Echo-voice hearing: a voice whose finals lined up with the other side's
    /// speech at least twice, and more than twice as often as it said its own words,
    /// is treated as echo in every segment, not just in copies of what they said.
    /// A user who really does say the other side's words back at them costs one
    /// visible line, never hidden speech.</summary>
    private bool IsEchoVoice(int v) => v >= 0 && Votes(echoVotes, v) >= 2 && Votes(echoVotes, v) > 2 * Votes(ownVotes, v);

    /// <summary>The text to display for this part of a revision: hidden segments
    /// REMOVED, not replaced. <paramref name="segments"/> pairs VoiceID with Text.</summary>
    public string Keep(IReadOnlyList<(int VoiceID, string Text)> segments, bool final, string themRecent)
    {
        var them = new HashSet<string>(Words(themRecent));
        var shown = new List<string>();
        foreach (var (v, t) in segments)
        {
            var n = Words(t).Count;
            var overlap = Overlap(t, them);
            // Worked out before this segment votes, so the vote that tips a voice over only
            // affects later segments. A one-word segment is hidden only through its voice.
            var drop = (n >= 2 && overlap >= 0.6) || IsEchoVoice(v);
            // Partials can be hidden but never vote.
            if (final && v >= 0)
            {
                if (n >= 2 && overlap >= 0.6) echoVotes[v] = Votes(echoVotes, v) + 1;
                else if (n >= 3 && overlap < 0.2) ownVotes[v] = Votes(ownVotes, v) + 1;
            }
            if (drop)
            {
                // Only finals are counted, so a partial revised many times does not inflate
                // Dropped.
                if (final) Dropped++;
            }
            else shown.Add(t);
        }
        return string.Join(" ", shown);
    }
}
