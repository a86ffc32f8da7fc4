using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace Belritra;

public static class AIProviders
{
	/// <summary>
	/// Declaration order, so Belritra comes first and FromRaw checks it first.
	/// </summary>
	public static readonly AIProvider[] All = Enum.GetValues<AIProvider>();

	/// The display name, also stored in Defaults under "aiProvider".
	public static string Raw(this AIProvider p) => p switch
	{
		AIProvider.Belritra => "Belritra Pro (no key)",
		AIProvider.Gemini => "Google Gemini (free key)",
		AIProvider.OpenRouter => "OpenRouter (free models)",
		AIProvider.Groq => "Groq (free tier)",
		AIProvider.OpenAI => "OpenAI",
		_ => "Claude (Anthropic)",
	};

	/// <summary>
	/// The cast to nullable makes an unknown name give null; without it FirstOrDefault would return
	/// default(AIProvider), which is Belritra.
	/// </summary>
	public static AIProvider? FromRaw(string raw) => All.Cast<AIProvider?>().FirstOrDefault(p => p.Value.Raw() == raw);

	/// The lowercase form used as the `KeyStore` identifier.
	public static string KeyID(this AIProvider p) => p switch
	{
		AIProvider.Belritra => "belritra",
		AIProvider.Gemini => "gemini",
		AIProvider.OpenRouter => "openrouter",
		AIProvider.Groq => "groq",
		AIProvider.OpenAI => "openai",
		_ => "anthropic",
	};

	/// "Claude", "Gemini", … — the raw name up to its bracket.
	public static string ShortName(this AIProvider p)
	{
		var raw = p.Raw();  // "Claude (Anthropic)"
		// A name with no " (", such as "OpenAI", is returned whole.
		var paren = raw.IndexOf(" (", StringComparison.Ordinal);
		return paren < 0 ? raw : raw[..paren];
	}

	/// <summary>
	/// Anthropic is the default arm here and in every switch above, so a provider added without its
	/// own arm silently gets Anthropic's values.
	/// </summary>
	public static string BaseURL(this AIProvider p) => p switch
	{
		AIProvider.Belritra => "https://portal.example/api/app/v1",
		AIProvider.Gemini => "https://generativelanguage.googleapis.com/v1beta/openai",
		AIProvider.OpenRouter => "https://openrouter.ai/api/v1",
		AIProvider.Groq => "https://api.groq.com/openai/v1",
		AIProvider.OpenAI => "https://api.openai.com/v1",
		_ => "https://api.anthropic.com/v1",
	};

	/// How to get a key for the service.
	public static string KeyHelp(this AIProvider p) => p switch
	{
		AIProvider.Belritra => "No key needed — sign in with your Belritra Pro account in Settings → Account.",
		AIProvider.Gemini => "Get a free key at aistudio.google.com → Get API key. Note: on Google's free tier your prompts may be used to improve Google's models.",
		AIProvider.OpenRouter => "Create a key at openrouter.ai → Keys. Models ending in “:free” cost nothing.",
		AIProvider.Groq => "Create a free key at console.groq.com → API Keys.",
		AIProvider.OpenAI => "Create a key at platform.openai.com → API keys (paid).",
		_ => "Create a key at console.anthropic.com → API Keys (paid).",
	};

	/// The default service, stored under "aiProvider"; Gemini when unset.
	public static AIProvider Selected
	{
		// The stored value is the display name, so a missing, unknown or renamed value falls back
		// to Gemini.
		get => FromRaw(Defaults.GetString("aiProvider") ?? "") ?? AIProvider.Gemini;
		// Changing a Raw string later orphans every saved choice, because FromRaw matches it
		// exactly.
		set => Defaults.Set("aiProvider", value.Raw());
	}
}

/// A named API key.
public sealed record APIKey(string Label, string Key)
{
	/// "••••ab12" — shown instead of the raw key.
	public string Masked => "••••" + (Key.Length <= 4 ? Key : Key[^4..]);
}

public static class BriefTemplates
{
	public static readonly BriefTemplate[] All = Enum.GetValues<BriefTemplate>();

	/// <summary>
	/// These names are what "briefTemplate" stores, so renaming one needs an entry in Migrate.
	/// </summary>
	public static string Raw(this BriefTemplate t) => t switch
	{
		BriefTemplate.Sales => "Sales — B2B",
		BriefTemplate.Saas => "Sales — B2B SaaS",
		BriefTemplate.RealEstateIntro => "Real estate — Intro call",
		BriefTemplate.RealEstate => "Real estate — Selection",
		BriefTemplate.Interview => "Recruiting — Interview",
		_ => "Custom",
	};

	/// <summary>
	/// An unknown name, including any "extra:" ID, gives null rather than Sales.
	/// </summary>
	public static BriefTemplate? FromRaw(string s) => All.Cast<BriefTemplate?>().FirstOrDefault(t => t.Value.Raw() == s);

	/// The brief body each template shows; "Custom" reads the customer's own text.
	public static string Text(this BriefTemplate t) => t switch
	{
		BriefTemplate.Sales => Prompts.Brief.Sales,
		BriefTemplate.Saas => Prompts.Brief.Saas,
		BriefTemplate.RealEstateIntro => Prompts.Brief.RealEstateIntro,
		BriefTemplate.RealEstate => Prompts.Brief.RealEstate,
		BriefTemplate.Interview => Prompts.Brief.Interview,
		_ => Defaults.GetString("briefCustom") ?? "",
	};

	/// Moves previous template names to the current ones.
	public static void Migrate()
	{
		// Old stored names mapped to current ones; both earlier real estate names go to Selection.
		Dictionary<string, string> renames = new()
		{
			["Real estate call"] = BriefTemplate.RealEstate.Raw(),
			["Real estate — Property call"] = BriefTemplate.RealEstate.Raw(),
			["Sales call"] = BriefTemplate.Sales.Raw(),
		};
		// Only a stored old name is rewritten, so current names and "extra:" IDs are left alone
		// and repeated runs change nothing.
		if (Defaults.GetString("briefTemplate") is { } cur && renames.TryGetValue(cur, out var fix))
			Defaults.Set("briefTemplate", fix);
	}
}

/// The briefs on offer — the built-in templates plus, on Pro, briefs the customer saved.
public static class Briefs
{
	public const string NewItem = "New brief…";

	/// The customer's extra briefs, kept in Defaults; IDs are "extra:<name>".
	public sealed record Extra(string Name, string Text);

	/// <summary>
	/// Each get deserializes a fresh list, so edits to it are lost unless the whole list is
	/// assigned back.
	/// </summary>
	public static List<Extra> Extras
	{
		get
		{
			try
			{
				// A missing key, stored JSON "null" or unreadable JSON all give an empty list.
				return Defaults.GetString("briefsExtra") is { } s
					? JsonSerializer.Deserialize<List<Extra>>(s) ?? new List<Extra>()
					: new List<Extra>();
			}
			catch { return new List<Extra>(); }
		}
		// Replaces the whole stored list.
		set => Defaults.Set("briefsExtra", JsonSerializer.Serialize(value));
	}

	/// The selected brief's ID — a template's raw name or "extra:<name>".
	public static string SelectedID
	{
		// Sales when nothing has been chosen yet.
		get => Defaults.GetString("briefTemplate") ?? BriefTemplates.Raw(BriefTemplate.Sales);
		set => Defaults.Set("briefTemplate", value);
	}

	/// The selected extra brief — only on Pro; others fall back to the built-ins.
	public static Extra? SelectedExtra
	{
		get
		{
			// When this returns null, CurrentText's template lookup fails for an "extra:" ID and
			// GetValueOrDefault yields Sales, the first value, so a lapsed plan shows the Sales
			// body.
			if (!SelectedID.StartsWith("extra:", StringComparison.Ordinal) || !ProAccount.IsPro) return null;
			// Six is the length of "extra:", so "extra:Demo" gives "Demo".
			var name = SelectedID[6..];
			// Exact name match; with duplicate names the first wins, and a deleted brief gives
			// null.
			return Extras.FirstOrDefault(e => e.Name == name);
		}
	}

	/// The body of the selected brief — an extra, a template, or the customer's own text.
	public static string CurrentText => SelectedExtra?.Text ?? BriefTemplates.FromRaw(SelectedID).GetValueOrDefault().Text();

	/// Whether the box offers a Save button (the user's own body — Custom or an extra).
	public static bool IsEditable => SelectedID == BriefTemplates.Raw(BriefTemplate.Custom) || SelectedExtra != null;
}
