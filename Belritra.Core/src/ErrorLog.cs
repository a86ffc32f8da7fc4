using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Belritra;

/// <summary>The program records what went wrong — the user doesn't read files, and Help ▸ Error log opens this</summary>
public static class ErrorLog
{
    public static string FilePath => Path.Combine(Paths.AppData, "errors.log");
    private static readonly object Gate = new();
    /// <summary>
    /// Each Record chains one continuation onto this, so entries reach disk in call order, one at a
    /// time.
    /// </summary>
    private static Task tail = Task.CompletedTask;
    /// <summary>
    /// Trimming starts past 5,000,000 bytes and cuts to about 4,000,000, so it runs roughly once
    /// per megabyte of new entries.
    /// </summary>
    private const long MaxSize = 5_000_000;
    private const int KeepSize = 4_000_000;
    public static string Stamp(DateTime utc) => utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);

    /// <summary>Menus, buttons, remote commands, diag verbs — the trail a report needs to replay what
    /// the database only shows the outcome of. Every entry says what ran and where from.</summary>
    public static void Action(string what, string via = null) => Record("› " + what + (via == null ? "" : " · " + via));

    public static void Record(string line)
    {
        // Newlines are flattened so each entry stays one line starting with its stamp, which
        // Recent's filter relies on.
        var entry = Stamp(DateTime.UtcNow) + "  " + line.Replace("\n", " ") + "\n";
        lock (Gate)
            tail = tail.ContinueWith(
                _ => Append(entry), TaskScheduler.Default);
    }

    /// <summary>The appends ride a background chain so callers never wait on disk; a bundle must not
    /// miss them: a complaint filed straight after the action can outrun the queue.</summary>
    public static void Flush()
    {
        Task pending;
        lock (Gate) pending = tail;
        // Waits at most two seconds and returns either way, so a stuck disk cannot hang the
        // caller.
        pending.Wait(2000);
    }

    private static void Append(string entry)
    {
        try
        {
            Directory.CreateDirectory(Paths.AppData);
            File.AppendAllText(FilePath, entry, new UTF8Encoding(false));
            if (new FileInfo(FilePath).Length <= MaxSize) return;
            // Keep the tail, from a line start — this is a log the user opens, not a parser's input.
            var bytes = File.ReadAllBytes(FilePath);
            // Example: a 5,000,100-byte file gives start 1,000,100. The cut then moves to just
            // after the next newline, so the first kept line is whole. Without a newline, the raw
            // cut stands.
            int start = bytes.Length - KeepSize,
                nl = Array.IndexOf(bytes, (byte)'\n', start);
            if (nl >= 0) start = nl + 1;
            File.WriteAllBytes(FilePath, bytes[start..]);
        }
        catch { }
    }

    /// <summary>The feedback form's attachment: what happened in the last few days, written to a file of its
    /// own. The file only ever grows, so one from last year carries last year's crash and nothing of this
    /// hour's — and a thing that didn't happen yet is exactly what a bug report is made of. Capped at what
    /// the server takes, from a line start, the same as Append does to this file.</summary>
    public static string Recent(int days = 3, int maxBytes = 2_000_000)
    {
        Flush();
        lock (Gate)
        {
            try
            {
                if (!File.Exists(FilePath)) return null;
                // Lines begin with the same ISO stamp, so a string cut-off is the right comparison — no parsing.
                var since = Stamp(DateTime.UtcNow.AddDays(-days));
                var bytes = Encoding.UTF8.GetBytes(string.Join("\n",
                    File.ReadAllText(FilePath).Split('\n').Where(l => l.Length > 0
                        && string.CompareOrdinal(l[..Math.Min(since.Length, l.Length)], since) >= 0)));
                // Null when no line falls within the window.
                if (bytes.Length == 0) return null;
                if (bytes.Length > maxBytes)
                {
                    // Same line-start cut as Append.
                    int from = bytes.Length - maxBytes, nl = Array.IndexOf(bytes, (byte)'\n', from);
                    bytes = bytes[(nl >= 0 ? nl + 1 : from)..];
                }
                // The first ten characters are yyyy-MM-dd, so a second export on the same day
                // overwrites the first.
                var date = Stamp(DateTime.UtcNow)[..10];
                var path = Path.Combine(Paths.Temp, $"Belritra log {date}.log");
                // Join leaves no trailing newline, so one is added.
                File.WriteAllBytes(path, bytes.Concat(new byte[] { (byte)'\n' }).ToArray());
                return path;
            }
            catch { return null; }
        }
    }
}
