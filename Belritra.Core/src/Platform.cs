namespace Belritra;

/// <summary>
/// Seams asked of the app shell — whether the audio output in use is a
/// speaker, and the OS language preference list. The defaults keep the
/// library runnable standalone.
/// </summary>
public static class Platform
{
    /// <summary>True if the default audio output is a physical speaker or the line-out.</summary>
    public static Func<bool> OutputIsSpeakers = () => false;

    /// <summary>BCP-47 language tags, most preferred first — drives first-launch language defaults.</summary>
    public static Func<string[]> PreferredLanguages = () => [System.Globalization.CultureInfo.CurrentUICulture.Name];
}

public static class CaptureModes
{
    /// <summary>
    /// This display text is also the stored value; rewording it sends saved choices back to Both.
    /// </summary>
    public static string Raw(this CaptureMode m) => m == CaptureMode.Both ? "Both sides (You + Them)" : "Only them (other side)";

    /// <summary>
    /// Only the exact ThemOnly text maps to ThemOnly; null, empty or stale text reads as Both.
    /// </summary>
    public static CaptureMode FromRaw(string s) => s == Raw(CaptureMode.ThemOnly) ? CaptureMode.ThemOnly : CaptureMode.Both;

    public static CaptureMode Selected
    {
        get => FromRaw(Defaults.GetString("mode"));
        set => Defaults.Set("mode", Raw(value));
    }

    public static readonly CaptureMode[] All = [CaptureMode.Both, CaptureMode.ThemOnly];
}

public static class VoiceProviders
{
    /// <summary>
    /// Display text doubles as the stored value; any other text, null included, reads as Deepgram.
    /// </summary>
    public static string Raw(this VoiceProvider v) => v == VoiceProvider.Belritra ? "Belritra Pro (no key)" : "Deepgram (Nova-3)";

    public static string Name(this VoiceProvider v) => v == VoiceProvider.Belritra ? "Belritra Pro" : "Deepgram";

    public static string KeyID(this VoiceProvider v) => v == VoiceProvider.Belritra ? "belritra" : "deepgram";

    /// <summary>Settles to Deepgram if Pro lapses.</summary>
    public static VoiceProvider Selected
    {
        get
        {
            var v = Defaults.GetString("voiceProvider") == Raw(VoiceProvider.Belritra)
                ? VoiceProvider.Belritra : VoiceProvider.Deepgram;
            // The getter only reads, so the stored Pro choice survives a lapse and returns when
            // Pro does.
            return v == VoiceProvider.Belritra && !ProAccount.IsPro ? VoiceProvider.Deepgram : v;
        }
        set => Defaults.Set("voiceProvider", Raw(value));
    }

    public static readonly VoiceProvider[] All = [VoiceProvider.Belritra, VoiceProvider.Deepgram];
}

public static class SoundModes
{
    public static string Raw(this SoundMode m) => m.ToString();

    public static SoundMode Selected
    {
        // Stored as the member name, so renaming a member sends saved choices back to Auto.
        get => Enum.TryParse<SoundMode>(Defaults.GetString("soundMode"), out var m) ? m : SoundMode.Auto;
        set => Defaults.Set("soundMode", Raw(value));
    }

    /// <summary>
    /// Auto asks the shell on every read, and the standalone default answers false, meaning not
    /// speakers.
    /// </summary>
    public static bool UsingSpeakers => Selected switch
    {
        SoundMode.Headphones => false,
        SoundMode.Speakers => true,
        _ => Platform.OutputIsSpeakers(),
    };

    public static readonly SoundMode[] All = [SoundMode.Auto, SoundMode.Headphones, SoundMode.Speakers];
}

public static class ServerRegions
{
    public static string Raw(this ServerRegion r) => r.ToString();

    /// <summary>Display title; the raw value doubles as an id.</summary>
    public static string Title(this ServerRegion r) => r == ServerRegion.Auto ? "Auto (nearest)" : Raw(r);

    /// <summary>The URL path segment — null for <see cref="ServerRegion.Auto"/>.</summary>
    public static string? Code(this ServerRegion r) => r switch
    {
        ServerRegion.America => "us",
        ServerRegion.Europe => "eu",
        ServerRegion.Australia => "au",
        ServerRegion.India => "in",
        _ => null,
    };

    public static ServerRegion Selected
    {
        // A missing or unparsable value reads as Auto.
        get => Enum.TryParse<ServerRegion>(Defaults.GetString("region"), out var r) ? r : ServerRegion.Auto;
        set => Defaults.Set("region", Raw(value));
    }

    public static readonly ServerRegion[] All = Enum.GetValues<ServerRegion>();
}

/// <summary>
/// Which language to expect on the call.
/// </summary>
public static class SpeechLanguage
{
    public static readonly (string Title, string Code)[] All =
    [
        ("English (US)", "en-US"),
        ("English (any accent)", "en"),
        ("Multilingual (auto)", "multi"),
        ("Spanish", "es"), ("Russian", "ru"), ("Ukrainian", "uk"),
        ("German", "de"), ("French", "fr"), ("Italian", "it"),
        ("Portuguese", "pt"), ("Polish", "pl"),
    ];

    public static string Selected
    {
        // With no key yet, the system match is worked out on every read and not stored.
        get => Defaults.GetString("dgLanguage") ?? FromSystem();
        // A deliberate pick always clears the first-launch note.
        set { Defaults.Set("dgLanguage", value); AutoNoticePending = false; }
    }

    /// <summary>
    /// The one-time note after the first-launch default; a deliberate
    /// choice clears it.
    /// </summary>
    public static bool AutoNoticePending
    {
        get => Defaults.GetBool("dgLanguageAuto");
        set => Defaults.Set("dgLanguageAuto", value);
    }

    /// <summary>
    /// First launch only (until the key exists): adopt the system language
    /// once, with the transcript note armed. A later key deletion re-adopts
    /// rather than resetting to en-US.
    /// </summary>
    public static void ChooseDefault()
    {
        // Any stored value, even one not in All, counts as a choice and is left alone.
        if (Defaults.GetString("dgLanguage") != null) return;
        var code = FromSystem();
        Defaults.Set("dgLanguage", code);
        AutoNoticePending = true;
        ErrorLog.Record("language from Windows: " + code + " · "
            + string.Join(", ", Platform.PreferredLanguages().Take(3)));
    }

    /// <summary>
    /// The best match for the system language list: the first entry with a
    /// supported language-region pair or a supported primary subtag, else
    /// en-US.
    /// </summary>
    public static string FromSystem(string[]? preferred = null)
    {
        // Auto-detect is never picked from system settings.
        var supported = All.Select(l => l.Code).Where(c => c != "multi").ToList();
        foreach (var tag in preferred ?? Platform.PreferredLanguages())
        {
            // Null tags are tolerated, and underscore forms like en_US split the same as en-US.
            var parts = (tag ?? "").Split('-', '_');
            var lang = parts[0].ToLowerInvariant();
            if (lang.Length == 0) continue;
            // Only two-letter or three-digit subtags count as regions, so script subtags are
            // skipped; pt-BR finds no pair and falls through to pt.
            foreach (var region in parts.Skip(1).Where(p =>
                p.Length == 2 || (p.Length == 3 && p.All(char.IsDigit))))
            {
                var hit = supported.FirstOrDefault(c =>
                    string.Equals(c, lang + "-" + region, StringComparison.OrdinalIgnoreCase));
                if (hit != null) return hit;
            }
            // Exact primary-subtag match after lowercasing: EN-GB gives en, since en-GB is not
            // listed.
            if (supported.FirstOrDefault(c => c == lang) is { } plain) return plain;
        }
        // Reached for an empty list or one with no supported language.
        return "en-US";
    }

    /// <summary>The two-letter chip shown in the top row (ML = multilingual auto-detect).</summary>
    public static string ShortCode(string code)
    {
        if (code == "multi") return "ML";
        var b = code.Split('-')[0];
        // en-US gives EN; a longer primary subtag is cut to two letters.
        return (b.Length > 2 ? b[..2] : b).ToUpperInvariant();
    }

    /// <summary>The language in its own name for the picker rows ("Русский");
    /// falls back to the English title for "Multilingual (auto)".</summary>
    public static string NativeName(string code)
    {
        // A code not in All yields a default tuple with a null Title, so the code itself becomes
        // the fallback.
        var fallback = All.FirstOrDefault(l => l.Code == code).Title ?? code;
        if (code == "multi") return fallback;
        try
        {
            var name = System.Globalization.CultureInfo.GetCultureInfo(code).NativeName;
            return name.Length == 0 ? fallback
                : char.ToUpper(name[0], System.Globalization.CultureInfo.GetCultureInfo(code)) + name[1..];
        }
        catch (System.Globalization.CultureNotFoundException) { return fallback; }
    }
}

/// <summary>
/// The language you're LEARNING — the one hint translations render into,
/// beside the call language.
/// </summary>
public static class HintLanguage
{
    public static string? Selected
    {
        // A stored name outside All reads as null, as if none were picked.
        get => Defaults.GetString("hintLanguage") is { } raw && Array.Exists(All, l => l == raw) ? raw : null;
        set => Defaults.Set("hintLanguage", value);
    }

    /// <summary>Default ON the moment a language exists — pick one and get hints.</summary>
    public static bool Enabled
    {
        // An explicit toggle wins; while unset, hints follow whether a language is picked.
        get => Defaults.GetBoolOrNull("hintsOn") ?? Selected != null;
        set => Defaults.Set("hintsOn", value);
    }

    /// <summary>
    /// Hints actually run: Pro, enabled, a hint language set, the languages
    /// differ, and this month's allowance isn't used up.
    /// </summary>
    public static bool IsOn => ProAccount.IsPro && Enabled && Selected is { } hint
        && hint != CallLanguage && MonthOver == null;

    public static string? MonthOver
    {
        // Counts only while the stored AI provider is the Belritra one and the stored month is the
        // current one; a new month lifts it without any write.
        get => Defaults.GetString("aiProvider") == AIProviders.Raw(AIProvider.Belritra)
            && Defaults.GetString("hintsOverMonth") == Month ? Defaults.GetString("hintsOverMessage") : null;
    }

    public static void MarkMonthOver(string message)
    {
        Defaults.Set("hintsOverMonth", Month);
        Defaults.Set("hintsOverMessage", message);
    }

    /// <summary>
    /// UTC year and month in invariant digits, so the stored text compares the same under any
    /// locale.
    /// </summary>
    private static string Month => DateTime.UtcNow.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>The call's language as a hint-picker name, when the chips agree.</summary>
    public static string? CallLanguage
    {
        get
        {
            var code = SpeechLanguage.Selected;
            var title = SpeechLanguage.All.FirstOrDefault(l => l.Code == code).Title;
            // Matched by title prefix: both English entries give English, and Multilingual gives
            // null, which never equals a hint language.
            return title == null ? null : (All.FirstOrDefault(l => title.StartsWith(l, StringComparison.Ordinal)) is { } l ? l : null);
        }
    }

    public static readonly string[] All = ["English", "Russian", "Ukrainian", "Spanish", "German",
        "French", "Italian", "Portuguese", "Polish"];
}

public static class LanguageLevels
{
    /// <summary>Title with the CEFR band prefix.</summary>
    public static string Raw(this LanguageLevel l) => l switch
    {
        LanguageLevel.A1 => "A1 Beginner",
        LanguageLevel.A2 => "A2 Elementary",
        LanguageLevel.B1 => "B1 Intermediate",
        LanguageLevel.B2 => "B2 Upper-intermediate",
        LanguageLevel.C1 => "C1 Advanced",
        _ => "C2 Proficient",
    };

    public static string Code(this LanguageLevel l) => l.ToString();

    /// <summary>
    /// Null or unknown text gives null, which Selected turns into B1.
    /// </summary>
    public static LanguageLevel? FromRaw(string s) => All.Cast<LanguageLevel?>().FirstOrDefault(l => l!.Value.Raw() == s);

    public static LanguageLevel Selected
    {
        get => FromRaw(Defaults.GetString("hintLevel")) ?? LanguageLevel.B1;
        set => Defaults.Set("hintLevel", Raw(value));
    }

    public static readonly LanguageLevel[] All = Enum.GetValues<LanguageLevel>();
}

public static class TextFonts
{
    /// <summary>Default is System.</summary>
    public static TextFont Selected
    {
        get => Enum.TryParse<TextFont>(Defaults.GetString("textFont"), out var f) ? f : TextFont.System;
        set => Defaults.Set("textFont", value.ToString());
    }

    public static readonly TextFont[] All = Enum.GetValues<TextFont>();
}

public static class TextSizes
{
    /// <summary>
    /// Multiplier the whole window is laid out at (1.0 = the normal size).
    /// </summary>
    public static double Scale(this TextSize s) => s switch
    {
        TextSize.Small => 0.9,
        TextSize.Large => 1.15,
        TextSize.Larger => 1.3,
        TextSize.Largest => 1.5,
        _ => 1.0,
    };

    public static TextSize Selected
    {
        get => Enum.TryParse<TextSize>(Defaults.GetString("textSize"), out var s) ? s : TextSize.Normal;
        set => Defaults.Set("textSize", value.ToString());
    }

    public static readonly TextSize[] All = Enum.GetValues<TextSize>();
}
