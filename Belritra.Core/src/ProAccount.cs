using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace Belritra;

/// The account signed in to the site: its token is stored as one API key.
public static class ProAccount
{
	public const string Site = "https://portal.example";
	public static bool? TestPro;   // true | false | null — overrides the live flag when set
	public static double UsedHours;
	public static double HoursPerMonth;
	public const double WarnAt = 0.9;   // share of the monthly hours at which to warn
	public const string UpgradeURL = Site + "/account/?plan=upgrade";
	public const string TrialURL = Site + "/account/?connect=app&plan=pro";

	/// <summary>
	/// The token is the key of the first entry under "belritra"; its label holds the email.
	/// </summary>
	public static string? Token => KeyStore.Load("belritra").FirstOrDefault()?.Key;
	public static bool SignedIn => Token != null;

	public static bool IsPro
	{
		// A set TestPro wins; otherwise the stored flag counts only while a token exists, so it is
		// ignored after sign-out.
		get => TestPro ?? (SignedIn && Defaults.GetBool("proActive"));
		set => Defaults.Set("proActive", value);
	}

	/// Whether finished calls are saved to the account.
	public static bool SaveCalls
	{
		// True when never set.
		get => Defaults.GetBoolOrNull("saveToAccount") ?? true;
		set => Defaults.Set("saveToAccount", value);
	}

	public static string Usage = "";
	public static string Hours = "";
	public static string Email => KeyStore.Load("belritra").FirstOrDefault()?.Label ?? "";

	/// Fraction of the monthly hours used, or null off-plan.
	public static double? UsedShare => IsPro && HoursPerMonth > 0 ? UsedHours / HoursPerMonth : null;

	/// Fresh account (not signed in): nothing saved at all.
	public static bool NeedsTrial => !SignedIn && KeyStore.Load(VoiceProviders.KeyID(VoiceProvider.Deepgram)).Count == 0
		&& AIProviders.All.All(p => p == AIProvider.Belritra || KeyStore.Load(p.KeyID()).Count == 0);

	/// Checks the sign-in token with the site and updates the account state.
	public static async Task<Me> Refresh()
	{
		var token = Token;
		// Without a token no request is made and null is returned.
		if (token == null) return null!;
		var req = new HttpRequestMessage(HttpMethod.Get, $"{Site}/api/app/me");
		req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
		int status; string body;
		// A failure to reach the site becomes N05; HTTP errors arrive as a status and are handled
		// below.
		try { (status, body, _) = await Http.Fetch(req, 15); }
		catch (Exception e)
		{
			ErrorLog.Record("account: " + e.Message);
			throw new Problem("No internet connection — couldn’t reach your Belritra account", null, "N05");
		}
		if (status != 200) ErrorLog.Record($"account: HTTP {status}");
		// A 401 clears the token first, so SignedIn is false by the time the sign-in prompt shows.
		if (status == 401)
		{
			SignOutLocally();
			throw new Problem("Sign in to Belritra again", Problem.ActionKind.SignIn, "P01");
		}
		// Other failures keep the token and the previous account state; 429 gets its own message.
		if (status != 200)
			throw new Problem(status == 429 ? "Too many sign-in attempts — wait a minute and try again"
				: "Your Belritra account isn’t reachable right now — try again soon", Problem.ActionKind.SignIn, "P09");
		Me me;
		try
		{
			// A missing property or a wrong type throws into the catch, which reports P09.
			using var d = JsonDocument.Parse(body);
			var r = d.RootElement;
			me = new Me(
				r.GetProperty("email").GetString() ?? "",
				r.GetProperty("pro").GetBoolean(),
				r.GetProperty("hoursPerMonth").GetDouble(),
				r.GetProperty("usedHours").GetDouble());
		}
		catch
		{
			// Only the first 200 characters of the reply are logged.
			ErrorLog.Record("account: unexpected reply " + (body.Length > 200 ? body[..200] : body));
			throw new Problem("Your Belritra account isn’t reachable right now — try again soon", Problem.ActionKind.SignIn, "P09");
		}

		// Saves the token again under the current email, which keeps the label in step with the
		// account.
		KeyStore.Save(new List<APIKey> { new APIKey(me.Email, token) }, "belritra");
		IsPro = me.Pro;
		// Empty when not Pro. With 7.5 of 60 hours used: "7.5 of 60 h this month" and, below,
		// "7h30m of 60 h".
		Usage = me.Pro ? $"{Fmt(me.UsedHours)} of {Fmt(me.HoursPerMonth)} h this month" : "";
		Hours = me.Pro ? $"{HoursMinutes(me.UsedHours)} of {Fmt(me.HoursPerMonth)} h" : "";
		// State changes only after a reply parsed fully, so every failure above leaves the old
		// values.
		UsedHours = me.UsedHours;
		HoursPerMonth = me.HoursPerMonth;
		return me;
	}

	public static void SignOutLocally()
	{
		// Saving an empty list removes the token, which makes SignedIn false.
		KeyStore.Save(new List<APIKey>(), "belritra");
		IsPro = false;
		Usage = ""; Hours = "";
		UsedHours = 0; HoursPerMonth = 0;
	}

	/// Revokes the token on the site, then drops it here.
	public static async Task SignOut()
	{
		if (Token is { } token)
		{
			var req = new HttpRequestMessage(HttpMethod.Post, $"{Site}/api/app/logout");
			req.Headers.TryAddWithoutValidation("Authorization", $"Bearer {token}");
			try { await Http.Fetch(req, 10); } catch { /* best effort — clear locally regardless */ }
		}
		// Runs whether or not there was a token or the revoke succeeded.
		SignOutLocally();
	}

	/// "45m", "2h30m", "3h" — minutes rounded to the nearest one (negative floor 0).
	public static string HoursMinutes(double h)
	{
		// 2.5 h is 150 minutes, giving "2h30m"; 0.5 minute rounds up to "1m"; a negative value
		// gives "0m".
		var total = Math.Max((int)Math.Round(h * 60, MidpointRounding.AwayFromZero), 0);
		var hh = total / 60;
		var mm = total % 60;
		return hh == 0 ? $"{mm}m" : mm == 0 ? $"{hh}h" : $"{hh}h{mm}m";
	}

	/// Up to one decimal, trailing zero dropped ("60", "7.5").
	private static string Fmt(double h)
		=> h == Math.Round(h)
			? ((long)h).ToString(System.Globalization.CultureInfo.InvariantCulture)
			: h.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);

	/// <summary>
	/// Field order matches the constructor call in Refresh.
	/// </summary>
	public sealed record Me(string Email, bool Pro, double HoursPerMonth, double UsedHours);
}
