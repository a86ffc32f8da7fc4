// Stand-in for Deepgram's streaming speech-to-text as DeepgramChannel uses it, and for its key
// check. It recognises no words: it measures the stretches of sound in the audio it is sent and
// answers each with Results messages that state what it measured.
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace Belritra.Stubs;

static class Speech
{
    public static void Map(WebApplication app, Accounts accounts)
    {
        app.Map("/v1/listen", async (HttpContext context) =>
        {
            var key = Accounts.Credential(context.Request, "Token ");
            if (key == null || !accounts.Deepgram.Contains(key)) { context.Response.StatusCode = 401; return; }
            await Listen(context);
        });
        // The app's Pro route: known accounts are refused, since none of them is paid.
        app.Map("/api/app/listen", (HttpContext context) =>
            context.Response.StatusCode = accounts.Email(context.Request) == null ? 401 : 403);
        // Every accepted key gets the same single fixed project here, unlike Deepgram, which lists
        // the projects of the key's own account.
        app.MapGet("/v1/projects", (HttpRequest request) =>
            Accounts.Credential(request, "Token ") is { } key && accounts.Deepgram.Contains(key)
                ? Results.Json(new { projects = new[] { new { project_id = "stand-in", name = "Stand-in project" } } })
                : Results.Json(new { err_code = "INVALID_AUTH", err_msg = "Invalid credentials." }, statusCode: 401));
    }

    /// Refused as a batch, as the real service does: an empty keyterm or one past 100 characters.
    static bool Refused(string? term) => string.IsNullOrWhiteSpace(term) || term.Length > 100;

    static async Task Listen(HttpContext context)
    {
        var query = context.Request.Query;
        // Any encoding but linear16, and a request with no encoding at all, gets 400 here;
        // Deepgram also takes other raw encodings, and containerised audio sent with no encoding.
        if (!SpeechLanguage.All.Any(l => l.Code == query["language"]) || query["keyterm"].Any(Refused)
            || query["encoding"] != "linear16" || !context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        var stream = new Stretches(
            int.TryParse(query["sample_rate"], out var rate) ? rate : 16000,
            int.TryParse(query["endpointing"], out var endpointing) ? endpointing : 10,
            query["interim_results"] == "true", query["diarize"] == "true");
        var buffer = new byte[1 << 16];
        var message = new MemoryStream();
        while (socket.State == WebSocketState.Open)
        {
            var received = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (received.MessageType == WebSocketMessageType.Close) break;
            message.Write(buffer, 0, received.Count);
            if (!received.EndOfMessage) continue;
            var bytes = message.ToArray();
            message.SetLength(0);
            List<string> replies;
            var closing = false;
            if (received.MessageType == WebSocketMessageType.Binary) replies = stream.Feed(bytes);
            else
            {
                var type = JsonDocument.Parse(bytes).RootElement.GetProperty("type").GetString();
                // KeepAlive only keeps the stream open; Finalize and CloseStream settle what is pending.
                replies = type is "Finalize" or "CloseStream" ? stream.Finish(fromFinalize: true) : [];
                closing = type == "CloseStream";
            }
            foreach (var reply in replies)
                await socket.SendAsync(Encoding.UTF8.GetBytes(reply), WebSocketMessageType.Text, true, CancellationToken.None);
            if (closing) break;
        }
        if (socket.State is WebSocketState.Open or WebSocketState.CloseReceived)
            await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None);
    }

    /// Finds stretches of sound in 16-bit mono audio by their level, 10 ms at a time: a stretch
    /// ends after the endpointing silence, or when it is finalised.
    sealed class Stretches(int rate, int endpointingMs, bool interim, bool diarize)
    {
        const double SoundDb = -45;
        readonly List<short> frame = [];
        long position;              // samples heard
        long? start;                // the open stretch's first sample
        long lastSound, lastInterim;

        public List<string> Feed(byte[] pcm)
        {
            var replies = new List<string>();
            var size = rate / 100;
            for (var i = 0; i + 1 < pcm.Length; i += 2)
            {
                frame.Add(BitConverter.ToInt16(pcm, i));
                if (frame.Count < size) continue;
                var rms = Math.Sqrt(frame.Average(s => (double)s * s));
                var loud = 20 * Math.Log10(Math.Max(rms, 1) / 32768.0) > SoundDb;
                position += frame.Count;
                frame.Clear();
                if (loud)
                {
                    start ??= position - size;
                    lastSound = position;
                }
                if (start is not { } from) continue;
                if ((position - lastSound) * 1000 / rate >= endpointingMs) replies.AddRange(Finish());
                else if (interim && lastSound - Math.Max(from, lastInterim) >= rate)
                {
                    lastInterim = lastSound;
                    replies.Add(Results(from, lastSound, final: false, fromFinalize: false));
                }
            }
            return replies;
        }

        public List<string> Finish(bool fromFinalize = false)
        {
            if (start is not { } from) return [];
            start = null;
            lastInterim = 0;
            return [Results(from, lastSound, final: true, fromFinalize)];
        }

        string Results(long from, long to, bool final, bool fromFinalize)
        {
            double Seconds(long samples) => Math.Round(samples / (double)rate, 3);
            var length = Seconds(to - from);
            var text = "sound " + length.ToString("0.0", CultureInfo.InvariantCulture) + " seconds";
            var said = text.Split(' ');
            // Every word and transcript gets a fixed confidence of 1.0, where Deepgram reports its
            // own measure for each.
            var words = said.Select((w, i) => new Dictionary<string, object>
            {
                ["word"] = w, ["punctuated_word"] = w, ["confidence"] = 1.0,
                ["start"] = Seconds(from) + length * i / said.Length, ["end"] = Seconds(from) + length * (i + 1) / said.Length,
            }).ToList();
            // Every word is put on speaker 0 however many voices the audio holds; Deepgram's
            // diarisation numbers each speaker it tells apart.
            if (diarize) foreach (var w in words) w["speaker"] = 0;
            return JsonSerializer.Serialize(new
            {
                type = "Results", start = Seconds(from), duration = length,
                is_final = final, speech_final = final && !fromFinalize, from_finalize = fromFinalize,
                channel = new { alternatives = new[] { new { transcript = text, confidence = 1.0, words } } },
            });
        }
    }
}
