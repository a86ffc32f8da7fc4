namespace Belritra;

/// <summary>
/// A clear error with an optional one-click fix.
/// </summary>
public sealed class Problem(string message, Problem.ActionKind? action = null,
                            string code = "")
    : Exception(message)
{
    /// <summary>
    /// Same text as given to the base Exception, so it reads alike through either type.
    /// </summary>
    public string Message { get; } = message;
    /// <summary>
    /// Null when the error offers no fix; Title and Url need a set value.
    /// </summary>
    public ActionKind? Action { get; } = action;

    /// <summary>
    /// Stable lookup key for the error; empty when there is none.
    /// </summary>
    public string Code { get; } = code;

    /// <summary>
    /// The error's help page — null when the error carries no code.
    /// </summary>
    public string? HelpURL => Code.Length == 0 ? null
        : "https://support-site.example/help/errors/#" + Code.ToLowerInvariant();

    /// <summary>The button title for an action.</summary>
    public static string Title(ActionKind a) => a switch
    {
        ActionKind.Upgrade => "Upgrade your plan…",
        ActionKind.SignIn => "Sign in…",
        ActionKind.TryPro => "Try Pro free…",
        ActionKind.VoiceKeys or ActionKind.AIKeys => "Manage keys…",
        ActionKind.Settings => "Open Settings",
        ActionKind.Shortcuts => "Change shortcuts…",
        ActionKind.MicPrivacy => "Open microphone privacy settings",
        _ => "Open sound settings",
    };

    /// <summary>The URL an action opens — https for pages, belritra:// for the in-app screens.</summary>
    public static string Url(ActionKind a) => a switch
    {
        ActionKind.VoiceKeys => "belritra://keys?for=voice",
        ActionKind.AIKeys => "belritra://keys?for=ai",
        ActionKind.Shortcuts => "belritra://shortcuts",
        ActionKind.Settings => "belritra://settings",
        ActionKind.SignIn => "belritra://signin",
        ActionKind.TryPro => "https://support-site.example/account/?connect=app&plan=pro",
        ActionKind.Upgrade => "https://support-site.example/account/?plan=upgrade",
        ActionKind.MicPrivacy => "ms-settings:privacy-microphone",
        _ => "ms-settings:sound",
    };

    /// <summary>
    /// Title and Url give AudioSettings through their default arm, so a member added without its
    /// own arms gets the sound-settings title and URL.
    /// </summary>
    public enum ActionKind
    {
        TryPro, VoiceKeys, AIKeys,
        Settings, Shortcuts, MicPrivacy, AudioSettings, SignIn, Upgrade,
    }
}
