/*
 * Option sets shared across the app, each member pinned to an explicit integer starting at zero,
 * so renaming or reordering members does not change their numeric values.
 */
namespace Belritra;

public enum AIProvider
{
    Belritra = 0,
    Gemini = 1,
    OpenRouter = 2,
    Groq = 3,
    OpenAI = 4,
    Anthropic = 5,
}

public enum BriefTemplate
{
    Sales = 0,
    Saas = 1,
    RealEstateIntro = 2,
    RealEstate = 3,
    Interview = 4,
    Custom = 5,
}

public enum CaptureMode
{
    Both = 0,
    ThemOnly = 1,
}

public enum LanguageLevel
{
    /// <summary>
    /// Values rise in the usual level order, so numeric comparison follows A1 &lt; A2 &lt; … &lt;
    /// C2.
    /// </summary>
    A1 = 0,
    A2 = 1,
    B1 = 2,
    B2 = 3,
    C1 = 4,
    C2 = 5,
}

public enum ServerRegion
{
    Auto = 0,
    America = 1,
    Europe = 2,
    Australia = 3,
    India = 4,
}

public enum ShortcutAction
{
    Fast = 0,
    AI = 1,
    AIAlt = 2,
    Screen = 3,
    Translate = 4,
    Camera = 5,
}

public enum SoundMode
{
    Auto = 0,
    Headphones = 1,
    Speakers = 2,
}

public enum TextFont
{
    System = 0,
    Narrow = 1,
    Serif = 2,
    Monospaced = 3,
}

public enum TextSize
{
    /// <summary>
    /// Values grow with the size, from Small (0) to Largest (4).
    /// </summary>
    Small = 0,
    Normal = 1,
    Large = 2,
    Larger = 3,
    Largest = 4,
}

public enum VoiceProvider
{
    Belritra = 0,
    Deepgram = 1,
}
