// Stand-in for the Belritra account site: who a token belongs to, sign-out and Call history.
// Every account here is on the free plan.
namespace Belritra.Stubs;

static class Account
{
    public static void Map(WebApplication app, Accounts accounts)
    {
        app.MapGet("/api/app/me", (HttpRequest request) => accounts.Email(request) is { } email
            ? Results.Json(new { email, pro = false, hoursPerMonth = 0.0, usedHours = 0.0 })
            : Unknown());
        app.MapPost("/api/app/logout", (HttpRequest request) =>
        {
            if (accounts.Email(request) == null) return Unknown();
            accounts.Revoke(request);
            return Results.Ok();
        });
        // Saving a call is a Pro feature, and no account here has Pro.
        app.MapPost("/api/app/calls", (HttpRequest request) => accounts.Email(request) == null ? Unknown() : NeedsPro());
    }

    public static IResult Unknown() => Results.Json(new { error = "Sign in again" }, statusCode: 401);

    public static IResult NeedsPro() => Results.Json(new { error = "This needs Belritra Pro" }, statusCode: 403);
}
