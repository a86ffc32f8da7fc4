namespace Belritra;

/// <summary>
/// A finalized transcript line — UI-independent, so the model stays testable.
/// </summary>
public sealed class Line(DateTime time, string speaker, string text)
{
    /// <summary>
    /// Time, Speaker and Text are fixed at creation; only Hints changes later.
    /// </summary>
    public DateTime Time { get; } = time;
    public string Speaker { get; } = speaker;
    public string Text { get; } = text;
    // Mutable: hints are filled in after the line is made.
    public List<Hint> Hints { get; set; } = [];
}
