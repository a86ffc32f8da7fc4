/*
 * Runs the program's network clients against a local server from StandIn.Build, which they reach
 * through the BELRITRA_SERVER environment variable. The facts cover two-sided streaming
 * transcription, reconnects, language switches, answers with citations and fallbacks, refused
 * keys, notes, word hints, model lists, account sign-in and the update feed. StandInServer is a
 * class fixture, so one server serves every fact in ServerTests. The variable is process-wide, so
 * facts that need their own server, or none, save it, repoint it and restore it in finally.
 * Answers arrive through the assistant's callbacks and are awaited with timeouts.
 */
using Belritra.Stubs;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace Belritra.Tests;

/// The stand-in servers of stubs/, started in this process on a free port, with BELRITRA_SERVER
/// pointing the program's traffic at them.
public sealed class StandInServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the OS pick a free port; the real address is read from app.Urls once the server
    /// has started.
    /// </summary>
    readonly WebApplication app = StandIn.Build(["--urls", "http://127.0.0.1:0"]);

    public StandInServer()
    {
        // Started synchronously so the server is already listening before its address is published
        // to the clients.
        app.StartAsync().GetAwaiter().GetResult();
        Environment.SetEnvironmentVariable("BELRITRA_SERVER", app.Urls.First());
    }

    public void Dispose()
    {
        // Cleared before stopping, so nothing afterwards resolves to a port that is closing.
        Environment.SetEnvironmentVariable("BELRITRA_SERVER", null);
        app.StopAsync().GetAwaiter().GetResult();
    }
}

public class ServerTests : CoreTest, IClassFixture<StandInServer>
{
    // Records of stubs/accounts.json.
    const string DeepgramKey = "3f5c0e1a9b7d4c2e8f6a1b3c5d7e9f0a2b4c6d8e";
    const string AIKey = "sk-stand-in-main", SpentKey = "sk-stand-in-spent";

    /// <summary>
    /// Writes a two-row price table into the first knowledge folder and indexes it. Rows are then
    /// cited by file and key, as prices.csv · Unit 12.
    /// </summary>
    static async Task<KnowledgeBase> PriceList()
    {
        var folder = KnowledgeBase.List()[0];
        File.WriteAllText(Path.Combine(folder, "prices.csv"), "Unit,Price,Beds\nUnit 12,950000,2\nUnit 14,1200000,3\n");
        var kb = new KnowledgeBase();
        await kb.Reindex([folder]);
        return kb;
    }

    /// <summary>
    /// Begin starts a call. Each line is split at ': ' into speaker and the text after it, and fed
    /// as final; any second ': ' would cut the text short.
    /// </summary>
    static Transcript Heard(params string[] lines)
    {
        var transcript = new Transcript();
        transcript.Begin();
        foreach (var line in lines) transcript.Update(line.Split(": ")[0], line.Split(": ")[1], true);
        return transcript;
    }

    /// An answer as the panel gets it: the final text, or the problem shown instead.
    static async Task<string> Answer(Assistant assistant, Transcript transcript, IReadOnlyList<byte[]>? images = null)
    {
        // Whichever arrives first, the final update or a problem, completes the task. TrySetResult
        // ignores anything that comes later.
        var done = new TaskCompletionSource<string>();
        assistant.OnUpdate = (text, final) => { if (final) done.TrySetResult(text); };
        assistant.OnProblem = problem => done.TrySetResult(problem.Code + " " + problem.Message);
        assistant.Answer(transcript, true, false, images);
        // The 30-second bound makes a missing callback fail the fact instead of hanging it.
        return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    /// <summary>
    /// Selects the provider, saves its keys under the provider's key ID and stores the model as
    /// aiModel.&lt;id&gt;. Later Answer calls read all three.
    /// </summary>
    static void UseAI(AIProvider provider, string model, params APIKey[] keys)
    {
        AIProviders.Selected = provider;
        KeyStore.Save([.. keys], provider.KeyID());
        Defaults.Set("aiModel." + provider.KeyID(), model);
    }

    [Fact]
    public async Task BothSidesAreTranscribedAfterARefusedKey()
    {
        // MainThread posts run inline under one lock, so callbacks from both channels never
        // overlap. The original Post is restored in finally.
        var ui = new object();
        var post = MainThread.Post;
        MainThread.Post = a => { lock (ui) a(); };
        try
        {
            var transcript = new Transcript();
            var heard = new TaskCompletionSource();
            transcript.OnFinal = _ => { if (transcript.Lines.DistinctBy(l => l.Speaker).Count() == 2) heard.TrySetResult(); };
            // Old comes first. The last assertion expects it to be rejected and Main used instead.
            List<APIKey> keys = [new("Old", new string('0', 40)), new("Main", DeepgramKey)];
            // A pasted paragraph is refused as a keyterm, so the stream opens without the terms.
            var you = new DeepgramChannel("You", transcript, keys, "en", ["Kubernetes", new string('x', 120)]);
            // Both sides share one transcript and key list but have their own streams.
            var them = new DeepgramChannel("Them", transcript, keys, "en", []);
            await you.Start();
            await them.Start();

            // The recording as the capture delivers it: 48 kHz stereo float, 10 ms a buffer.
            var speech = Wav.Read(Path.Combine(AppContext.BaseDirectory, "speech.wav"));
            // Each 16 kHz mono sample is repeated six times: three for 16 to 48 kHz and two for
            // the stereo pair.
            var captured = speech.SelectMany(s => Enumerable.Repeat(s, 6)).ToArray();
            // 960 floats are 480 stereo frames, which is 10 ms at 48 kHz. The last buffer may be
            // shorter.
            for (var at = 0; at < captured.Length; at += 960)
            {
                var buffer = captured[at..Math.Min(at + 960, captured.Length)];
                you.Feed(buffer, buffer.Length, 2, 48000);
                them.Feed(buffer, buffer.Length, 2, 48000);
            }
            // OnFinal completes this only once both speakers have a final line.
            await heard.Task.WaitAsync(TimeSpan.FromSeconds(20));
            await Task.WhenAll(you.Stop(), them.Stop());

            // One final line per side is expected, holding the sound length in seconds.
            Assert.Matches(@"^sound \d\.\d seconds$", Assert.Single(transcript.Lines, l => l.Speaker == "You").Text);
            Assert.Matches(@"^sound \d\.\d seconds$", Assert.Single(transcript.Lines, l => l.Speaker == "Them").Text);
            Assert.Equal("Deepgram key “Old” was rejected — now using “Main”", them.SwitchNote);
        }
        finally { MainThread.Post = post; }
    }

    [Fact]
    public async Task ADroppedStreamReconnectsAndSendsWhatWasSaidMeanwhile()
    {
        // Binding port 0 and releasing it yields a free port. The server can then be stopped and
        // rebuilt on the same fixed URL the channel keeps using.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var url = "http://127.0.0.1:" + ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The fixture's address is kept here and restored in finally, so later facts reach the
        // shared server again.
        var shared = Environment.GetEnvironmentVariable("BELRITRA_SERVER");
        Environment.SetEnvironmentVariable("BELRITRA_SERVER", url);
        var server = StandIn.Build(["--urls", url]);
        try
        {
            await server.StartAsync();
            var transcript = new Transcript();
            TaskCompletionSource dropped = new(), back = new(), heard = new();
            transcript.OnFinal = _ => heard.TrySetResult();
            // Status texts route to the matching completion source. Any other status completes a
            // throwaway one.
            var channel = new DeepgramChannel("Them", transcript, [new("Main", DeepgramKey)], "en", [])
            {
                OnStatus = status => (status.StartsWith("Reconnecting") ? dropped : status.EndsWith("reconnected") ? back : new()).TrySetResult(),
            };
            await channel.Start();
            // The 100 ms token cuts shutdown short, so the open stream is dropped rather than
            // closed gracefully.
            await server.StopAsync(new CancellationTokenSource(100).Token);
            await dropped.Task.WaitAsync(TimeSpan.FromSeconds(20));

            // Said while the connection is down: kept, then sent first once it is back.
            var speech = Wav.Read(Path.Combine(AppContext.BaseDirectory, "speech.wav"));
            // Fed while disconnected, at 16 kHz mono as the file stores it. The channel has to
            // hold this audio until the reconnect.
            channel.Feed(speech, speech.Length, 1, 16000);
            // A new server on the same URL is what the channel's retries reach.
            server = StandIn.Build(["--urls", url]);
            await server.StartAsync();
            await back.Task.WaitAsync(TimeSpan.FromSeconds(20));
            await heard.Task.WaitAsync(TimeSpan.FromSeconds(20));
            await channel.Stop();

            Assert.Matches(@"^sound \d\.\d seconds$", Assert.Single(transcript.Lines).Text);
        }
        finally
        {
            // By now server is the second instance; the first was already stopped above.
            await server.StopAsync();
            Environment.SetEnvironmentVariable("BELRITRA_SERVER", shared);
        }
    }

    [Fact]
    public async Task ALanguageSwitchMidCallReopensTheStream()
    {
        var transcript = new Transcript();
        TaskCompletionSource back = new(), heard = new();
        transcript.OnFinal = _ => heard.TrySetResult();
        var channel = new DeepgramChannel("Them", transcript, [new("Main", DeepgramKey)], "en", [])
        {
            OnStatus = status => { if (status.EndsWith("reconnected")) back.TrySetResult(); },
        };
        await channel.Start();

        // Refused: named, and the side is back on the language it had.
        Assert.Equal("V05", (await channel.SwitchLanguage("xx"))?.Code);
        // The refused switch reopens the stream on en, which shows up as the reconnected status.
        await back.Task.WaitAsync(TimeSpan.FromSeconds(20));
        Assert.Equal("en", channel.Language);

        // Null means the service accepted the new language.
        Assert.Null(await channel.SwitchLanguage("es"));
        var speech = Wav.Read(Path.Combine(AppContext.BaseDirectory, "speech.wav"));
        channel.Feed(speech, speech.Length, 1, 16000);
        await heard.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await channel.Stop();

        Assert.Equal("es", channel.Language);
        Assert.Matches(@"^sound \d\.\d seconds$", Assert.Single(transcript.Lines).Text);
    }

    [Fact]
    public async Task ALanguageTheServiceRefusesIsNamed()
    {
        // The channel starts with a language the service refuses.
        var channel = new DeepgramChannel("Them", new Transcript(), [new("Main", DeepgramKey)], "xx", []);

        // Start itself throws, rather than reporting through a callback.
        var failure = await Assert.ThrowsAsync<StreamFailure>(channel.Start);

        Assert.Equal(("V05", 4), (failure.Problem.Code, failure.Kind));
    }

    [Fact]
    public async Task AnswerCitesTheTableRowItUsed()
    {
        UseAI(AIProvider.Gemini, "gemini-2.5-flash", new APIKey("Main", AIKey));
        // PriceList supplies the indexed table this answer cites.
        var assistant = new Assistant { Knowledge = await PriceList() };

        var answer = await Answer(assistant, Heard("You: Hello", "Them: How much is unit 12?"));

        // The expected reply is the last heard line, then a Source line naming the file and row
        // key.
        Assert.Equal("Them: How much is unit 12?\n\nSource: prices.csv · Unit 12", answer);
    }

    [Fact]
    public async Task AnswerFallsBackAcrossKeysAndModels()
    {
        // Spent is tried before Main. The model list below sets the fallback order after
        // gemini-1.5-pro.
        UseAI(AIProvider.Gemini, "gemini-1.5-pro", new APIKey("Spent", SpentKey), new APIKey("Main", AIKey));
        Defaults.Set("aiModels.gemini", ["gemini-1.5-pro", "gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-3-flash-preview"]);

        var answer = await Answer(new Assistant(), Heard("Them: Can we start in May?"));

        // Two notes follow the text: one names the model that answered and the busy one, the other
        // names the spent key and the key used.
        Assert.Equal("Them: Can we start in May?\n\nAnswered by gemini-2.5-flash-lite — gemini-1.5-pro was busy." +
            "\n\nGoogle Gemini key “Spent” ran out of credit — answered with “Main”.", answer);
    }

    [Fact]
    public async Task AModelThatJustFailedIsSkippedOnTheNextAnswer()
    {
        // gemini-2.0-pro fails and gemini-2.5-flash-lite answers.
        Defaults.Set("aiModels.gemini", ["gemini-2.0-pro", "gemini-2.5-flash-lite"]);
        List<APIKey> keys = [new("Main", AIKey)];

        // The first call falls back after trying gemini-2.0-pro; the second skips it.
        for (var i = 0; i < 2; i++)
            Assert.Equal("gemini-2.5-flash-lite", await CloudLLM.StreamResilient(AIProvider.Gemini, "gemini-2.0-pro", keys, "Answer.", "Them: Hi", _ => { }));

        // Flushed so every record is in the file before it is read.
        ErrorLog.Flush();
        // Exactly one cooling down line for gemini-2.0-pro shows it was marked after the first
        // failure and not tried again.
        Assert.Single(File.ReadAllLines(ErrorLog.FilePath), l => l.Contains("gemini-2.0-pro") && l.EndsWith("cooling down"));
    }

    [Fact]
    public async Task RefusedKeysAndUnpaidAccountsGetNoAnswer()
    {
        UseAI(AIProvider.OpenAI, "gpt-5-mini", new APIKey("Old", "sk-wrong"));
        // A refused key gives the problem code and message in place of any answer text.
        Assert.Equal("M03 OpenAI key “Old” doesn’t work", await Answer(new Assistant(), Heard("Them: Hi there")));

        UseAI(AIProvider.Belritra, "claude-sonnet-4-5", new APIKey("ann@example.com", "rt_stand_in_ann"));
        // This account is signed in without Pro, so the paid provider answers with P03.
        Assert.Equal("P03 This needs Belritra Pro", await Answer(new Assistant(), Heard("Them: Hi there")));
    }

    [Fact]
    public async Task ScreenshotsGoWithTheQuestion()
    {
        UseAI(AIProvider.Anthropic, "claude-haiku-4-5", new APIKey("Main", AIKey));

        // Each image is just the JPEG start and end markers, sent with an empty transcript.
        var answer = await Answer(new Assistant(), new Transcript(), [[0xFF, 0xD8, 0xFF, 0xD9], [0xFF, 0xD8, 0xFF, 0xD9]]);

        // The reply shows the empty-transcript placeholder and the count of images received.
        Assert.Equal("(nothing yet) (2 images)", answer);
    }

    [Fact]
    public async Task NotesAreWrittenAndSavedAfterTheCall()
    {
        UseAI(AIProvider.Anthropic, "claude-haiku-4-5", new APIKey("Main", AIKey));
        // With saveTranscripts set, each call's transcript is written to Transcript.Folder.
        Defaults.Set("saveTranscripts", true);
        var transcript = Heard("You: Shall we sign today?", "Them: Send the contract first", "You: I will send it tonight");
        var notes = new TaskCompletionSource<(string Text, string? Path, string Note)>();
        // OnNotes receives the notes text, the saved file path and a note string, which is
        // expected to be empty.
        var assistant = new Assistant { OnNotes = (text, path, note) => notes.TrySetResult((text, path, note)) };

        // The callback passed here is ignored; the result is awaited through OnNotes.
        assistant.Notes(transcript, true, _ => { });
        var (text, path, note) = await notes.Task.WaitAsync(TimeSpan.FromSeconds(30));

        Assert.Equal(("You: I will send it tonight", ""), (text, note));
        // Notes are saved under Home.Root in Documents, with a file name beginning Notes.
        Assert.StartsWith(Path.Combine(Home.Root, "Documents", "Belritra", "Notes "), path);
        // The saved file has a heading, the notes and a footer line after ---.
        Assert.Matches(@"^# Meeting notes — .+\n\nYou: I will send it tonight\n\n---\nNotes by Belritra Free", File.ReadAllText(path!));
        // A call started a second later keeps the transcript of the one before.
        await Task.Delay(1000);
        // Heard calls Begin on a new Transcript, which must not overwrite the earlier call's saved
        // file.
        Heard("Them: One more thing");
        // The earlier transcript is found by its content among files named Transcript.
        Assert.Contains(Directory.GetFiles(Transcript.Folder, "Transcript *"), f => File.ReadAllText(f).Contains("Them: Send the contract first"));
    }

    [Fact]
    public async Task WordHintsAreTermsOfTheLine()
    {
        // Keys saved under groq are the ones Fetch uses for AIProvider.Groq.
        KeyStore.Save([new APIKey("Main", AIKey)], "groq");
        var line = "Necesitamos el presupuesto para mañana";

        var (hints, model) = await WordHints.Fetch(line, ["You: Hola"], "English", LanguageLevel.A2, AIProvider.Groq, "llama-3.1-8b-instant");

        Assert.Equal("llama-3.1-8b-instant", model);
        // Each term of the line is paired with its reversed spelling. Short words such as el and
        // para are left out.
        Assert.Equal([new Hint("Necesitamos", "somatiseceN"), new Hint("presupuesto", "otseupuserp"), new Hint("mañana", "anañam")], hints);
    }

    [Fact]
    public async Task ModelListsAndKeyChecks()
    {
        // Each provider's model list is fetched with the same key.
        Assert.Equal(["gpt-5", "gpt-5-mini", "gpt-5-nano", "o4-mini"], await CloudLLM.ListModels(AIProvider.OpenAI, AIKey));
        Assert.Equal(["gemini-2.5-flash", "gemini-2.5-flash-lite", "gemini-2.5-pro", "gemini-3-flash-preview"], await CloudLLM.ListModels(AIProvider.Gemini, AIKey));
        Assert.Equal(["openrouter/free", "google/gemma-4-31b-it:free", "meta-llama/llama-4-scout:free", "nvidia/nemotron-3-super-120b:free"],
            await CloudLLM.ListModels(AIProvider.OpenRouter, AIKey));
        // A wrong key surfaces as HTTPError carrying the HTTP status code.
        Assert.Equal(401, (await Assert.ThrowsAsync<CloudLLM.HTTPError>(() => CloudLLM.ListModels(AIProvider.OpenRouter, "sk-wrong"))).Code);
        // Only OpenRouter's own requests count towards its daily allowance.
        List<APIKey> backup = [new("Backup", "sk-stand-in-backup")];
        // One call goes to OpenRouter and one to Gemini, both with the backup key.
        await CloudLLM.Stream(AIProvider.OpenRouter, "openrouter/free", backup, "Answer.", "Them: Hi", _ => { });
        await CloudLLM.Stream(AIProvider.Gemini, "gemini-2.5-flash", backup, "Answer.", "Them: Hi", _ => { });
        // Only the OpenRouter call counts, so the usage reads 1 used out of 50.
        Assert.Equal("OK · free requests today: 1 used, 49 left of 50", await CloudLLM.OpenRouterUsage("sk-stand-in-backup"));
        Assert.Equal("no credit left on this account", await CloudLLM.OpenRouterUsage(SpentKey));
        // The Deepgram check accepts the Deepgram key and rejects the AI key.
        Assert.Equal("OK", await KeyStore.TestDeepgram(DeepgramKey));
        Assert.Equal("rejected by Deepgram", await KeyStore.TestDeepgram(AIKey));

        // A server that never answers times out as a network error.
        var server = Environment.GetEnvironmentVariable("BELRITRA_SERVER");
        // The listener is started but never accepts or answers, so a request to it waits until it
        // times out.
        using var silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start();
        // LocalEndpoint prints as address:port, which completes the URL.
        Environment.SetEnvironmentVariable("BELRITRA_SERVER", "http://" + silent.LocalEndpoint);
        // The request names a public host, but with BELRITRA_SERVER set it goes to the silent
        // listener and fails as TimedOut.
        try { Assert.Equal(NetError.Kind.TimedOut, (await Assert.ThrowsAsync<NetError>(() => Http.Fetch(new(HttpMethod.Get, "https://openrouter.ai/api/v1/key"), 1))).Code); }
        finally { Environment.SetEnvironmentVariable("BELRITRA_SERVER", server); }
    }

    [Fact]
    public async Task AccountSignsInFreeAndOut()
    {
        // An empty key name with the account token, stored under the belritra key ID.
        KeyStore.Save([new APIKey("", "rt_stand_in_bob")], "belritra");

        // Refresh reads the account for the stored token: it has an email but no Pro.
        var me = await ProAccount.Refresh();
        Assert.Equal(("bob@example.com", false), (ProAccount.Email, ProAccount.IsPro));
        Assert.False(me.Pro);
        // After SignOut, SignedIn is false.
        await ProAccount.SignOut();
        Assert.False(ProAccount.SignedIn);

        // The site has revoked the token: signing in with it again is refused.
        KeyStore.Save([new APIKey("", "rt_stand_in_bob")], "belritra");
        // Refresh with the revoked token throws Problem P01 and leaves the account signed out.
        Assert.Equal("P01", (await Assert.ThrowsAsync<Problem>(ProAccount.Refresh)).Code);
        Assert.False(ProAccount.SignedIn);
    }

    [Fact]
    public async Task UpdateFeedNamesTheLatestRelease()
    {
        var release = await Updates.Latest();

        // The expected release carries a download link and the release notes from the feed.
        Assert.Equal(new Updates.Release("1.4.0", "https://updates.example/download/Belritra-1.4.0.exe", "Faster answers and word hints in Polish."), release);
    }
}
