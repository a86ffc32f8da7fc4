using System.Runtime.CompilerServices;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Belritra.Tests;

/// The tests' own profile: BELRITRA_HOME points at a temp folder before the core reads it, so
/// settings, keys and documents never touch a real one.
static class Home
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "belritra-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Init() => Environment.SetEnvironmentVariable("BELRITRA_HOME", Root);
}

/// Every test starts from an empty profile: no settings, no keys, no documents, not Pro.
public abstract class CoreTest
{
    protected CoreTest()
    {
        ErrorLog.Flush();
        try { Directory.Delete(Home.Root, true); } catch (IOException) { }
        Defaults.Reload();
        KeyStore.Reload();
        ProAccount.TestPro = null;
    }
}
