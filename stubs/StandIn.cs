// Stand-in for the servers Belritra talks to and this machine can't reach: Deepgram's streaming
// API and key check, the AI providers, the Belritra account and the update feed. Started with
// `dotnet run --project stubs -- --urls http://127.0.0.1:5080`; BELRITRA_SERVER=http://127.0.0.1:5080
// then sends the program's traffic here. No account here is paid, so nothing passes the Pro check.
using System.Text.Json;

namespace Belritra.Stubs;

public static class StandIn
{
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var accounts = Accounts.Load(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        app.UseWebSockets();
        Speech.Map(app, accounts);
        Models.Map(app, accounts);
        Account.Map(app, accounts);
        app.MapGet("/version.json", () => Results.File(Path.Combine(AppContext.BaseDirectory, "version.json"), "application/json"));
        return app;
    }

    public static void Main(string[] args) => Build(args).Run();
}

/// The stand-in's own records (accounts.json): the keys Deepgram and the AI providers accept, the
/// keys out of credit, and the sign-in tokens with their account's email.
public sealed class Accounts
{
    public HashSet<string> Deepgram { get; set; } = [];
    public HashSet<string> AI { get; set; } = [];
    public HashSet<string> OutOfCredit { get; set; } = [];
    public Dictionary<string, string> Tokens { get; set; } = [];
    /// Tokens signed out since the start; the site no longer knows them.
    readonly HashSet<string> revoked = [];

    public static Accounts Load(string path) =>
        JsonSerializer.Deserialize<Accounts>(File.ReadAllText(path), new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;

    /// The credential after the scheme word in the Authorization header, e.g. "Token " or "Bearer ".
    public static string? Credential(HttpRequest request, string scheme) =>
        request.Headers.Authorization.ToString() is var h && h.StartsWith(scheme, StringComparison.Ordinal) ? h[scheme.Length..] : null;

    /// The signed-in account's email for the request's bearer token; null for an unknown token.
    public string? Email(HttpRequest request)
    {
        var token = Credential(request, "Bearer ");
        lock (revoked)
            return token != null && !revoked.Contains(token) && Tokens.TryGetValue(token, out var email) ? email : null;
    }

    public void Revoke(HttpRequest request)
    {
        lock (revoked) revoked.Add(Credential(request, "Bearer ")!);
    }
}
