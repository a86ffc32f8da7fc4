/*
 * Shortcut stores a global hotkey as a Virtual-Key code plus a modifier bitmask and turns it into
 * readable text. ShortcutActions gives each action a storage key, a title and a standard chord.
 * Current reads a stored "key,modifiers" override, or the standard chord when nothing is stored.
 * SetCurrent writes one. Storing null writes an empty string, which Current parses to null, so a
 * cleared shortcut stays distinct from an absent one.
 */
namespace Belritra;

/// <summary>
/// A recorded global chord, Windows-style: bit 1 Alt · 2 Ctrl · 4 Shift ·
/// 8 Win (the WM_HOTKEY fsModifiers vocabulary); KeyCode is a Virtual-Key.
/// Bare keys are refused — a global single-key chord would eat every key
/// system-wide.
/// </summary>
public sealed record Shortcut(int KeyCode, int Modifiers)
{
    public const int Alt = 1, Ctrl = 2, Shift = 4, Win = 8;
    public const int VK_RETURN = 0x0D, VK_SPACE = 0x20, VK_ESCAPE = 0x1B, VK_BACK = 0x08, VK_DELETE = 0x2E, VK_TAB = 0x09;

    /// <summary>
    /// Modifier names always appear in the order Ctrl, Win, Alt, Shift, whatever their bit values,
    /// followed by the key. For example, Return with Ctrl|Alt (3) gives "Ctrl+Alt+Enter".
    /// </summary>
    public string Display
    {
        get
        {
            var parts = new List<string>();
            if ((Modifiers & Ctrl) != 0) parts.Add("Ctrl");
            if ((Modifiers & Win) != 0) parts.Add("Win");
            if ((Modifiers & Alt) != 0) parts.Add("Alt");
            if ((Modifiers & Shift) != 0) parts.Add("Shift");
            parts.Add(KeyName(KeyCode));
            return string.Join("+", parts);
        }
    }

    /// <summary>Null when there's no real modifier (Shift alone types capitals).</summary>
    public static Shortcut? FromPress(int keyCode, int modifiers) =>
        (modifiers & (Alt | Ctrl | Win)) == 0 ? null : new Shortcut(keyCode, modifiers);

    public static string KeyName(int code)
    {
        if (Special.TryGetValue(code, out var s)) return s;
        // VK 112–135 are the function keys: 112 gives "F1" since 112 − 111 = 1, and 123 gives
        // "F12".
        if (code is >= 112 and <= 135) return "F" + (code - 111);
        // For digits and capital letters the VK code equals the character code, so 0x53 prints
        // "S".
        if (code is >= 48 and <= 57 or >= 65 and <= 90) return ((char)code).ToString();
        // Numpad codes 0x60–0x69 map to Num0–Num9, so 0x65 gives "Num5".
        if (code is >= 0x60 and <= 0x69) return "Num" + (code - 0x60);
        // Any other code goes to the layout hook; while that returns null, as the default does,
        // the label falls back to "#" plus the decimal code, such as "#186".
        return LayoutKeyName(code) ?? "#" + code;
    }

    // VK codes 0–9/A–Z already are the key's label — layout-independent.
    private static readonly Dictionary<int, string> Special = new()
    {
        [VK_RETURN] = "Enter", [VK_TAB] = "Tab", [VK_SPACE] = "Space",
        [VK_BACK] = "Backspace", [VK_DELETE] = "Delete", [VK_ESCAPE] = "Esc",
        [0x25] = "Left", [0x27] = "Right", [0x26] = "Up", [0x28] = "Down",
        [0x24] = "Home", [0x23] = "End", [0x21] = "PgUp", [0x22] = "PgDn",
        [0x2D] = "Insert", [0x13] = "Pause", [0x2C] = "PrtSc",
    };

    /// <summary>Layout-aware label for a punctuation VK (",", ";"…) — wired in Windows.</summary>
    public static Func<int, string?> LayoutKeyName = _ => null;
}

public static class ShortcutActions
{
    public static string RawValue(this ShortcutAction a) => a switch
    {
        ShortcutAction.Fast => "fast",
        ShortcutAction.AI => "ai",
        ShortcutAction.AIAlt => "aiAlt",
        ShortcutAction.Screen => "screen",
        ShortcutAction.Translate => "translate",
        _ => "camera",
    };

    public static string Title(this ShortcutAction a) => a switch
    {
        ShortcutAction.Fast => "Fast answer",
        ShortcutAction.AI => "AI answer",
        ShortcutAction.AIAlt => "AI answer (2nd)",
        ShortcutAction.Screen => "Screenshot answer",
        ShortcutAction.Translate => "Translate on/off",
        _ => "Under camera",
    };

    public static Shortcut Standard(this ShortcutAction a) => a switch
    {
        ShortcutAction.Fast => new Shortcut(Shortcut.VK_RETURN, Shortcut.Ctrl | Shortcut.Alt),
        ShortcutAction.AI => new Shortcut(Shortcut.VK_RETURN, Shortcut.Ctrl | Shortcut.Shift),
        ShortcutAction.AIAlt => new Shortcut(Shortcut.VK_RETURN, Shortcut.Alt | Shortcut.Shift),
        ShortcutAction.Screen => new Shortcut(0x53, Shortcut.Ctrl | Shortcut.Alt | Shortcut.Shift),
        ShortcutAction.Translate => new Shortcut(0x54, Shortcut.Ctrl | Shortcut.Alt | Shortcut.Shift),
        _ => new Shortcut(0x43, Shortcut.Ctrl | Shortcut.Alt | Shortcut.Shift),
    };

    /// <summary>
    /// For example, AIAlt is stored under "shortcut.aiAlt".
    /// </summary>
    private static string DefaultsKey(this ShortcutAction a) => "shortcut." + a.RawValue();

    public static Shortcut? Current(this ShortcutAction a)
    {
        if (Defaults.GetString(a.DefaultsKey()) is not { } v)
        {
            return a.Standard();
        }
        // Non-numeric pieces are dropped, so exactly two numbers are required. "13,3" yields
        // Return with Ctrl|Alt, while "13" or "" yields null.
        var parts = v.Split(',').Select(p => int.TryParse(p, out var n) ? (int?)n : null).Where(n => n != null).ToArray();
        return parts.Length == 2 ? new Shortcut(parts[0]!.Value, parts[1]!.Value) : null;
    }

    /// <summary>Setting the standard chord removes the override rather than storing an equal copy.</summary>
    public static void SetCurrent(this ShortcutAction a, Shortcut? value)
    {
        // Record equality compares KeyCode and Modifiers by value, so a freshly built equal chord
        // matches. Null never matches, so it falls through and is stored as "".
        if (value == a.Standard())
        {
            Defaults.Remove(a.DefaultsKey());
            return;
        }
        Defaults.Set(a.DefaultsKey(), value == null ? "" : $"{value.KeyCode},{value.Modifiers}");
    }

    /// <summary>
    /// Gives a leading space plus the chord text, or an empty string when the action has no
    /// shortcut, so the result can be appended to a title as is.
    /// </summary>
    public static string Suffix(this ShortcutAction a) => a.Current() is { } s ? " " + s.Display : "";

    public static readonly ShortcutAction[] All = Enum.GetValues<ShortcutAction>();
}
