using System;
using System.IO;

namespace Belritra;

/// <summary>Per-user storage and the application folder. BELRITRA_HOME, when set, moves the per-user roots under it.</summary>
public static class Paths
{
    /// <summary>
    /// Read once, when the type is first used; changing the variable later has no effect.
    /// </summary>
    private static readonly string Home = Environment.GetEnvironmentVariable("BELRITRA_HOME");

    /// <summary>
    /// Not created here; writers call CreateDirectory before writing.
    /// </summary>
    public static string AppData => Home != null
        ? Path.Combine(Home, "AppData", "Belritra")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Belritra");

    /// <summary>The app's folder under the user's documents.</summary>
    public static string Documents => Home != null
        ? Path.Combine(Home, "Documents", "Belritra")
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Belritra");

    /// <summary>A scratch location: the system temp folder.</summary>
    public static string Temp => Path.GetTempPath();

    /// <summary>Bundled assets live next to the executable.</summary>
    public static string AppDirectory => AppContext.BaseDirectory;
}

/// <summary>Marshals UI work onto the main thread. By default the action runs at once; the app can replace Post
/// with its own dispatcher.</summary>
public static class MainThread
{
    /// <summary>
    /// The default runs the action inline on the calling thread. Replace it before background work
    /// posts.
    /// </summary>
    public static Action<Action> Post = a => a();
}
