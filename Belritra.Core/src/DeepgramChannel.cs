using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Belritra;

/// <summary>One stream to Deepgram: PCM in, speech-final phrases into <paramref name="transcript"/>.</summary>
public sealed partial class DeepgramChannel : ISpeechChannel
{
    public static readonly Problem CallTooLong = new("This call reached 3 hours — press Stop and Start to continue",
        null, "P11");

    private readonly Transcript transcript;
    private readonly List<APIKey> keys;
    private string language;
    private List<string> vocabulary;
    private readonly List<string> allVocabulary;
    public string Speaker { get; }
    public string Language => language;
    public Action<string>? OnStatus;
    public Action<Problem>? OnProblem;
    private readonly object gate = new();
    private Connection? connection;
    private int keyIndex;
    private volatile bool stopped;
    private string committed = ""; //text finalised from Deepgram's is_final pieces
    private MemoryStream pendingAudio = new();
    private const int MinChunkBytes = 2560; //80 ms of audio per WebSocket message
    private PcmConverter?  converter;
    private System.Threading.Timer? keepAlive;
    private byte[] backlog = [];
    /// <summary>
    /// 16000 samples × 2 bytes × 20 s = 640000 bytes.
    /// </summary>
    private const int MaxBacklogBytes = PcmConverter.TargetRate * 2 * 20;

    private sealed class Progress
    {
        public int AudioBytes, Results, Finals, Words, Chars;
    }
    private Progress period = new(), total = new();
    private int aliveTicks;
    private const int ProgressEveryTicks = 6; //one line every 30 s

    /// <summary>Speaker labels from Deepgram; only Me/Them streams carry them.</summary>
    public bool Diarize;
    public bool ViaPro;

    /// <summary>One account-wide id, minted by the Reflector, that every stream sharing it joins (the call split by listener's language).</summary>
    public string CallID = "";
    /// <summary>Rewrites what the tile shows without touching what Deepgram sent, so switching names mid-line cannot glue the old name onto the new text.</summary>
    public Func<List<(int Speaker, string Text)>, bool, string?>? SegmentFilter;

    //speaker-numbered pieces of what is still this line, so mapping applies to finished text too
    public string SwitchNote { get; private set; } = "";
    private List<(int Speaker, string Text)> committedSegments = [];
    private readonly List<double> delays = [];
    private List<(double Audio, DateTime Wall)> resumes = [];
    private static readonly bool GateEnabled = !Defaults.GetBool("sendSilence");
    private static readonly TimeSpan Hangover = TimeSpan.FromSeconds(0.8);
    private DateTime speechUntil = DateTime.MinValue;
    /// <summary>
    /// 16000 × 2 × 300 / 1000 = 9600 bytes.
    /// </summary>
    private const int PrerollBytes = PcmConverter.TargetRate * 2 * 300 / 1000; //300 ms
    private byte[] preroll = [];
    private bool gateOpen;
    private readonly SileroVAD? vad;
    private double noiseFloor = -60;
    private readonly List<float> vadInput = [];
    private double sentSeconds;
    private int reconnecting;

    public DeepgramChannel(string speaker, Transcript transcript, List<APIKey> keys, string language, List<string> vocabulary)
    {
        Speaker = speaker;
        this.transcript = transcript;
        this.keys = keys;
        this.language = language;
        this.vocabulary = vocabulary;
        allVocabulary = vocabulary;
        //the envelope gate is kept only for comparison during the trial
        vad = Defaults.GetBool("loudnessGate") ? null : SileroVAD.Create();
    }

    /// <summary>
    /// Guards the label when keyIndex is past the end of the list.
    /// </summary>
    public string ActiveKeyLabel => keyIndex < keys.Count ? keys[keyIndex].Label : "";

    public async Task Start()
    {
        if (keys.Count == 0)
            throw new StreamFailure(4, new Problem("Add a Deepgram key in Keys", Problem.ActionKind.VoiceKeys), null);
        await Connect(0);
        ErrorLog.Record("stream " + Speaker + " · silence gate: " + GateKind);
        //Deepgram closes without speech for ~11 s; this keeps a quiet (silence-gated) side connected
        keepAlive = new System.Threading.Timer(_ => CheckAlive(), null, 5000, 5000);
    }

    private void CheckAlive()
    {
        lock (gate)
        {
            if (connection == null || stopped) return;
            aliveTicks++;
            // Six 5 s ticks make the 30 s period. LogProgress runs under gate and swaps period for
            // a fresh one.
            if (aliveTicks % ProgressEveryTicks == 0) LogProgress();
            connection.SendText("{\"type\":\"KeepAlive\"}");
        }
    }

    private Uri Url()
    {
        var pairs = new List<(string, string)>
        {
            ("model", "nova-3"),
            ("language", language),
            ("mip_opt_out", "true"),
            ("encoding", "linear16"),
            ("sample_rate", "16000"),
            ("channels", "1"),
            ("interim_results", "true"),
            ("smart_format", "true"),
            ("punctuate", "true"),
            ("endpointing", "300"),
            ("utterance_end_ms", "1200")
        };
        if (Diarize) pairs.Add(("diarize", "true"));
        if (ViaPro && ServerRegions.Code(ServerRegions.Selected) is { } region) pairs.Add(("region", region));
        // Any speaker other than Them is sent as side "you".
        if (ViaPro && CallID.Length > 0) { pairs.Add(("call", CallID)); pairs.Add(("side", Speaker == "Them" ? "them" : "you")); }
        foreach (var term in vocabulary.Take(60)) pairs.Add(("keyterm", term)); //Deepgram's documented per-request limit
        var query = string.Join("&", pairs.Select(i => Uri.EscapeDataString(i.Item1) + "=" + Uri.EscapeDataString(i.Item2)));
        return Http.Server(new Uri((ViaPro
            ? "wss://belritra.ai/api/app/listen"
            : "wss://" + DirectHost + "/v1/listen") + "?" + query));
    }

    /// <summary>The host for direct Deepgram streams: the key's home region is the regional host, Global the old one. Dedicated keys always run global.</summary>
    public static string DirectHost => ProAccount.IsPro ? ServerRegions.Selected switch
    {
        ServerRegion.Europe => "api.eu.deepgram.com",
        ServerRegion.Australia => "api.au.deepgram.com",
        ServerRegion.India => "api.in.deepgram.com",
        _ => "api.deepgram.com"
    } : "api.deepgram.com";

    /// <summary>Human-readable destination, logged next to Start so a bug report names the route</summary>
    public string Route => ViaPro
        ? "Pro via belritra.ai" + (ServerRegions.Code(ServerRegions.Selected) is { } r ? " (" + r + ")" : " (auto)")
        : "direct " + DirectHost;

    /// <summary>Median wall-clock delay (ms) between speech and the recognised result; null until a few results have come back</summary>
    public int? MedianDelayMs
    {
        get
        {
            lock (gate)
                return delays.Count == 0 ? null : (int)delays.OrderBy(d => d).ToList()[delays.Count / 2];
        }
    }

    /// <summary>
    /// Codes other than 402 and 429, such as 401 and 403, read as rejected.
    /// </summary>
    private static string Reason(int code) => code switch { 402 => "ran out of credit", 429 => "hit its limit", _ => "was rejected" };
    private static string Describe(List<(string Label, int Code)> failed) =>
        (failed.Count == 1 ? "key " : "keys ") + string.Join(", ", failed.Select(f => "“" + f.Label + "” " + Reason(f.Code)));

    /// <summary>On the account path every failure is the account's or the server's doing, so it carries a server reason code for the report and a fix that points at the active service.</summary>
    public static StreamFailure ProFailure(int code, string? retryAfter) => code switch
    {
        401 => new StreamFailure(4,
            new Problem("Sign in to Belritra again", Problem.ActionKind.SignIn, "P01"), null),
        402 => new StreamFailure(4,
            new Problem("Belritra Pro: this month’s hours are used up — switch Voice2text to your own Deepgram key in Settings",
                Problem.ActionKind.Settings, "P02"), null),
        403 => new StreamFailure(4,
            new Problem("This needs Belritra Pro", Problem.ActionKind.SignIn, "P03"), null),
        409 => new StreamFailure(4, CallTooLong, null),
        429 => new StreamFailure(5,
            new Problem("Belritra Pro transcription limit reached — wait a minute and press Start", null, "P10"),
            Math.Min(Math.Max(int.TryParse(retryAfter, out var s) ? s : 60, 15), 300)),
        _ => new StreamFailure(3,
            new Problem("Belritra Pro transcription isn’t available right now — try again soon", null, "P04"), null)
    };

    /// <summary>The close code that means the call itself is over, so retrying would only hit the same limit again.</summary>
    public static Problem? FinalClose(int code) => code == 4003 ? CallTooLong : null;

    /// <summary>Each attempt carries its own 10 s watchdog, so a stalled handshake cannot strand the call in Connecting.</summary>
    private async Task Connect(int index)
    {
        var failed = new List<(string Label, int Code)>();
        var retriedWithoutTerms = false;
        for (var i = index; i < keys.Count; i++)
        {
            var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Authorization", (ViaPro ? "Bearer " : "Token ") + keys[i].Key);
            ws.Options.SetRequestHeader("User-Agent", Http.UserAgent);
            // Without this, the status code and Retry-After read in the catch below are not
            // available.
            ws.Options.CollectHttpResponseDetails = true;
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(5);
            ws.Options.KeepAliveTimeout = TimeSpan.FromSeconds(15);
            try
            {
                using (var watchdog = new CancellationTokenSource(10_000))
                    await ws.ConnectAsync(Url(), watchdog.Token);
                keyIndex = i;
                var t = new Connection(ws);
                lock (gate)
                {
                    connection = t;
                    // A new connection counts audio from zero, so offsets and resumes from the old
                    // one would place results at the wrong time.
                    sentSeconds = 0;
                    resumes.Clear();
                    // The backlog is queued under the same lock Feed takes, so no newer audio can
                    // reach the outbox ahead of it.
                    SendBacklog(t);
                }
                t.SendText("{\"type\":\"KeepAlive\"}");
                if (failed.Count > 0)
                {
                    SwitchNote = "Deepgram " + Describe(failed) + " — now using " + '“' + keys[i].Label + '”';
                    OnStatus?.Invoke(SwitchNote);
                }
                else if (i == 0)
                    SwitchNote = "";
                _ = Task.Run(() => Receive(t));
                return;
            }
            catch (Exception e)
            {
                // HttpStatusCode stays 0 when no HTTP response arrived, and that case is reported
                // as no internet connection below.
                int code = (int)ws.HttpStatusCode;
                string? retryAfter = ws.HttpResponseHeaders != null && ws.HttpResponseHeaders.TryGetValue("Retry-After", out var vals)
                    ? vals.FirstOrDefault() : null;
                ws.Dispose();
                //Deepgram refuses an unknown keyterm as one 400 for the whole batch.
                //Try once more with no vocabulary rather than failing an otherwise valid connection.
                if (code == 400 && vocabulary.Count > 0 && !retriedWithoutTerms)
                {
                    vocabulary = [];
                    retriedWithoutTerms = true;
                    i--;
                    continue;
                }
                ErrorLog.Record((ViaPro ? "Pro listen: " : $"Deepgram connect, key {i + 1}: ")
                                + (code == 0 ? e.GetType().Name + " " + e.Message : $"HTTP {code}"));
                // A 400 still left after the keyterm retry is put down to the language, with no
                // fallback to another key.
                if (code == 400)
                {
                    var afterToggle = ProAccount.IsPro && ServerRegions.Selected is not ServerRegion.America and not ServerRegion.Auto;
                    throw new StreamFailure(4,
                        new Problem("Voice2text can’t work with this language here — pick another language" + (afterToggle ? " or Server" : "") + " in Settings",
                            Problem.ActionKind.Settings, "V05"), null);
                }
                // The account path tries no other keys; every HTTP status goes through ProFailure.
                if (ViaPro && code != 0)
                    throw ProFailure(code, retryAfter);
                // Only these statuses move on to the next key. Anything else ends the attempt at
                // once.
                if (code is 401 or 402 or 403 or 429)
                {
                    failed.Add((keys[i].Label, code));
                    continue;
                }
                throw new StreamFailure(3,
                    code == 0
                        ? new Problem("No internet connection — check Wi-Fi and press Start", null, "N01")
                        : new Problem("Deepgram is having problems — try again in a minute", null, "V04"), null);
            }
        }
        var why = "Deepgram " + Describe(failed);
        // Mixed reasons fall through to the general V01 message.
        if (failed.All(f => f.Code == 402))
            throw new StreamFailure(4, new Problem(why + " — add another key", Problem.ActionKind.VoiceKeys, "V02"), null);
        if (failed.All(f => f.Code == 429))
            throw new StreamFailure(4, new Problem(why + " — wait a few seconds and press Start, or add another key", Problem.ActionKind.VoiceKeys, "V03"), null);
        throw new StreamFailure(4, new Problem(why + " — check your keys", Problem.ActionKind.VoiceKeys, "V01"), null);
    }

    private async Task Receive(Connection t)
    {
        var buffer = new byte[1 << 14];
        var message = new MemoryStream();
        Exception? failure = null;
        try
        {
            while (true)
            {
                var result = await t.Socket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                if (result.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, result.Count);
                if (result.EndOfMessage)
                {
                    if (result.MessageType == WebSocketMessageType.Text)
                        Handle(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
                    message.SetLength(0);
                }
            }
        }
        catch (Exception e) { failure = e; }
        bool current;
        lock (gate) current = t == connection;
        // When SwitchLanguage or Stop has cleared or replaced connection, the old one ends here
        // without a reconnect.
        if (stopped || !current) return; //we switched keys on purpose
        // An aborted socket has no close status, which is logged as 0.
        int code = (int?)t.Socket.CloseStatus ?? 0;
        string desc = t.Socket.CloseStatusDescription ?? "";
        ErrorLog.Record($"stream {Speaker} dropped · close {code}" + (desc.Length == 0 ? "" : " " + desc) + (failure == null ? "" : " · " + failure.GetType().Name));
        // Clearing connection first makes Feed keep audio in the backlog until a connection is back.
        lock (gate) connection = null;
        t.Cancel();
        Commit();
        //Pro-only close code the client would otherwise retry forever: the call is too long
        if (ViaPro && FinalClose(code) is { } fail)
        {
            GiveUp(fail);
            return;
        }
        _ = Task.Run(Reconnect);
    }

    /// <summary>Back on the same key after a drop, with a growing pause between tries, until connected or stopped; the backlog kept meanwhile goes out first.</summary>
    private async Task Reconnect()
    {
        // One loop at a time: a drop and a refused language switch can both ask for one.
        if (Interlocked.Exchange(ref reconnecting, 1) == 1) return;
        try
        {
            var side = Speaker == "Them" ? "their side" : "your side";
            for (var pause = 1; !stopped; pause = Math.Min(pause * 2, 30))
            {
                OnStatus?.Invoke("Reconnecting (" + side + ")…");
                var wait = pause;
                try
                {
                    await Connect(keyIndex);
                    if (stopped) { lock (gate) { connection?.Cancel(); connection = null; } return; }
                    ErrorLog.Record($"stream {Speaker} · reconnected");
                    OnStatus?.Invoke("● Listening · " + side + " reconnected");
                    return;
                }
                catch (StreamFailure fail) when (fail.Kind == 4)
                {
                    GiveUp(fail.Problem);
                    return;
                }
                catch (StreamFailure fail) when (fail.Kind == 5)
                {
                    wait = fail.RetryAfter ?? pause;
                    OnStatus?.Invoke(fail.Problem.Message);
                }
                catch (Exception e)
                {
                    ErrorLog.Record($"stream {Speaker} · reconnect failed · {e.GetType().Name} · next try in {pause} s");
                }
                await Task.Delay(TimeSpan.FromSeconds(wait));
            }
        }
        finally { reconnecting = 0; }
    }

    /// <summary>Reconnecting on a code that will hit the same wall again only loops, so only the user’s next Start may retry.</summary>
    private void GiveUp(Problem p)
    {
        var full = new Problem("Transcription stopped (" + (Speaker == "Them" ? "their side" : "your side") + "). " + p.Message, p.Action, p.Code);
        OnStatus?.Invoke(full.Message);
        OnProblem?.Invoke(full);
    }

    /// <summary>Audio kept while offline goes out first, one second per message, so nothing said during the drop is lost.</summary>
    private void SendBacklog(Connection t)
    {
        if (backlog.Length == 0) return;
        // Whole seconds only; under 32000 bytes is logged as 0 s.
        ErrorLog.Record($"stream {Speaker} · sending {backlog.Length / 32000} s recorded while offline");
        // The backlog is taken to end now, so 640000 bytes (20 s) is stamped as beginning 20 s
        // ago.
        resumes.Add((sentSeconds, DateTime.UtcNow.AddSeconds(-backlog.Length / 32000.0)));
        // 32000 bytes is one second of 16 kHz 16-bit mono. The last piece may be shorter.
        for (int off = 0; off < backlog.Length; off += 32_000)
            Send(backlog[off..Math.Min(off + 32_000, backlog.Length)], t);
        backlog = [];
    }

    private void LogProgress()
    {
        var p = period;
        period = new Progress();
        ErrorLog.Record($"stream {Speaker} · {ProgressEveryTicks * 5} s · "
                        + Describe(p) + (p.AudioBytes > 0 && p.Results == 0 ? " · no text back" : ""));
    }
    private static string Describe(Progress p)
        => $"audio {(p.AudioBytes / 32000.0).ToString("F1", System.Globalization.CultureInfo.InvariantCulture)} s sent · {p.Results} results · {p.Finals} final · {p.Words} words · {p.Chars} chars";

    private void Handle(string json)
    {
        JsonDocument doc;
        // Unparsable messages are ignored.
        try { doc = JsonDocument.Parse(json); } catch { return; }
        using (doc)
        {
        var obj = doc.RootElement;
        // Only a JSON true counts. A missing flag or any other value is false.
        bool Flag(string name) => obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        if (obj.ValueKind != JsonValueKind.Object || !obj.TryGetProperty("type", out var type)) return;
        var kind = type.GetString();
        if (kind == "UtteranceEnd")
        {
            Commit();
            return;
        }
        if (kind != "Results" || !obj.TryGetProperty("channel", out var channel)
            || !channel.TryGetProperty("alternatives", out var alts) || alts.ValueKind != JsonValueKind.Array
            || alts.GetArrayLength() == 0
            || !alts[0].TryGetProperty("transcript", out var tr)
            || tr.ValueKind != JsonValueKind.String) return;
        var text = tr.GetString() ?? "";
        bool final = Flag("is_final");
        bool speechFinal = Flag("speech_final") || Flag("from_finalize");
        int words = final ? text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length : 0;
        var segments = Diarize && alts[0].TryGetProperty("words", out var wordsJson) ? Segments(wordsJson) : [];
        lock (gate)
        {
            if (text.Length > 0)
            {
                period.Results++; total.Results++;
                if (final) { period.Finals++; total.Finals++; period.Words += words; total.Words += words; period.Chars += text.Length; total.Chars += text.Length; }
            }
            if (text.Length > 0 && obj.TryGetProperty("start", out var s) && obj.TryGetProperty("duration", out var d)
                && s.TryGetDouble(out var start) && d.TryGetDouble(out var dur) && WallTime(start + dur) is { } at)
            {
                var ms = (DateTime.UtcNow - at).TotalMilliseconds;
                // Values outside -0.5 s to 30 s are dropped, and sampling stops at 2000 so the
                // sort stays bounded.
                if (ms > -500 && ms < 30_000 && delays.Count < 2000) delays.Add(ms);
            }
            if (final)
            {
                if (text.Length > 0)
                {
                    committed = committed + (committed.Length == 0 ? "" : " ") + text;
                    committedSegments.AddRange(segments);
                }
                // A final piece without speech_final only extends the line. UtteranceEnd or a
                // later speech_final ends it.
                if (speechFinal) CommitLocked(); else Publish(committed, [.. committedSegments], false);
            }
            else Publish(committed.Length == 0 ? text : committed + " " + text, [.. committedSegments, .. segments], false);
        }
        }
    }

    /// <summary>Groups consecutive words by Deepgram's speaker number; -1 where none is given.</summary>
    private static List<(int Speaker, string Text)> Segments(JsonElement words)
    {
        var result = new List<(int Speaker, string Text)>();
        if (words.ValueKind != JsonValueKind.Array) return result;
        foreach (var w in words.EnumerateArray())
        {
            // A word with no speaker number gets -1, and one with neither word field adds an empty
            // word.
            int speaker = w.TryGetProperty("speaker", out var s) && s.TryGetInt32(out var n) ? n : -1;
            string word = w.TryGetProperty("punctuated_word", out var p) && p.ValueKind == JsonValueKind.String
                ? p.GetString()! : w.TryGetProperty("word", out var bare) && bare.ValueKind == JsonValueKind.String ? bare.GetString()! : "";
            // Consecutive words with the same speaker number join one segment: [0 a, 0 b, 1 c]
            // gives (0, "a b") and (1, "c").
            if (result.Count > 0 && result[^1].Speaker == speaker) result[^1] = (speaker, result[^1].Text + " " + word);
            else result.Add((speaker, word));
        }
        return result;
    }

    private void Commit()
    {
        lock (gate) CommitLocked();
    }

    private void CommitLocked()
    {
        // When the line is already empty, for example UtteranceEnd arriving after speech_final,
        // nothing is published.
        if (committed.Length == 0) return;
        Publish(committed, [.. committedSegments], true);
        committed = "";
        committedSegments = [];
    }

    private void Publish(string text, List<(int Speaker, string Text)> segments, bool final)
    {
        // Read once so a filter changed concurrently cannot differ between the null check and the
        // call.
        var filter = SegmentFilter;
        // Without speaker segments, the whole text is passed as one unnumbered segment.
        MainThread.Post(() => transcript.Update(Speaker, filter == null ? text : filter(segments.Count == 0 ? [(-1, text)] : segments, final), final));
    }

    private string GateKind => GateEnabled ? (vad == null ? "loudness" : "Silero VAD") : "off";

    /// <summary>Voice detection: Silero VAD when available, otherwise loudness against an adapting noise floor. Once the gate is open a lower probability keeps it open.</summary>
    private bool HasSpeech(short[] samples)
    {
        if (vad is null)
        {
            //a fixed floor stays as a fallback when the voice model is not in use
            double sum = 0;
            foreach (short s in samples) sum += (double)s * s;
            double rms = samples.Length == 0 ? 0 : Math.Sqrt(sum / samples.Length);
            // rms is floored at 1 so Log10 never sees 0. That floor is about -90 dBFS, and full
            // scale 32768 is 0 dBFS.
            double dbfs = 20 * Math.Log10(Math.Max(rms, 1) / 32768.0);
            // The floor drops at once to anything quieter but rises by only 1% of the gap per
            // chunk, and never above -35 dBFS.
            noiseFloor = dbfs < noiseFloor ? dbfs : Math.Min(-35, noiseFloor + 0.01 * (dbfs - noiseFloor));
            // Speech needs 10 dB over the floor and at least -55 dBFS: a -70 floor gives -55, a
            // -40 floor gives -30.
            return dbfs > Math.Max(noiseFloor + 10, -55);
        }
        foreach (short s in samples) vadInput.Add(s / 32768f);
        bool speech = false;
        int consumed = 0;
        var input = vadInput.ToArray();
        // 512 samples is 32 ms at 16 kHz. A remainder shorter than a window stays in vadInput for
        // the next call.
        while (input.Length - consumed >= SileroVAD.Frame)
        {
            float p = vad.Probability(input.AsSpan(consumed, SileroVAD.Frame));
            consumed += SileroVAD.Frame;
            // A 512-sample window must reach 0.5 to open the gate, but 0.35 keeps it open. The
            // lower bar also applies to later windows of the same call once one has passed.
            if (p >= (gateOpen || speech ? 0.35f : 0.5f)) speech = true;
        }
        vadInput.RemoveRange(0, consumed);
        return speech;
    }

    private bool Gate(byte[] chunk, short[] samples, Connection t)
    {
        if (!GateEnabled) return true;
        bool speechHere = HasSpeech(samples);
        var now = DateTime.UtcNow;
        if (speechHere) speechUntil = now + Hangover;
        if (!gateOpen)
        {
            if (!speechHere)
            {
                preroll = [.. preroll, .. chunk];
                if (preroll.Length > PrerollBytes)
                    preroll = preroll[^PrerollBytes..];
                return false;
            }
            gateOpen = true;
            //the audio about to go out began before now, by the preroll and whatever is pending
            resumes.Add((sentSeconds, now.AddSeconds(-(preroll.Length + pendingAudio.Length) / 32000.0)));
            var opening = pendingAudio.ToArray();
            pendingAudio = new MemoryStream();
            // Preroll goes ahead of the pending bytes, and Feed appends the current chunk after
            // this returns true, so the audio stays in spoken order.
            pendingAudio.Write([.. preroll, .. opening]);
            preroll = [];
            return true;
        }
        // Closing flushes whatever is pending, even below MinChunkBytes, then asks Deepgram to
        // finalise so the last words come back without waiting for more audio.
        if (now > speechUntil)
        {
            gateOpen = false;
            if (pendingAudio.Length > 0)   // the chunk about to close the gate may finish a quiet message
            {
                Send(pendingAudio.ToArray(), t);
                pendingAudio = new MemoryStream();
            }
            t.SendText("{\"type\":\"Finalize\"}");
            preroll = chunk;               //keep this chunk so the next word is not clipped
            return false;
        }
        return true;
    }

    private void Send(byte[] data, Connection t)
    {
        // The first send with no resume yet stamps its start as now minus this chunk's length.
        if (resumes.Count == 0) resumes.Add((sentSeconds, DateTime.UtcNow.AddSeconds(-data.Length / 32000.0)));
        // sentSeconds is the offset in the audio this connection has actually received, which is
        // what Deepgram's start and duration count. Gated-out silence never advances it, so
        // resumes are needed to map results back to wall time.
        sentSeconds += data.Length / 32000.0;
        period.AudioBytes += data.Length;
        total.AudioBytes += data.Length;
        t.Send(data);
    }

    /// <summary>Wall-clock time at which a point of the sent audio was spoken, counted from the latest resume at or before it.</summary>
    private DateTime? WallTime(double audio)
    {
        if (resumes.Count == 0) return null;
        // LastOrDefault yields (0, default) when no resume is at or before the point, and the next
        // line then falls back to the earliest resume.
        var last = resumes.LastOrDefault(x => x.Audio <= audio);
        if (last.Audio == 0 && last.Wall == default) last = resumes[0];
        // With a resume at audio 12.0 s and wall time W, audio 15.5 s was spoken at W + 3.5 s.
        return last.Wall.AddSeconds(audio - last.Audio);
    }

    public void Feed(float[] samples, int count, int channels, int sampleRate)
    {
        lock (gate)
        {
            if (stopped) return;
            // A new converter is made whenever the input rate or channel count changes.
            if (converter == null || !converter.Matches(sampleRate, channels)) converter = new PcmConverter(sampleRate, channels);
            var pcm = converter.Convert(samples, count);
            if (pcm.Length == 0) return;
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            if (connection == null)
            {
                //offline must not throw the mic away: keep the newest 20 s of live audio until a key connects
                backlog = [.. backlog, .. pendingAudio.ToArray(), .. bytes];
                pendingAudio = new MemoryStream();
                // Keeps the newest bytes; the oldest audio is dropped first.
                if (backlog.Length > MaxBacklogBytes) backlog = backlog[^MaxBacklogBytes..];
                return;
            }
            var t = connection;
            if (!Gate(bytes, pcm, t)) return;
            pendingAudio.Write(bytes);
            if (pendingAudio.Length < MinChunkBytes) return;
            Send(pendingAudio.ToArray(), t);
            pendingAudio = new MemoryStream();
        }
    }

    /// <summary>Deepgram takes one language per stream, so the remaining audio goes out on the old connection and a new one opens on the same key.</summary>
    public async Task<Problem?> SwitchLanguage(string code)
    {
        if (code == language || stopped) return null;
        var previous = language;
        Connection? old;
        lock (gate)
        {
            old = connection;
            if (old != null && pendingAudio.Length > 0) Send(pendingAudio.ToArray(), old); //the unfinished chunk belongs to the conversation already in progress
            pendingAudio = new MemoryStream();
            // With connection null, Feed keeps audio in the backlog during the switch, and the new
            // connection sends it first.
            connection = null;
            language = code;
            vocabulary = allVocabulary; //a keyterm list dropped on an earlier refusal is tried again in full
        }
        if (old == null) return null;
        ErrorLog.Record($"stream {Speaker} · language {previous} → {code} · reopening");
        // Finalize goes before CloseStream so the old connection returns its last words.
        old.SendText("{\"type\":\"Finalize\"}");
        old.SendText("{\"type\":\"CloseStream\"}");
        // Waits at most 1.5 s, in 15 polls of 100 ms.
        for (int i = 0; i < 15 && old.Socket.State == WebSocketState.Open; i++) await Task.Delay(100); //lets the final words return before the connection closes
        old.Cancel();
        Commit(); //prefer the old language's text over a blank tile while the new one warms up
        if (stopped) return null;
        try
        {
            await Connect(keyIndex); //same Deepgram key: the balance is the same, only the listener's language differs
            // Stop may have run while this was connecting and seen no connection, so the new one
            // is closed here.
            if (stopped) { lock (gate) { connection?.Cancel(); connection = null; } }
            return null;
        }
        catch (StreamFailure fail) when (fail.Kind == 4)
        {
            //back to the previous language, and retry so empty tiles do not stay
            //empty when the failure was a server tantrum rather than a mistake
            ErrorLog.Record($"stream {Speaker} · language {code} refused · back to {previous}");
            // Only a kind-4 refusal restores the previous language. Any other failure keeps the
            // new one for the reconnect.
            lock (gate) { language = previous; vocabulary = allVocabulary; }
            _ = Task.Run(Reconnect);
            return fail.Problem;
        }
        catch
        {
            _ = Task.Run(Reconnect);
            return null;
        }
    }

    public async Task Stop()
    {
        Connection? t;
        lock (gate)
        {
            // The partial chunk is sent before stopped is set, since Feed drops audio after that.
            if (pendingAudio.Length > 0 && connection != null) Send(pendingAudio.ToArray(), connection);
            pendingAudio = new MemoryStream();
            stopped = true;
            t = connection;
        }
        keepAlive?.Dispose();
        t?.SendText("{\"type\":\"CloseStream\"}");
        // 600 ms is the only wait for late results before the line is committed.
        await Task.Delay(600);   //lets the final results come back
        Commit();
        if (t != null) await t.Close();
        lock (gate)
        {
            connection = null;
            ErrorLog.Record("stream " + Speaker + " total · " + Describe(total));
        }
    }

    /// <summary>One socket with a single writer, so audio and control messages never interleave mid-send.</summary>
    private sealed class Connection
    {
        public readonly ClientWebSocket Socket;
        private readonly Channel<(byte[] Data, bool Text)> outbox =
            Channel.CreateUnbounded<(byte[] Data, bool Text)>(new UnboundedChannelOptions { SingleReader = true });
        private readonly CancellationTokenSource cts = new();

        public Connection(ClientWebSocket socket)
        {
            Socket = socket;
            _ = Task.Run(SendLoop);
        }

        public void Send(byte[] data) => outbox.Writer.TryWrite((data, false));

        public void SendText(string text) => outbox.Writer.TryWrite((Encoding.UTF8.GetBytes(text), true));

        private async Task SendLoop()
        {
            try
            {
                await foreach (var (data, text) in outbox.Reader.ReadAllAsync(cts.Token))
                {
                    // Messages taken while the socket is not open are discarded, not retried.
                    if (Socket.State == WebSocketState.Open)
                        await Socket.SendAsync(new ArraySegment<byte>(data),
                            text ? WebSocketMessageType.Text : WebSocketMessageType.Binary, true, cts.Token);
                }
            }
            catch { }
        }

        public void Cancel()
        {
            outbox.Writer.TryComplete();
            cts.Cancel();
            // Abort also ends the ReceiveAsync waiting in Receive.
            try { Socket.Abort(); } catch { }
        }

        public async Task Close()
        {
            outbox.Writer.TryComplete();
            try
            {
                using var timeout = new CancellationTokenSource(2000);
                // A close that takes over 2 s is abandoned and the socket is aborted.
                await Socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", timeout.Token);
            }
            catch { }
            cts.Cancel();
            try { Socket.Abort(); } catch { }
        }
    }
}
