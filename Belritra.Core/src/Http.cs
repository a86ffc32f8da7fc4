using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Belritra;

/// <summary>HTTP with a per-request deadline.</summary>
public static class Http
{
    /// <summary>
    /// One shared client for every request; it can be replaced.
    /// </summary>
    public static HttpClient Client { get; set; } = new();
    public static string UserAgent => "Belritra-Windows/" + Updates.Current;

    /// <summary>Every request the app makes carries the same User-Agent — the worker logs it, and tells the
    /// server a report is from the Windows app by it.</summary>
    public static async Task<HttpResponseMessage> Send(HttpRequestMessage req, double seconds = 30, CancellationToken token = default)
    {
        // Linked, so either the caller's token or the deadline stops the send.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        try
        {
            cts.CancelAfter(TimeSpan.FromSeconds(seconds));
            req.Headers.UserAgent.TryParseAdd(UserAgent);
            req.RequestUri = Server(req.RequestUri!);
            // Returns once headers arrive; the body is read later, outside this deadline.
            return await Client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            throw new NetError(NetError.Kind.TimedOut, "timed out after " + seconds + " s");
        }
        catch (Exception e) when (NetError.From(e) is { } ne) { throw ne; }
    }

    /// <summary>BELRITRA_SERVER, when set (e.g. http://127.0.0.1:5080), takes every request instead of the
    /// host its URL names — the stand-ins in stubs/. Path and query stay; a WebSocket URL keeps its
    /// secure or plain kind from the server's scheme. Unset, the URL is returned as it is.</summary>
    public static Uri Server(Uri url)
    {
        if (Environment.GetEnvironmentVariable("BELRITRA_SERVER") is not { Length: > 0 } server) return url;
        var to = new UriBuilder(new Uri(new Uri(server), url.PathAndQuery));
        if (url.Scheme is "ws" or "wss") to.Scheme = to.Scheme == "https" ? "wss" : "ws";
        return to.Uri;
    }

    public static async Task<(int Status, string Body, HttpResponseMessage Resp)> Fetch(HttpRequestMessage req, double seconds = 30, CancellationToken token = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // This deadline spans send and body together. Example: 10 s with headers at 8 s leaves 2 s
        // for the body.
        cts.CancelAfter(TimeSpan.FromSeconds(seconds));
        // Send gets the caller's token and its own deadline of the same length, so a send that runs
        // out of time is told apart from the caller's cancel.
        var resp = await Send(req, seconds, token).ConfigureAwait(false);
        try
        {
            var body = await resp.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
            // The response goes back to the caller, who then owns and disposes it.
            return ((int)resp.StatusCode, body, resp);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            resp.Dispose();
            throw new NetError(NetError.Kind.TimedOut, "timed out reading the reply");
        }
        catch (Exception e) when (NetError.From(e) is { } ne) { resp.Dispose(); throw ne; }
    }
}
